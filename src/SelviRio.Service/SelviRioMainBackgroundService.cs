/*
 * Runs the service's background work against the management server. A login loop retries until it
 * logs on, then reads the queue options and the SelviRio server settings and starts the event
 * processors. A second loop polls each configured SelviRio about once a second and broadcasts the
 * result. Settings come from item configurations on the server, and an XML backup in the program
 * data folder is used when none are returned or reading fails. After login, configuration-change
 * and test-event messages refresh the processors or enqueue events. Stop clears isRunning so both
 * loops end, then tears down messaging and the processors and waits for the loops.
 */
using SelviRio.Common;
using SelviRio.Common.Comms;
using SelviRio.Service.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using VideoOS.Platform;
using VideoOS.Platform.Login;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.SDK;
using VideoOS.Platform.SDK.Platform;

namespace SelviRio.Service {
    /// <summary>
    /// Single process-wide coordinator; the private constructor and the static Instance keep every
    /// caller on the same state, so the two loops, the message handlers and Stop all share these
    /// fields.
    /// </summary>
    internal sealed class SelviRioMainBackgroundService
    {

        /// <summary>
        /// Created when the type is first used; the private setter is not assigned anywhere else in
        /// this class.
        /// </summary>
        public static SelviRioMainBackgroundService Instance { get; private set; } = new SelviRioMainBackgroundService();




        /// <summary>
        /// Kind used both to fetch SelviRio item configurations and to pick out
        /// configuration-change messages that concern them.
        /// </summary>
        private static readonly Guid SelviRioKind = new Guid("8e65c25b-e249-4ddb-b6c3-a1fedbcb7cfc");
        /// <summary>
        /// Plugin id passed together with SelviRioKind when item configurations are read.
        /// </summary>
        private static readonly Guid SelviRioPluginId = new Guid("2b93585a-ce08-4de0-8c82-445e9e6ddfd0");
        /// <summary>
        /// Option id read by GetIntegrationServiceSettings; the node's inner text is parsed as the
        /// retention in minutes.
        /// </summary>
        private static readonly Guid SelviRioQueueRetentionPropertyID = new Guid("6b5b317f-86e8-48e9-aa12-a4f018c7903f");
        /// <summary>
        /// Option id read by GetIntegrationServiceSettings; the node's inner text is parsed as the
        /// queue size.
        /// </summary>
        private static readonly Guid SelviRioQueueSizePropertyID = new Guid("bf39c282-9918-4220-87d2-148844e349de");

        /// <summary>
        /// Property key on each item whose value holds the serialized SelviRioSettings.
        /// </summary>
        private const string SelviRioServersSettingsKey = "SelviRioServersSettingsKey";
        /// <summary>
        /// Combined from Utils.ProgDataFolder when the instance is built; the const file name below
        /// is a compile-time value, so declaring it later is harmless.
        /// </summary>
        private readonly string SelviRioConfigurationBackupFilePath = Path.Combine(Utils.ProgDataFolder, SelviRioConfigurationBackupFileName);
        private const string SelviRioConfigurationBackupFileName = "SelviRioConfigurationBackup.xml";
        /// <summary>
        /// Stays null until StartCalbeviaCommunications runs after a successful login;
        /// EventServerIsOnline and BroadcastCalbeviaMessage treat null as not connected.
        /// </summary>
        private MessageCommunication messageCommunication = null;
        /// <summary>
        /// Limits the "not transmitted" log line to one entry per disconnected period; the
        /// connection handler clears it on reconnect.
        /// </summary>
        private bool messageCommunicationDisconnectedWasLogged = false;

        /// <summary>
        /// Kept so Start does not launch a second loop and so Stop can wait for it.
        /// </summary>
        private Task loginToCalbeviaTask = null;
        /// <summary>
        /// Holds the unwrapped task, so it completes only when the async status loop itself
        /// returns.
        /// </summary>
        private Task sendServiceIntegrationInfoTask = null;

        /// <summary>
        /// Shared across login attempts so that, once a failure is logged, later attempts stay
        /// quiet instead of logging every second.
        /// </summary>
        private bool failedLoginWasLogged = false;
        /// <summary>
        /// Set by the login loop or by ConfigurationChangedHandler; either way the login loop then
        /// stops trying to start processors.
        /// </summary>
        private bool eventProcessorsStarted = false;

