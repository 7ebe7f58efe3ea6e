/*
 * Runs a hidden form whose only visible part is a tray icon that watches and controls one Windows
 * service. A half-second timer polls the service status, swaps the icon and tooltip, and enables
 * Start or Stop to match. The context menu starts, stops or restarts the service and opens a
 * settings editor, a log viewer and an external certificate tool. Settings are edited on a clone
 * of the shared configuration: a port change goes through an external ports tool and a password
 * change through an HTTP call to the running service, and only then is the file written and a
 * restart offered. The settingsEditorForm and logsForm fields mark an open dialog, which blocks a
 * second copy; while the settings editor is open, Start is also disabled.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.ServiceProcess;
using SelviRio.Common;
using SelviRio.ServiceTray.Properties;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SelviRio.ServiceTray
{
    public partial class TrayManagerForm : Form
    {
        /// <summary>
        /// Static, so every instance of the form shares one configuration manager; it is created
        /// once and reloaded by each constructor.
        /// </summary>
        private static ServiceConfigurationManager ConfigManager;
        /// <summary>
        /// Created lazily for password changes and kept while the target port stays the same.
        /// </summary>
        private HttpClient httpClient;

        /// <summary>
        /// Last status the timer acted on, as running or not; stateChange marks a flip to apply at
        /// the end of a tick.
        /// </summary>
        bool wasRunning = false;
        bool stateChange = false;

        /// <summary>
        /// Non-null only while the settings dialog is open; the menu handlers and the timer read it
        /// to block reopening and to disable Start.
        /// </summary>
        SettingsEditorForm settingsEditorForm = null;
        LogsForm logsForm = null;
        private string serviceLogsPath;

        public TrayManagerForm()
        {
            // Must run first, because ApplyTextResources writes to menu items that it creates.
            InitializeComponent();
            LoadConfigFile();
            serviceLogsPath = Path.Combine(Utils.ProgDataFolderService, "Logs");
            // Replaces the designer's fixed menu captions with resource text.
            ApplyTextResources();
        }

        private void ApplyTextResources()
        {
            this.mniCertificate.Text = Resources.certificateMenuItem_Text;
            this.mniExit.Text = Resources.exitMenuItem_Text;
            this.mniLogs.Text = Resources.logsMenuItem_Text;
            this.mniSettings.Text = Resources.serviceSettingsMenuItem_Text;
            this.mniStart.Text = Resources.startMenuItem_Text;
            this.mniStop.Text = Resources.stopMenuItem_Text;
        }

        private void LoadConfigFile()
        {
            // Only the first form creates the manager; later forms reuse it and just reload the
            // file.
            if (ConfigManager == null)
            {
                ConfigManager = new ServiceConfigurationManager();
            }
            ConfigManager.LoadConfig();
        }

        private void mniExit_Click(object sender, EventArgs e)
        {
            try
            {
                // Components are released before closing, and the tray icon is hidden first so it
                // does not linger in the notification area after exit.
                if (serviceController != null)
                {
                    serviceController.Dispose();
                }
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                }
                if (notifyIcon != null)
                {
                    notifyIcon.Visible = false;
                    notifyIcon.Dispose();
                }
                // Lets pending messages, such as the icon removal, be processed before the form
                // closes.
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            // Reached even after an error was shown, so Exit always closes the application.
            this.Close();
            Application.Exit();
        }

        private void mniStop_Click(object sender, EventArgs e)
        {
            try
            {
                // A failure is only logged, with no message shown; the next timer tick still shows
                // the real status.
                serviceController.Stop();
                // Refreshes an open settings editor so it reflects the new state.
                settingsEditorForm?.RefreshPropertyGrid();
            }
            catch(Exception ex)
            {
                Logger.Log($"SelviRio Integration service failed to stop. {ex.Message}");
            }
        }

        private void mniStart_Click(object sender, EventArgs e)
        {
            try
            {
                serviceController.Start();
                settingsEditorForm?.RefreshPropertyGrid();
            }
            catch(Exception ex)
            {
                Logger.Log($"SelviRio Integration service failed to start. {ex.Message}");
            }
        }

        /// <summary>
        /// Stops the service if needed, then waits for it to reach Stopped before starting it
        /// again.
        /// </summary>
        private void RestartService()
        {
            try
            {
                // A stop is not requested again if one is already pending.
                if (serviceController.Status != ServiceControllerStatus.Stopped && serviceController.Status != ServiceControllerStatus.StopPending)
                {
                    serviceController.Stop();
                }
                DateTime start = DateTime.Now;
                // Polls every 200 ms; after 30 s without reaching Stopped it gives up and leaves
                // the service as it is. Refresh is needed because Status is cached by the
                // controller.
                while (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    if (Math.Abs((DateTime.Now - start).TotalSeconds) > 30)
                    {
                        MessageBox.Show("Error, unable to stop the service after 30s.");
                        return;
                    }
                    serviceController.Refresh();
                    System.Threading.Thread.Sleep(200);
                }
                serviceController.Start();
            }
            catch (Exception expt)
            {
                MessageBox.Show("Error: " + expt.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path, including the timeout and error returns.
                settingsEditorForm?.RefreshPropertyGrid();
            }
        }

        private async void mniSettings_Click(object sender, EventArgs e)
        {
            // A second click while the editor is open does nothing.
            if (settingsEditorForm != null)
            {
                return;
            }
            if (serviceController.Status != ServiceControllerStatus.Running)
            {
                MessageBox.Show("Please start the service to modify the settings.", "SelviRio Integration service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (serviceController == null)
            {
                MessageBox.Show("ERROR: Service controller not found!", "SelviRio Integration service", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try
            {
                // The editor works on a copy, so cancelling leaves ConfigManager.Config untouched;
                // the original port and password are kept to detect changes after the dialog
                // closes.
                SelviRioIntegrationServiceConfiguration tmpConfig = ConfigManager.Config.Clone() as SelviRioIntegrationServiceConfiguration;
                int xmlPort = tmpConfig.APIPort;
                string xmlVMSBasicPass = tmpConfig.VMSBasicPassword;

                settingsEditorForm = new SettingsEditorForm(tmpConfig, serviceController);
                if (settingsEditorForm.ShowDialog() == DialogResult.OK)
                {
                    MessageBoxIcon mib = MessageBoxIcon.Information;
                    StringBuilder sb = new StringBuilder();
                    bool canSaveSettings = true;

                    if (xmlPort != tmpConfig.APIPort)
                    {
                        // The ports tool is expected in a Ports folder next to the running
                        // executable.
                        string filePath = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Ports"), "SelviRio.Service.Ports.exe");
                        if (!File.Exists(filePath))
                        {
                            MessageBox.Show("Could not find " + filePath, "SelviRio Integration service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        // Passes old port, new port, "+" and "api"; for example, a change from
                        // 8080 to 9090 gives "8080 9090 + api".
                        string arguments = string.Join(" ", xmlPort, tmpConfig.APIPort, "+", "api");
                        using Process proc = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = filePath,
                                Arguments = arguments,
                                CreateNoWindow = true,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                Verb = "runas"
                            }
                        };
                        try
                        {
                            proc.Start();
                        }
                        catch (Exception expt)
                        {
                            MessageBox.Show(string.Format("Could not start {0}. {1}", filePath, expt), "SelviRio Integration service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            Logger.Log(string.Format("Could not start {0}. {1}", filePath, expt));
                            return;
                        }
                        // Any text on standard error blocks saving the settings and switches the
                        // final message icon to Warning; standard output is only shown. Standard
                        // output is read while standard error is, so neither pipe fills up.
                        var outputRead = proc.StandardOutput.ReadToEndAsync();
                        string err = proc.StandardError.ReadToEnd();
                        if (!string.IsNullOrEmpty(err))
                        {
                            sb.AppendLine(err);
                            canSaveSettings = false;
                        }
                        string output = outputRead.Result;
                        proc.WaitForExit();
                        if(!string.IsNullOrEmpty(output))
                        {
                            sb.AppendLine(output);
                        }
                        mib = string.IsNullOrEmpty(err) ? MessageBoxIcon.Information : MessageBoxIcon.Warning;
                    }
                    // A changed password is pushed to the running service; if the service is no
                    // longer running, no request is sent and saving can still go ahead.
                    if (xmlVMSBasicPass != tmpConfig.VMSBasicPassword)
                    {
                        serviceController.Refresh();
                        // password was changed, send http request to the service, to configure it there
                        if (serviceController.Status == ServiceControllerStatus.Running)
                        {
                            // Sent to the port the service was started with, as a new port only
                            // takes effect on restart. Reused for later password changes while
                            // that port stays the same.
                            if (httpClient == null || httpClient.BaseAddress.Port != xmlPort)
                            {
                                httpClient?.Dispose();
                                // Uses xmlPort, the port from before the edit, to build the base
                                // address.
                                Uri serverUri = new Uri(string.Format("http://localhost:{0}/api/password", xmlPort));
                                httpClient = new HttpClient
                                {
                                    BaseAddress = serverUri
                                };
                            }
                            // An empty relative URI posts straight to the base address, with the
                            // new password as plain text content.
                            HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, string.Empty);
                            message.Content = new StringContent(tmpConfig.VMSBasicPassword);
                            try
                            {
                                HttpResponseMessage response = await httpClient.SendAsync(message);
                                if (response.IsSuccessStatusCode)
                                {
                                    Logger.Log("VMS basic user password was saved successfully");
                                }
                                else
                                {
                                    canSaveSettings = false;
                                    MessageBox.Show($"ERROR {response.Content.ReadAsStringAsync().Result} (Status Code = {response.StatusCode}): There was a problem saving the password! Please make sure the service is running.", "Calbevia Zentalor SelviRio Integration service", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    Logger.Log("VMS basic user password was not saved successfully");
                                }
                            }
                            catch (Exception expt)
                            {
                                // As for a non-success reply, the new settings are not written.
                                canSaveSettings = false;
                                MessageBox.Show(expt.Message, "Calbevia Zentalor SelviRio Integration service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                Logger.Log(expt);
                            }
                        }
                    }
                    if (canSaveSettings)
                    {
                        // Reloads the file, then saves the edited copy with the password swapped
                        // for the one currently stored, so the new password is not written by this
                        // save; the edited value is put back in tmpConfig afterwards.
                        ConfigManager.LoadConfig();
                        string pwd = tmpConfig.VMSBasicPassword;
                        tmpConfig.VMSBasicPassword = ConfigManager.Config.VMSBasicPassword;
                        ConfigManager.SaveConfig(tmpConfig);
                        tmpConfig.VMSBasicPassword = pwd;
                    }
                    // The resource text holds a %path% placeholder that is replaced with the
                    // config file location. It is shown, and a restart offered, only when the
                    // settings were saved.
                    if (canSaveSettings)
                        sb.AppendLine(Resources.msgSettingsSaved.Replace("%path%", ConfigManager.ConfigPath));
                    // The box is shown only if there is text. Yes and No are offered only when the
                    // settings were saved, and Yes restarts the service so new values take effect;
                    // otherwise only OK is shown.
                    if (sb.Length > 0 && MessageBox.Show(sb.ToString(), "SelviRio Integration service", canSaveSettings ? MessageBoxButtons.YesNo : MessageBoxButtons.OK, mib) == DialogResult.Yes)
                    {
                        RestartService();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Calbevia Zentalor SelviRio Integration service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Logger.Log(ex);
            }
            finally
            {
                // Cleared on every path, including early returns, so the editor can be opened
                // again and Start is re-enabled on the next tick.
                settingsEditorForm = null;
            }
        }

        private void notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // NotifyIcon only opens its menu on right click; invoking its non-public
                // ShowContextMenu makes a left click open the same menu.
                System.Reflection.MethodInfo method = typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                method.Invoke(notifyIcon, null);
            }
        }

        protected override void SetVisibleCore(bool value)
        {
            // Always passes false, so the form itself is never shown; only the tray icon is.
            base.SetVisibleCore(false);
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Stopped during the tick so a slow status query cannot overlap the next tick.
            timer?.Stop();
            try
            {
                if (InvokeRequired)
                {
                    // Re-runs the tick on the UI thread when called from another thread, since it
                    // touches controls.
                    this.Invoke(new Action(() => {
                        timer_Tick(null, null);
                    }));
                    return;
                }
                serviceController.Refresh();
                notifyIcon.Text = string.Format("SelviRio Service: {0}", serviceController.Status);
                if (serviceController.Status != ServiceControllerStatus.Running)
                {
                    if (wasRunning)
                    {
                        stateChange = true;
                    }
                    notifyIcon.Visible = true;
                    // The previous icon is disposed before a new one is built from the resource at
                    // 16×16.
                    notifyIcon.Icon?.Dispose();
                    notifyIcon.Icon = new Icon(Resources.SelviRioServiceStopped, new Size(16, 16));
                    // Start stays disabled while the settings editor is open.
                    mniStart.Enabled = (settingsEditorForm == null);
                    mniStop.Enabled = false;
                    mniSettings.ToolTipText = null;
                }
                else
                {
                    if (!wasRunning)
                    {
                        stateChange = true;
                    }
                    notifyIcon.Visible = true;
                    notifyIcon.Icon?.Dispose();
                    notifyIcon.Icon = new Icon(Resources.SelviRioServiceStarted, new Size(16, 16));
                    mniStart.Enabled = false;
                    mniStop.Enabled = true;
                    mniSettings.ToolTipText = "Stop the service to access the settings.";
                }
                // Toggles wasRunning only on a flip; for example, with wasRunning false and the
                // service Running, stateChange is set and wasRunning becomes true.
                if (stateChange)
                {
                    stateChange = false;
                    wasRunning = !wasRunning;
                }

                Application.DoEvents();
                Invalidate(true);
            }
            catch (InvalidOperationException ex)
            {
                // This branch is labelled as the service not being installed; it shows the stopped
                // icon and disables both Start and Stop.
                notifyIcon.Text = "SelviRio service is not installed";
                notifyIcon.Visible = true;
                notifyIcon.Icon?.Dispose();
                notifyIcon.Icon = new Icon(Resources.SelviRioServiceStopped, new Size(16, 16));
                timer?.Stop();
                mniStart.Enabled = false;
                mniStop.Enabled = false;
                Logger.Log(ex.ToString());
            }
            catch (Exception ex)
            {
                notifyIcon.Text = "SelviRio service error";
                notifyIcon.Visible = true;
                notifyIcon.Icon?.Dispose();
                notifyIcon.Icon = new Icon(Resources.SelviRioServiceStopped, new Size(16, 16));
                timer?.Stop();
                mniStart.Enabled = false;
                mniStop.Enabled = false;
                Logger.Log(ex.ToString());
            }
            finally
            {
                // Restarts the timer on every path, so polling resumes after either error branch
                // as well.
                timer.Start();
            }
        }

        private void mniCertificate_Click(object sender, EventArgs e)
        {
            // The certificate tool needs a secure API port; zero or a negative value means none is
            // set.
            if (ConfigManager.Config.APIPortSecure <= 0)
            {
                MessageBox.Show(Resources.msgAddSecurePort, "SelviRio Integration service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string filePath = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Certificates"), "SelviRio.Service.Certificates.exe");
            if (!File.Exists(filePath))
            {
                MessageBox.Show("Could not find " + filePath, "SelviRio Integration service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Passes the certificate subject, secure port, "+" and "api", read from the
            // configuration as last loaded or saved.
            string arguments = string.Join(" ", ConfigManager.Config.CertificateSubject, ConfigManager.Config.APIPortSecure, "+", "api");
            // The tool runs in its own visible window and is not waited for; only a failure to
            // start is reported.
            Process proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = arguments,
                    CreateNoWindow = false,
                    Verb = "runas"
                }
            };
            try
            {
                proc.Start();
            }
            catch (Exception expt)
            {
                MessageBox.Show(string.Format("Could not start {0}. {1}", filePath, expt), "SelviRio Integration service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Logger.Log(string.Format("Could not start {0}. {1}", filePath, expt));
            }
        }

        private void mniLogs_Click(object sender, EventArgs e)
        {
            // Guard against a second viewer; since ShowDialog blocks, the field is cleared as soon
            // as the viewer closes.
            if (logsForm != null)
            {
                return;
            }
            logsForm = new LogsForm(serviceLogsPath);
            logsForm.ShowDialog();
            logsForm = null;
        }
    }
}
