/*
 * Windows service that, on start, loads the settings with the password decrypted, starts a Nancy
 * self-host for the web API and then the background service, and stops both on stop.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Nancy.Hosting.Self;
using SelviRio.Common;

namespace SelviRio.Service
{
    /// <summary>
    /// The Windows service: serves the web API and runs the background service.
    /// </summary>
    public class SelviRioService : ServiceBase
    {
        /// <summary>
        /// The same GUID as the certificate tool's AppId.
        /// </summary>
        public static readonly Guid IntegrationId = new Guid("4f0c3a8e-6b1d-4a52-9d7e-2c5b8f1e7a90");
        public const string IntegrationName = "SelviRio Integration Service";
        public const string ManufacturerName = "Calbevia";
        public const string CompanyName = "Calbevia";
        public const string ServiceFriendlyName = "SelviRio Service";

        private NancyHost host;

        public SelviRioService()
        {
            // The service control manager finds the installed service by this name.
            ServiceName = "SelviRioService";
        }

        protected override void OnStart(string[] args)
        {
            Logger.StartLogger();
            var configurationManager = SelviRioMainBackgroundService.Instance.ConfigurationManager;
            configurationManager.LoadConfig(true);
            var config = configurationManager.Config;
            // localhost is served as +, the URL that the installer reserves.
            var baseUris = new List<Uri> { new Uri($"http://localhost:{config.APIPort}/api/") };
            if (config.UseAPISecure)
                baseUris.Add(new Uri($"https://localhost:{config.APIPortSecure}/api/"));
            host = new NancyHost(new Bootstrapper(), new HostConfiguration { RewriteLocalhost = true }, baseUris.ToArray());
            host.Start();
            Logger.Log($"Web API started on {string.Join(", ", baseUris)}.");
            // The background service starts only after the web API is listening.
            SelviRioMainBackgroundService.Instance.Start();
        }

        protected override void OnStop()
        {
            // host is still null if OnStart failed before creating it.
            host?.Stop();
            SelviRioMainBackgroundService.Instance.Stop();
        }
    }
}