        /// <summary>
        /// Tokens returned by RegisterCommunicationFilter; StopCalbeviaCommunications passes each
        /// back to unregister its filter.
        /// </summary>
        private readonly List<object> messageRegistrationObjects = new List<object>();
        /// <summary>
        /// Current server settings, guarded by locking the list itself because the login loop, the
        /// configuration handler and the status loop reach it from different threads.
        /// </summary>
        private readonly List<SelviRioSettings> selviRioSettings = new List<SelviRioSettings>();
        internal readonly ServiceConfigurationManager ConfigurationManager = new ServiceConfigurationManager();
        /// <summary>
        /// Last reported online state per AeroIP, touched only by the status loop; it lets that
        /// loop raise an event on first sight or on a change rather than on every pass.
        /// </summary>
        private readonly Dictionary<string, bool> lastSelvirioStatuses = new Dictionary<string, bool>();
        /// <summary>
        /// Volatile because Stop writes it on one thread while both loops read it on others.
        /// </summary>
        private volatile bool isRunning = true;

        private SelviRioMainBackgroundService()
        {
        }

        public bool EventServerIsOnline
        {
            get
            {
                // False before communications start as well as while disconnected.
                return messageCommunication == null ? false : messageCommunication.IsConnected;
            }
        }

        public void Start()
        {
            // Configuration is loaded before either loop starts, because both loops read
            // ConfigurationManager.Config.
            ConfigurationManager.LoadConfig(true);
            if (loginToCalbeviaTask == null)
            {
                // LongRunning gives the loop its own thread, which suits a loop that blocks on
                // Task.Delay(...).Wait() for its whole life.
                loginToCalbeviaTask = Task.Factory.StartNew(() => StartRoutine(), TaskCreationOptions.LongRunning);
            }
            if (sendServiceIntegrationInfoTask == null)
            {
                // StartNew with an async lambda returns a Task<Task>; Unwrap yields the inner
                // task, so Stop's WaitAll waits for the loop to finish and not just for its first
                // await.
                sendServiceIntegrationInfoTask = Task.Factory.StartNew(() => SendServiceIntegrationStatusInfo(), TaskCreationOptions.LongRunning).Unwrap();
            }
        }

        private async Task SendServiceIntegrationStatusInfo()
        {
            while (isRunning)
            {
                IntegrationServiceInfoCommand serviceInfoCommand = await BuildIntegrationServiceInfo();

                foreach (var selvirioInfo in serviceInfoCommand.SelviRioInfos)
                {
                    // A known address raises an event only when its state differs from the one
                    // stored last time.
                    if (lastSelvirioStatuses.TryGetValue(selvirioInfo.BaseAddress, out bool lastStatus))
                    {
                        if (lastStatus != selvirioInfo.IsOnline)
                        {
                            lastSelvirioStatuses[selvirioInfo.BaseAddress] = selvirioInfo.IsOnline;

                            var eventDataDto = new EventDataDto()
                            {
                                EventType = selvirioInfo.IsOnline ? "SelviRioIsOnline" : "SelviRioIsOffline",
                                EventName = selvirioInfo.IsOnline ? "SelviRioIsOnline" : "SelviRioIsOffline"
                            };

                            // The event is routed by the server's base address, the same AeroIP
                            // value used as the dictionary key.
                            EventProcessorManager.Instance.EnqueueToEventProcessor(eventDataDto, selvirioInfo.BaseAddress, skipValidation: true);
                        }
                    }
                    else
                    {
                        // A first sighting always produces an event, so each processor learns the
                        // current state after the service starts.
                        lastSelvirioStatuses.Add(selvirioInfo.BaseAddress, selvirioInfo.IsOnline);
                        var eventDataDto = new EventDataDto()
                        {
                            EventType = selvirioInfo.IsOnline ? "SelviRioIsOnline" : "SelviRioIsOffline",
                            EventName = selvirioInfo.IsOnline ? "SelviRioIsOnline" : "SelviRioIsOffline"
                        };

                        EventProcessorManager.Instance.EnqueueToEventProcessor(eventDataDto, selvirioInfo.BaseAddress, skipValidation: true);
                    }
                }

                // Sent only if communications are connected; otherwise BroadcastCalbeviaMessage
                // logs once and drops it.
                BroadcastCalbeviaMessage(serviceInfoCommand);
                // isRunning is checked only at the top of the loop, so after Stop the loop may run
                // for up to this pause plus one polling pass.
                Task.Delay(1000).Wait();
            }
        }

