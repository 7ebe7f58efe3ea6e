/*
 * Runs the service and its helper executables as separate Mono processes for integration tests and
 * inspects the files they leave behind. TestHost finds free ports, polls conditions, runs helpers
 * with a replacement netsh first on PATH, and builds VMS settings items. ServiceRun creates a
 * temporary folder holding the VMS file, the XML configuration and the data folder, starts the
 * service with mono-service, then reads its log, lock file and sent-messages file. The expected
 * order is construct, optionally WriteVms or Deliver, Start, then Stop or Dispose, which also
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using SelviRio.Common;
using SelviRio.Common.Comms;
using Xunit;

namespace SelviRio.Tests
{
    internal static class TestHost
    {
        public static readonly string BinFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        public static readonly string NetshFolder = Path.GetFullPath(Path.Combine(BinFolder, "..", "stubs", "netsh"));
        public const string SelviRioKind = "8e65c25b-e249-4ddb-b6c3-a1fedbcb7cfc";
        public const string SelviRioPluginId = "2b93585a-ce08-4de0-8c82-445e9e6ddfd0";

        public static int FreePort()
        {
            // Binding to port 0 makes the OS pick an unused port; stopping the listener frees it
            // again so the caller can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Checks the condition first, so a condition that already holds returns true at once;
        /// otherwise it polls every 100 ms, about 150 checks with the default 15 seconds, and
        /// returns false once the deadline passes.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>Runs a helper under Mono with the netsh stand-in on PATH and its state in netshState.</summary>
        public static (string Out, string Error) RunHelper(string relativeExe, string arguments, string netshState)
        {
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(BinFolder, relativeExe)}\" {arguments}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Prepending the folder, with the Unix ':' separator, makes the helper find this netsh
            // before any system one.
            info.EnvironmentVariables["PATH"] = NetshFolder + ":" + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["NETSH_STATE"] = netshState;
            using (var process = Process.Start(info))
            {
                // Standard output is drained asynchronously while standard error is read
                // synchronously, so a full pipe on either stream cannot block the child before
                // WaitForExit.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (output.Result, error);
            }
        }

        /// <summary>A SelviRio settings item of the VMS file.</summary>
        public static string SettingsItem(SelviRioSettings settings)
        {
            // The serialized settings are XML-escaped so they can sit as the text content of the
            // property element.
            return $"<item id=\"{settings.ItemId}\" kind=\"{SelviRioKind}\" name=\"{settings.AeroIP}\" plugin=\"{SelviRioPluginId}\"><property key=\"SelviRioServersSettingsKey\">{SecurityElement.Escape(SelviRioSettings.Serialize(settings))}</property></item>";
        }
    }

    /// <summary>A SelviRio server for the health check: answers every request with 200.</summary>
    public sealed class SelviRioServerStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// This initializer runs before the constructor body, so the prefix below already has its
        /// port.
        /// </summary>
        public readonly string Address = $"http://127.0.0.1:{TestHost.FreePort()}/";

        public SelviRioServerStandIn()
        {
            listener.Prefixes.Add(Address);
            listener.Start();
            // A background thread does not keep the test process alive; after Dispose closes the
            // listener, GetContext throws, the exception is swallowed and IsListening ends the
            // loop.
            new Thread(() =>
            {
                while (listener.IsListening)
                    try { listener.GetContext().Response.Close(); } catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// The service started the README's way (mono-service) in a folder of its own, with a VMS
    /// file holding the given elements.
    /// </summary>
    internal sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives each run its own folder, so parallel or repeated runs do not
        /// share files.
        /// </summary>
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selvirio-" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly int ApiPort = TestHost.FreePort();
        /// <summary>
        /// Zero means no service process is known, either not started yet or already stopped.
        /// </summary>
        private int processId;

        public ServiceRun(string vms, Action<SelviRioIntegrationServiceConfiguration> configure = null)
        {
            WriteVms(vms);
            var config = new SelviRioIntegrationServiceConfiguration { APIPort = ApiPort, CertificateSubject = "SelviRioCertTest" };
            configure?.Invoke(config);
            // The password is encrypted with machine-scope DPAPI and base64-encoded before it is
            // written to the XML configuration.
            if (config.VMSBasicPassword != string.Empty)
                config.VMSBasicPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(config.VMSBasicPassword), null, DataProtectionScope.LocalMachine));
            Directory.CreateDirectory(DataFolder);
            using (var writer = new StreamWriter(Path.Combine(DataFolder, "SelviRioServiceConfiguration.xml")))
                new XmlSerializer(typeof(SelviRioIntegrationServiceConfiguration)).Serialize(writer, config);
        }

        public string DataFolder => Path.Combine(Folder, Utils.ProgDataFolderService);
        public string VmsFile => Path.Combine(Folder, "vms.xml");
        public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : string.Empty;
        private string LogFile => Path.Combine(DataFolder, "Logs", "SelviRio.log");
        private string LockFile => Path.Combine(Folder, "service.lock");

        public List<JObject> Sent(string messageId)
        {
            var file = Path.Combine(Folder, "sent-messages.jsonl");
            // Each line of the file is parsed as one JSON object; a missing file yields an empty
            // list.
            return (File.Exists(file) ? File.ReadAllLines(file) : new string[0]).Select(JObject.Parse).Where(m => (string)m["MessageId"] == messageId).ToList();
        }

        public void WriteVms(string vms) => File.WriteAllText(VmsFile, "<vms>" + vms + "</vms>");

        /// <summary>Drops a message from the VMS or a plug-in into the stand-in's inbox.</summary>
        public void Deliver(JObject message)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "inbox"));
            // A new GUID per message keeps earlier deliveries from being overwritten.
            File.WriteAllText(Path.Combine(Folder, "inbox", Guid.NewGuid() + ".json"), message.ToString());
        }

        public ServiceRun Start()
        {
            var info = new ProcessStartInfo("mono-service", $"-l:\"{LockFile}\" -d:\"{Folder}\" \"{Path.Combine(TestHost.BinFolder, "Service", "SelviRio.Service.exe")}\"") { UseShellExecute = false };
            info.EnvironmentVariables["VIDEOOS_VMS_FILE"] = VmsFile;
            // A host whose default code page is not UTF-8.
            info.EnvironmentVariables["LC_ALL"] = "C";
            // Only log text written after this length counts, so a restart in the same folder
            // cannot match an earlier "Web API started" line.
            var logged = Log.Length;
            // mono-service returns after launching the daemon, so this waits for the launcher
            // only; readiness is judged from the log and the lock file.
            Process.Start(info).WaitForExit();
            Assert.True(TestHost.WaitUntil(() => Log.Substring(logged).Contains("Web API started") && File.Exists(LockFile)), Log);
            // The lock file holds the daemon's process id, which Stop later signals.
            processId = int.Parse(File.ReadAllText(LockFile).Trim());
            return this;
        }

        /// <summary>Stops the service as mono-service does on SIGTERM; true when its process ended.</summary>
        public bool Stop(string signal = "TERM")
        {
            if (processId == 0)
                return true;
            Process.Start("kill", $"-{signal} {processId}").WaitForExit();
            // GetProcessById throws ArgumentException once the process is gone, which counts as
            // ended.
            var ended = TestHost.WaitUntil(() => { try { return Process.GetProcessById(processId).HasExited; } catch (ArgumentException) { return true; } });
            // The id is kept when the process survives, so a later call, such as the KILL in
            // Dispose, can still reach it.
            processId = ended ? 0 : processId;
            return ended;
        }

        public void Dispose()
        {
            // TERM is tried first and KILL only if the process outlives the wait, before the
            // folder is removed recursively.
            if (!Stop())
                Stop("KILL");
            Directory.Delete(Folder, true);
        }
    }
}
