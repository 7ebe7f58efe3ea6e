/*
 * Windows installer hooks for the service. Before install, it offers to kill the running tray
 * process. After install, it sets sc failure recovery, creates a ProgramData folder with access
 * rules, relaunches what it killed, re-registers the HTTP URL reservation for the configured API
 * port, and starts the service. Each post-install step has its own try block, so a failure shows a
 * numbered warning (001–004) and the later steps still run. Uninstall deletes the configuration
 * XML. InitializeComponent registers the service to start automatically under NetworkService, the
 * same account that SetAclNetworkService grants folder rights to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using SelviRio.Common;

namespace SelviRio.Service
{
    [RunInstaller(true)]
    public class SelviRioServiceInstaller : Installer
    {
        private IContainer components;
        private ServiceInstaller serviceInstaller;
        private ServiceProcessInstaller serviceProcessInstaller;

        /// <summary>
        /// Describes a process to stop before installing. Killed records whether this run stopped
        /// it, and OnAfterInstall reads it to decide whether to relaunch.
        /// </summary>
        private class KillProc
        {
            public string ProcessName { get; set; }
            public string DisplayName { get; set; }
            public string DefaultPath { get; set; }
            public bool Killed { get; set; }
            public bool ReLaunch { get; set; }
        };
        /// <summary>
        /// A static array, so the Killed flags set in OnBeforeInstall are still visible in
        /// OnAfterInstall within the same installer process.
        /// </summary>
        private static KillProc[] ProcessesToKill = new KillProc[] {
            new KillProc() { ProcessName = "SelviRio.ServiceTray", DisplayName = "SelviRio Service Manager", DefaultPath = @"C:\Program Files\Calbevia\SelviRio Integration service\Service Tray\SelviRio.ServiceTray.exe", ReLaunch = true} };

        public SelviRioServiceInstaller()
        {
            InitializeComponent();
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            Utils.AppFriendlyName = "SelviRio Service Installer";
            Logger.StartLogger();

            foreach (var killItem in ProcessesToKill)
            {
                if (ProcessIsRunning(killItem.ProcessName))
                {
                    // If the user answers No, the process keeps running, Killed stays false and it
                    // is not relaunched later. Installation continues either way.
                    if (new YesNoForm("Confirmation", "To apply the changes, the wizard will stop the Calbevia Zentalor SelviRio Integration service. XProtect Smart Client users will not receive any SelviRio alarms. Do you want to continue?").ShowDialog() == DialogResult.Yes)
                    {
                        StopProcess(killItem.ProcessName);
                        killItem.Killed = true;
                    }
                }
            }
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            // Runs outside the numbered try blocks. Its own errors are only logged, never shown to
            // the user.
            SetRecoveryOptions();

            try
            {
                var targetdir = Context.Parameters["targetdir"];
                // For example, CommonApplicationData (usually C:\ProgramData) + CompanyName +
                // ServiceFriendlyName.
                var dataPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), SelviRioService.CompanyName), SelviRioService.ServiceFriendlyName);
                if (!Directory.Exists(dataPath))
                {
                    Directory.CreateDirectory(dataPath);
                }
                GiveAccessProgramData(dataPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($@"001: {ex}", @"SelviRio Integration service Setup", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            try
            {
                foreach (var killItem in ProcessesToKill)
                {
                    // Relaunches only when all three hold: the executable exists at DefaultPath,
                    // ReLaunch is set, and this install killed it.
                    if (File.Exists(killItem.DefaultPath) && killItem.ReLaunch && killItem.Killed)
                    {
                        LaunchApplicationNormal(killItem.DefaultPath, "");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($@"002: {ex}", @"SelviRio Integration service Setup", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            try
            {
                var conf = new ServiceConfigurationManager();
                conf.LoadConfig(true);
                // Existing reservations for the port's strong (+) and weak (*) wildcard forms are
                // removed before the new one is registered.
                NetshUtils.DeleteAllMatchingURLACL($"+:{conf.Config.APIPort}/api/");
                NetshUtils.DeleteAllMatchingURLACL($"*:{conf.Config.APIPort}/api/");
                // The Everyone group is resolved from its well-known SID rather than by name, so
                // the account name is correct on localized Windows.
                var everyone = (NTAccount)new SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount));
                var user = everyone.Value;

                NetshUtils.RegisterURLACL($"http://+:{conf.Config.APIPort}/api/", user);
            }
            catch(Exception ex)
            {
                MessageBox.Show($@"003: {ex}", @"SelviRio Integration service Setup", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            try
            {
                var serviceName = "SelviRioService";
                if (ServiceExists(serviceName))
                {
                    // Waits up to 50,000 ms for Running. A start failure or timeout is shown by
                    // StartService itself, so it does not reach the 004 handler.
                    StartService(serviceName, 50000);
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show($@"004: {ex}", @"SelviRio Integration service Setup", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            Logger.StartLogger();
        }

        protected override void OnAfterUninstall(IDictionary savedState)
        {
            // Only this XML file is removed here.
            string confFileName = Path.Combine(Utils.ProgDataFolderService, "SelviRioServiceConfiguration.xml");
            if (File.Exists(confFileName))
            {
                try
                {
                    File.Delete(confFileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// First gives NetworkService rights through SetAclNetworkService, then gives Authenticated
        /// Users Modify. That rule is built without inheritance flags, so it covers only the folder
        /// itself. An error for one SID is shown in a message box, and the loop moves on.
        /// </summary>
        public void GiveAccessProgramData(string folder)
        {
            SetAclNetworkService(folder);

            var sids = new List<SecurityIdentifier>();
            sids.Add(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null));
            foreach (var sid in sids)
            {
                try
                {
                    var rule = new FileSystemAccessRule(sid, FileSystemRights.Modify, AccessControlType.Allow);
                    // A null, empty or missing folder is skipped silently.
                    if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    {
                        DirectorySecurity dSecurity = Directory.GetAccessControl(folder);
                        dSecurity.AddAccessRule(rule);
                        Directory.SetAccessControl(folder, dSecurity);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Works in two steps. Set replaces NetworkService's explicit rules with FullControl on the
        /// folder alone. Add then appends an inherit-only FullControl rule so subfolders and files
        /// inherit it. Returns false without saving if either step reports no change, and true only
        /// after SetAccessControl succeeds.
        /// </summary>
        private static bool SetAclNetworkService(string destinationDirectory)
        {
            try
            {
                var networkService =
                    new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                var folderInfo = new DirectoryInfo(destinationDirectory);
                DirectorySecurity dSecurity = folderInfo.GetAccessControl(AccessControlSections.Access);
                FileSystemAccessRule rule = new FileSystemAccessRule(networkService, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                bool modified;
                dSecurity.ModifyAccessRule(AccessControlModification.Set, rule, out modified);
                if (!modified)
                    return false;

                InheritanceFlags inheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                rule = new FileSystemAccessRule(networkService, FileSystemRights.FullControl, inheritanceFlags, PropagationFlags.InheritOnly, AccessControlType.Allow);
                modified = false;
                dSecurity.ModifyAccessRule(AccessControlModification.Add, rule, out modified);

                if (!modified)
                    return false;

                folderInfo.SetAccessControl(dSecurity);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Destination directory is: {destinationDirectory}.\n\n{ex}");
            }
            return false;
        }

        public void SetRecoveryOptions()
        {
            try
            {
                using (Process process = new Process())
                {
                    var psi = process.StartInfo;
                    psi.FileName = "sc";
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    // Produces: sc failure "SelviRioService" reset= 0 actions= restart/60000. This
                    // restarts the service 60 s after a failure, with a reset period of 0 seconds.
                    // sc needs the space after each "=".
                    psi.Arguments = string.Format(@"failure ""{0}"" reset= 0 actions= restart/60000", "SelviRioService");

                    process.Start();
                    // Waits for exit so ExitCode can be read. A nonzero code is only logged.
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                        Logger.Log($"SC exited with code {process.ExitCode}.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }

        private static bool ServiceExists(string serviceName)
        {
            // Matches ServiceName by exact, case-sensitive string equality.
            return ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
        }

        private static bool ProcessIsRunning(string processName)
        {
            // GetProcessesByName expects the name without the ".exe" extension.
            return Process.GetProcessesByName(processName).Length != 0;
        }

        public void StopProcess(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
                process.Kill();
            // Kill returns without waiting for the process to exit, so the code pauses one second
            // when anything was killed.
            if (processes.Length != 0)
                Thread.Sleep(1000);
        }

        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            // The using declaration disposes the controller when the method returns.
            using var service = new ServiceController(serviceName);
            try
            {
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                // Start throws if the service is already running. The catch below shows that error
                // like any other.
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch(Exception ex)
            {
                MessageBox.Show($"ServiceName: {serviceName} Exception: {ex}");
            }
        }
        private static void LaunchApplicationNormal(string applicationPath, string args = "")
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = applicationPath,
                    Arguments = args
                };
                // The installer neither waits for nor monitors the launched application.
                Process process = new Process
                {
                    StartInfo = startInfo
                };
                process.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"App path: {applicationPath}\n{ex}");
            }
        }

        /// <summary>
        /// Disposes components only when called from Dispose() and the container was set, then lets
        /// the base Installer dispose its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Registers the service as "SelviRioService" with automatic start. Username and Password
        /// are null because NetworkService is a built-in account.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceInstaller = new ServiceInstaller();
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller.Description = "Calbevia SelviRio Service";
            this.serviceInstaller.DisplayName = "Calbevia SelviRio Service";
            this.serviceInstaller.ServiceName = "SelviRioService";
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;
            this.serviceProcessInstaller.Account = ServiceAccount.NetworkService;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            this.Installers.AddRange(new Installer[] {
                this.serviceInstaller,
                this.serviceProcessInstaller});
        }
    }
}