        /// <summary>
        /// The loop ends when the service stops or when a login fails in a way the result marks as
        /// not retryable. For example, invalid credentials end it for good, so the event processors
        /// never start. An unreachable server keeps it retrying every second. Any exception in a
        /// pass is logged and the next pass tries again.
        /// </summary>
        private void StartRoutine()
        {
            bool retryNeeded = true;
            while (isRunning && retryNeeded)
            {
                try
                {
                    // Once logged on and the event processors started, the loop keeps spinning
                    // every second without doing anything until the service stops.
                    if (!EnvironmentManager.Instance.ApplicationLoggedOn)
                    {
                        // The flag is passed in so repeated failures are not logged again on every
                        // pass.
                        var result = LoginToCalbevia(failedLoginWasLogged);

                        if (result.IsSuccess)
                        {
                            Logger.Log("Logged in to Management Server.");
                            // Messaging is started only here, once per successful login, before
                            // the processors are started below.
                            StartCalbeviaCommunications();
                        }
                        else
                        {
                            if (!failedLoginWasLogged)
                            {
                                Logger.Log("Unable to login to Management Server. " + result.Message);
                                if (result.IsSafeToRetry)
                                {
                                    Logger.Log("Retrying login to Management Server until success or exit.");
                                }
                                failedLoginWasLogged = true;
                            }
                            // For example, blank basic credentials return a retryable failure, so
                            // the loop keeps polling until they are configured; a password-change
                            // demand does not.
                            retryNeeded = result.IsSafeToRetry;
                        }
                    }
                    // Repeated on each pass until the queue options can be read and the processors
                    // start.
                    if (EnvironmentManager.Instance.ApplicationLoggedOn && !eventProcessorsStarted)
                    {
                        // If an option's text is not numeric, Convert.ToInt32 throws, the catch
                        // below logs it, and this block runs again on the next pass because the
                        // flag is still false.
                        var (queueSize, queueRetentionInMinutes) = GetIntegrationServiceSettings();
                        var allSettings = GetAllSelviRioSettings();
                        // The lock keeps the status loop from copying the list while it is being
                        // filled.
                        lock (selviRioSettings)
                            selviRioSettings.AddRange(allSettings);
                        EventProcessorManager.Instance.StartEventProcessors(selviRioSettings, queueSize, queueRetentionInMinutes);
                        eventProcessorsStarted = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(ex);
                }
                // Runs after failures as well, so retries happen about once a second.
                Task.Delay(1000).Wait();
            }
        }

        /// <summary>
        /// Turns on the environment's configuration-changed service, starts message communication
        /// for the master site, and then subscribes to connection changes. It then registers two
        /// filters: server configuration-change indications go to ConfigurationChangedHandler, and
        /// SelviRio test-event messages go to HandleManagementClientTestEvents. The returned tokens
        /// are stored for StopCalbeviaCommunications.
        /// </summary>
        private void StartCalbeviaCommunications()
        {
            EnvironmentManager.Instance.EnableConfigurationChangedService = true;

            MessageCommunicationManager.Start(EnvironmentManager.Instance.MasterSite.ServerId);
            messageCommunication = MessageCommunicationManager.Get(EnvironmentManager.Instance.MasterSite.ServerId);
            messageCommunication.ConnectionStateChangedEvent += MessageCommunication_ConnectionStateChangedEvent;

            messageRegistrationObjects.Add(messageCommunication.RegisterCommunicationFilter(
                new MessageReceiver(ConfigurationChangedHandler),
                new CommunicationIdFilter("Server.ConfigurationChangedIndication")));

            messageRegistrationObjects.Add(messageCommunication.RegisterCommunicationFilter(
                new MessageReceiver(HandleManagementClientTestEvents),
                new CommunicationIdFilter(Command.MessageIdSelviRioManagementClientTestEvents)));
        }

        /// <summary>
        /// Delegates the login to LoginUsingCredentials and adds logging. On success it logs host,
        /// port, scheme and whether ServerType is "XPCO". On the first failure it logs a generic
        /// hint about credentials and the server address. The result is returned unchanged.
        /// </summary>
        private MIPLoginResult LoginToCalbevia(bool alreadyLogged)
        {
            var result = LoginUsingCredentials(alreadyLogged);

            if (result.IsSuccess == true)
            {
                Logger.Log($"Address: {EnvironmentManager.Instance.MasterSite.ServerId.ServerHostname}:{EnvironmentManager.Instance.MasterSite.ServerId.Serverport}, " +
                    $"Is Corporate: {EnvironmentManager.Instance.MasterSite.ServerId.ServerType == "XPCO"}, Scheme: {EnvironmentManager.Instance.MasterSite.ServerId.ServerScheme}.");
            }
            else if (!alreadyLogged)
            {
                Logger.Log("Login failed. Please check your credentials and the Management Server IP settings.");
                alreadyLogged = true;
            }
            return result;
        }

        private MIPLoginResult LoginUsingCredentials(bool failedLoginWasLogged)
        {
            Uri serverUri = null;
            try
            {
                var serviceConfig = ConfigurationManager.Config;
                var builder = new UriBuilder(string.Format($"http://{serviceConfig.VMSIP}:{serviceConfig.VMSPort}"));
                builder.Scheme = serviceConfig.VMSSecureLogin ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
                serverUri = builder.Uri;
                CredentialCache cache = null;
                if (serviceConfig.AuthenticationMethodProperty == VMSAuthenticationMethod.WindowsAuthentication)
                {
                    if (!failedLoginWasLogged)
                    {
                        var currentUser = WindowsIdentity.GetCurrent().Name;
                        Logger.Log($"Login in with logged in Windows account {currentUser} on {serverUri.Host}. URI={serverUri}");
                    }
                    cache = Util.BuildCredentialCache(serverUri, string.Empty, string.Empty, "Negotiate"); // Integrated Windows Authentication
                }
                else
                {
                    // Returns without an exception, so nothing has been added to the environment
                    // and there is nothing to remove.
                    if (string.IsNullOrWhiteSpace(serviceConfig.VMSBasicUsername) || string.IsNullOrWhiteSpace(serviceConfig.VMSBasicPassword))
                    {
                        if (!failedLoginWasLogged)
                        {
                            Logger.Log($"No settings found for VMS username and/or VMS password. Loging in will be skipped.");
                        }
                        return MIPLoginResult.FailCanRetry(null);
                    }

                    if (!failedLoginWasLogged)
                    {
                        Logger.Log($"Loging in with Basic User account {serviceConfig.VMSBasicUsername} on {serverUri.Host}. URI={serverUri}");
                    }
                    cache = Util.BuildCredentialCache(serverUri, serviceConfig.VMSBasicUsername, serviceConfig.VMSBasicPassword, "Basic"); // Basic
                }
                // The server must be added with its credential cache before Login is called on the
                // same URI.
                VideoOS.Platform.SDK.Environment.AddServer(serviceConfig.VMSSecureLogin, serverUri, cache, false);
                VideoOS.Platform.SDK.Environment.Login(serverUri, SelviRioService.IntegrationId, SelviRioService.IntegrationName, Assembly.GetEntryAssembly().GetName().Version.ToString(), SelviRioService.ManufacturerName, false);
            }
            catch (InvalidCredentialsMIPException e)
            {
                // Invalid credentials, missing authorization and a required password change are
                // all returned as not retryable, which ends the login loop.
                if (!failedLoginWasLogged)
                {
                    Logger.Log("Invalid credentials: " + e.Message);
                }
                VideoOS.Platform.SDK.Environment.RemoveServer(serverUri);
                return MIPLoginResult.FailNoRetry(e);
            }
            catch (NotAuthorizedMIPException e)
            {
                if (!failedLoginWasLogged)
                {
                    Logger.Log("User not authorized: " + e.Message);
                }
                VideoOS.Platform.SDK.Environment.RemoveServer(serverUri);
                return MIPLoginResult.FailNoRetry(e);
            }
            catch (ChangePasswordMIPException e)
            {
                if (!failedLoginWasLogged)
                {
                    Logger.Log("User's password is required to change: " + e.Message);
                }
                VideoOS.Platform.SDK.Environment.RemoveServer(serverUri);
                return MIPLoginResult.FailNoRetry(e);
            }
            catch (ServerNotFoundMIPException e)
            {
                if (!failedLoginWasLogged)
                {
                    // An unreachable management server is treated as temporary and returned as
                    // retryable.
                    Logger.Log("Management server not found: " + e.Message + ".");
                }
                VideoOS.Platform.SDK.Environment.RemoveServer(serverUri);
                return MIPLoginResult.FailCanRetry(e);
            }
            catch (MIPException e)
            {
                // Any other platform exception is also returned as retryable.
                if (!failedLoginWasLogged)
                {
                    Logger.Log($"Error connecting to {serverUri.DnsSafeHost}: {e}");
                }
                VideoOS.Platform.SDK.Environment.RemoveServer(serverUri);
                return MIPLoginResult.FailCanRetry(e);
            }
            catch (Exception ex)
            {
                if (!failedLoginWasLogged)
                {
                    // serverUri may still be null here if building the URI failed, hence the
                    // null-conditional access.
                    Logger.Log($"Error connecting to {serverUri?.DnsSafeHost}: {ex}");
                }
                // A VMS address that cannot be parsed fails before the server is added.
                if (serverUri != null)
                    VideoOS.Platform.SDK.Environment.RemoveServer(serverUri);
                return MIPLoginResult.FailNoRetry(ex);
            }

            Logger.Log($"Login succeeded on server: {serverUri}.");
            return MIPLoginResult.Success;
        }

        /// <summary>
        /// Handles test events sent from the Management Client. The entry is deserialized as a
        /// DiagnosticsEventsCommand, and its JSON event content is parsed with dates in dd/MM/yy
        /// h:mm:ss tt form, so "05/03/24 2:07:09 PM" reads as 5 March 2024 at 14:07:09. The event
        /// goes to the processor whose settings have the same AeroIP. If none matches, the event is
        /// dropped silently. Any failure, including data that is not a CalbeviaCommand, is logged
        /// by message only. The handler always returns null.
        /// </summary>
        private object HandleManagementClientTestEvents(Message message, FQID destination, FQID sender)
        {
            try
            {
                CalbeviaCommand mcCommand = message.Data as CalbeviaCommand;
                if (mcCommand.Source.IdentityName == Command.SourceIdManagementClient)
                {
                    var cmd = Command.Deserialize(mcCommand.Entry, typeof(DiagnosticsEventsCommand));
                    var diagnosticsEventCommand = cmd as DiagnosticsEventsCommand;
                    if (diagnosticsEventCommand != null)
                    {
                        Logger.Log("Received SelviRio test event from Management Client");
                        var converter = new IsoDateTimeConverter { DateTimeFormat = "dd/MM/yy h:mm:ss tt" };
                        var diagnosticEvent = JsonConvert.DeserializeObject<EventDataDto>(diagnosticsEventCommand.DiagnosticEvent.EventContent, converter);

                        var eventProcessor = EventProcessorManager.Instance.EventProcessors.Values.FirstOrDefault(ep => ep.Settings.AeroIP == diagnosticsEventCommand.AeroIP);
                        eventProcessor?.TryEnqueueEventForProcessing(diagnosticEvent, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Reacts only to changes whose related item is of the SelviRio kind. It refreshes the
        /// cached configuration for that kind before reading the settings again. It replaces the
        /// shared list under the lock, rereads the queue options and refreshes the processors with
        /// the new settings. Other change notifications are ignored, and failures are logged.
        /// </summary>
        private object ConfigurationChangedHandler(Message message, FQID dest, FQID source)
        {
            try
            {
                if (message.RelatedFQID != null && message.RelatedFQID.Kind == SelviRioKind)
                {
                    Logger.Log("SelviRio configuration changed notification received.");

                    Configuration.Instance.RefreshConfiguration(SelviRioKind);
                    var allSettings = GetAllSelviRioSettings();
                    lock (selviRioSettings)
                    {
                        selviRioSettings.Clear();
                        selviRioSettings.AddRange(allSettings);
                    }

                    var (queueSize, queueRetentionInMinutes) = GetIntegrationServiceSettings();

                    EventProcessorManager.Instance.RefreshEventProcessors(allSettings, queueSize, queueRetentionInMinutes);
                    // The refresh starts the processors that the login loop may still be waiting to start.
                    eventProcessorsStarted = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            return null;
        }

        /// <summary>
        /// Async void because it is an event handler. On connect it clears the disconnect log flag
        /// and sends fresh status at once, so listeners need not wait for the next status-loop
        /// pass; the two calls it awaits catch their own exceptions.
        /// </summary>
        private async void MessageCommunication_ConnectionStateChangedEvent(object sender, EventArgs e)
        {
            if (((ConnectionStateEventArgs)e).IsConnected)
            {
                Logger.Log("Calbevia Message Communication Connected");
                messageCommunicationDisconnectedWasLogged = false;

                var serviceInfo = await BuildIntegrationServiceInfo();
                BroadcastCalbeviaMessage(serviceInfo);
            }
            else
            {
                Logger.Log("Calbevia Message Communication Disconnected");
            }
        }

        /// <summary>
        /// Wraps the serialized command in a CalbeviaCommand that names the integration service as
        /// source. IntegrationServiceInfoCommand and DiagnosticsEventProcessingFailedCommand each
        /// map to their own message id; any other command type is wrapped but not transmitted.
        /// While disconnected, only the first dropped message is logged until a reconnect clears
        /// the flag. Exceptions are logged and not rethrown.
        /// </summary>
        internal void BroadcastCalbeviaMessage(Command message)
        {
            try
            {
                CalbeviaCommand calbeviaCommand = new CalbeviaCommand()
                {
                    Source = new EndPointIdentityData
                    {
                        IdentityName = Command.SourceIdIntegrationService,
                        EndPointFQID = MessageCommunicationManager.EndPointFQID
                    },
                    Entry = Command.Serialize(message)
                };
                if (messageCommunication != null && messageCommunication.IsConnected)
                {
                    if (message is IntegrationServiceInfoCommand)
                    {
                        Message msg = new Message(Command.MessageIdSelviRioIntegrationServiceInfo, calbeviaCommand);
                        messageCommunication.TransmitMessage(msg, null, null, null);
                    }
                    else if (message is DiagnosticsEventProcessingFailedCommand)
                    {
                        Message msg = new Message(Command.MessageIdSelviRioManagementClientTestEventsResponse, calbeviaCommand);
                        messageCommunication.TransmitMessage(msg, null, null, null);
                    }
                }
                else if (!messageCommunicationDisconnectedWasLogged)
                {
                    Logger.Log($"Message {message.GetType().Name} was not transmitted: communications are not connected.");
                    messageCommunicationDisconnectedWasLogged = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Message {message.GetType().Name} was not transmitted: {ex}.", true);
            }
        }

        /// <summary>
        /// Collects the service's host address, API ports and certificate status, then polls each
        /// configured SelviRio for health and certificate status, one server after another. Servers
        /// for which no HTTP client is returned are left out of SelviRioInfos. If any step throws,
        /// the infos gathered so far are kept and ErrorMessage is set. For example, with three
        /// servers where the second fails, only the first is reported. The result is always
        /// returned, never null.
        /// </summary>
        private async Task<IntegrationServiceInfoCommand> BuildIntegrationServiceInfo()
        {
            var serviceInfo = new IntegrationServiceInfoCommand();

            try
            {
                serviceInfo.Hostname = GetLocalIPv4Address();
                // Reports the service as online for as long as the loops are meant to run.
                serviceInfo.IsOnline = isRunning;
                serviceInfo.UseAPISecure = ConfigurationManager.Config.UseAPISecure;
                serviceInfo.APIPortSecure = ConfigurationManager.Config.APIPortSecure;
                serviceInfo.APIPort = ConfigurationManager.Config.APIPort;

                // add the certificate status
                var certificateName = string.IsNullOrEmpty(ConfigurationManager.Config.CertificateSubject) ? 
                    "SelviRioIntegrationService" : 
                    ConfigurationManager.Config.CertificateSubject;
                serviceInfo.CertificateStatus = CertificateUtils.GetCertificateStatusByAppName(certificateName);

                List<SelviRioSettings> polledSettings;
                lock (selviRioSettings)
                    polledSettings = selviRioSettings.ToList();
                foreach (var settings in polledSettings)
                {
                    var webClient = SelviRioHttpClientProvider.Instance.GetSelviRioHttpClientWithNoAuthenticationFor(settings);

                    if (webClient != null)
                    {
                        var selviRioIsOnline = await webClient.GetSimpleHealthStatus();

                        // Add the certificate status
                        var certificateStatus = await webClient.GetCertificateStatus();

                        SelviRioInfo selviRioInfo = new SelviRioInfo();
                        selviRioInfo.BaseAddress = settings.AeroIP;
                        selviRioInfo.IsOnline = selviRioIsOnline;
                        selviRioInfo.CertificateStatus = certificateStatus;

                        serviceInfo.SelviRioInfos.Add(selviRioInfo);
                    }
                }

            }
            catch (Exception ex)
            {
                serviceInfo.ErrorMessage = ex.Message;
                serviceInfo.IsOnline = isRunning;
                Logger.Log(ex);
            }
            return serviceInfo;
        }

        /// <summary>
        /// Returns the first IPv4 entry the resolver lists for this host, or an empty string when
        /// there is none; with several adapters the choice follows the resolver's order.
        /// </summary>
        private string GetLocalIPv4Address()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the SelviRio items from the server and keeps those that deserialize and have a
        /// non-blank AeroIP. For example, from three items where one has no settings key and one a
        /// blank AeroIP, one setting is kept and written to the backup. No items at all, or an
        /// exception, switches to the local backup instead. The backup is rewritten only when at
        /// least one valid setting was read.
        /// </summary>
        private List<SelviRioSettings> GetAllSelviRioSettings()
        {
            List<SelviRioSettings> items = new List<SelviRioSettings>();

            try
            {
                var itemConfigurations = Configuration.Instance.GetItemConfigurations(SelviRioPluginId, null, SelviRioKind);
                if (itemConfigurations.Count == 0)
                {
                    Logger.Log("No SelviRio settings found on the Management Server or the Management Server is offline.");
                    items = LoadSettingsFromLocal();
                }
                else
                {
                    foreach (var item in itemConfigurations)
                    {
                        var settings = GetSelviRioSettingsFromItem(item);
                        if (settings != null)
                        {
                            if (string.IsNullOrWhiteSpace(settings.AeroIP))
                            {
                                Logger.Log($"SelviRio settings for {settings.ItemName} is missing ip, username, or password values.");
                            }
                            else
                            {
                                items.Add(settings);
                            }
                        }
                    }
                    // we successfully loaded some settings, lets backup the conections
                    if (items.Count > 0)
                    {
                        SaveSelviRioSettingsToLocal(items);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                items = LoadSettingsFromLocal();
            }

            return items;
        }

        /// <summary>
        /// Returns null when the key is absent, its value is empty, or deserialization yields null;
        /// otherwise it sets ItemName from the item's name for later log lines.
        /// </summary>
        private SelviRioSettings GetSelviRioSettingsFromItem(Item item)
        {
            if (!item.Properties.ContainsKey(SelviRioServersSettingsKey))
            {
                Logger.Log("SelviRio settings key was not found on the item.");
                return null;
            }

            item.Properties.TryGetValue(SelviRioServersSettingsKey, out string serialized);
            if (string.IsNullOrEmpty(serialized))
            {
                Logger.Log("SelviRio settings were not found on the item.");
                return null;
            }

            var settings = SelviRioSettings.Deserialize(serialized);
            if (settings == null)
            {
                Logger.Log("SelviRio settings were not serialized from the item.");
                return null;
            }

            settings.ItemName = item.Name;
            return settings;
        }

        /// <summary>
        /// Returns an empty list when the backup file is missing or cannot be read, so callers
        /// always get a list. Because saving leaves out AeroUsername and AeroPassword, loaded
        /// settings get no values for them from the file.
        /// </summary>
        private List<SelviRioSettings> LoadSettingsFromLocal()
        {
            List<SelviRioSettings> items = new List<SelviRioSettings>();
            Logger.Log($"Loading SelviRio settings from the local backup {SelviRioConfigurationBackupFilePath}.");
            try
            {
                if (!File.Exists(SelviRioConfigurationBackupFilePath))
                {
                    Logger.Log($"File {SelviRioConfigurationBackupFilePath} was not found.");
                    return items;
                }

                XmlSerializer xmlSer = new XmlSerializer(typeof(List<SelviRioSettings>));
                using (StreamReader sr = new StreamReader(SelviRioConfigurationBackupFilePath))
                {
                    items = (List<SelviRioSettings>)xmlSer.Deserialize(sr);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error while loading SelviRio settings from the local backup {SelviRioConfigurationBackupFilePath}.");
                Logger.Log(ex);
            }

            return items;
        }

        /// <summary>
        /// Writes the settings as XML through overrides that skip AeroUsername and AeroPassword. It
        /// creates the folder first. Failures are logged and not thrown, so GetAllSelviRioSettings
        /// still returns what it read from the server.
        /// </summary>
        private void SaveSelviRioSettingsToLocal(List<SelviRioSettings> allSettings)
        {
            try
            {
                // Ensure the directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(SelviRioConfigurationBackupFilePath));

                // Create an XmlAttributeOverrides object to override the default serialization of the credential properties
                XmlAttributeOverrides xmlAttrOverrides = new XmlAttributeOverrides();

                // Ignore AeroUsername property
                XmlAttributes attrsUsername = new XmlAttributes
                {
                    XmlIgnore = true
                };

                attrsUsername.XmlElements.Add(new XmlElementAttribute("AeroUsername"));

                // Overrides are keyed by type and member name, so these strings must match the
                // property names exactly.
                xmlAttrOverrides.Add(typeof(SelviRioSettings), "AeroUsername", attrsUsername);

                // Ignore AeroPassword property
                XmlAttributes attrsPassword = new XmlAttributes();

                attrsPassword.XmlIgnore = true;

                attrsPassword.XmlElements.Add(new XmlElementAttribute("AeroPassword"));

                xmlAttrOverrides.Add(typeof(SelviRioSettings), "AeroPassword", attrsPassword);

                // Serialize to an XML document with the overrridden settings
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<SelviRioSettings>), xmlAttrOverrides);

                // Opening by path creates the file or truncates an existing one, so each save
                // replaces the previous backup.
                using (StreamWriter sw = new StreamWriter(SelviRioConfigurationBackupFilePath))
                {
                    xmlSerializer.Serialize(sw, allSettings);
                    Logger.Log($"Saved SelviRio settings as backup to {SelviRioConfigurationBackupFilePath}.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error while saving SelviRio settings as backup to {SelviRioConfigurationBackupFilePath}.");
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// Reads the queue size and retention options from the server configuration; for example,
        /// inner texts "500" and "60" give (500, 60). A missing node yields a null value, which
        /// Convert.ToInt32 turns into 0. Non-numeric text throws a FormatException up to the
        /// caller.
        /// </summary>
        private (int queueSize, int queueRetentionInMinutes) GetIntegrationServiceSettings()
        {
            XmlNode queueSizeNode = Configuration.Instance.GetOptionsConfiguration(SelviRioQueueSizePropertyID, false);
            XmlNode queueRetentionNode = Configuration.Instance.GetOptionsConfiguration(SelviRioQueueRetentionPropertyID, false);

            var queueSetting = GetInnerText(queueSizeNode);
            var retentionSetting = GetInnerText(queueRetentionNode);

            var queueSize = Convert.ToInt32(queueSetting.Value);
            var queueRetentionInMinutes = Convert.ToInt32(retentionSetting.Value);

            return (queueSize, queueRetentionInMinutes);
        }

        /// <summary>
        /// Returns the node's name and inner text, or a default pair with null key and value when
        /// the node is null.
        /// </summary>
        private KeyValuePair<string, string> GetInnerText(XmlNode xmlNode)
        {
            if (xmlNode != null)
            {
                return new KeyValuePair<string, string>(xmlNode.Name, xmlNode.InnerText);
            }
            return new KeyValuePair<string, string>();
        }
        /// <summary>
        /// Undoes StartCalbeviaCommunications: unregisters every stored filter, detaches the
        /// connection handler and stops messaging for the master site.
        /// </summary>
        private void StopCalbeviaCommunications()
        {
            // Nothing was started when the service never logged in.
            if (messageCommunication == null)
                return;
            messageRegistrationObjects.ForEach(obj => messageCommunication.UnRegisterCommunicationFilter(obj));
            messageCommunication.ConnectionStateChangedEvent -= MessageCommunication_ConnectionStateChangedEvent;
            MessageCommunicationManager.Stop(EnvironmentManager.Instance.MasterSite.ServerId);
        }

        /// <summary>
        /// The order matters. Clearing isRunning first lets both loops wind down. Stopping
        /// messaging next keeps new configuration and test messages from reaching processors that
        /// are being stopped. The processors then stop before the wait for the loops. Any exception
        /// is logged and not rethrown.
        /// </summary>
        public void Stop()
        {
            try
            {
                isRunning = false;
                Logger.Log("Stopping the Main Background Service...");
                StopCalbeviaCommunications();
                EventProcessorManager.Instance.StopEventProcessors();
                // Waits for the login and status loops, which can take up to a second to notice the flag.
                Task.WaitAll(loginToCalbeviaTask, sendServiceIntegrationInfoTask);
                Logger.Log("Main Background Service stopped!");
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }
    }
}
