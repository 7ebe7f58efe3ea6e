using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;

namespace SelviRio.Common.Comms
{
    /// <summary>
    /// Keeps one health client per SelviRio settings entry across the service's polls.
    /// </summary>
    public sealed class SelviRioHttpClientProvider
    {
        public static SelviRioHttpClientProvider Instance { get; } = new SelviRioHttpClientProvider();

        private readonly ConcurrentDictionary<string, IHttpClientNoAuthentication> clients = new ConcurrentDictionary<string, IHttpClientNoAuthentication>();

        private SelviRioHttpClientProvider()
        {
        }

        /// <summary>Null when the settings name no address.</summary>
        public IHttpClientNoAuthentication GetSelviRioHttpClientWithNoAuthenticationFor(SelviRioSettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings.AeroIP))
                return null;
            return clients.GetOrAdd($"{settings.ItemId}|{settings.AeroIP}|{settings.IgnoreCertificateValidation}", _ => new SelviRioHttpClientNoAuthentication(settings));
        }
    }

    /// <summary>
    /// Asks a SelviRio server's base address (https:// when the address has no scheme) whether
    /// it answers, and keeps what the validation of its certificate found.
    /// </summary>
    public class SelviRioHttpClientNoAuthentication : IHttpClientNoAuthentication
    {
        private readonly HttpClient client;
        private CertificateStatus certificateStatus = CertificateStatus.Missing;

        public SelviRioHttpClientNoAuthentication(SelviRioSettings settings)
        {
            var address = settings.AeroIP.Contains("://") ? settings.AeroIP : "https://" + settings.AeroIP;
            var ignoreCertificateValidation = settings.IgnoreCertificateValidation;
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                {
                    certificateStatus = certificate == null ? CertificateStatus.Missing : errors == SslPolicyErrors.None ? CertificateStatus.Valid : CertificateStatus.Invalid;
                    return ignoreCertificateValidation || errors == SslPolicyErrors.None;
                }
            };
            client = new HttpClient(handler) { BaseAddress = new Uri(address), Timeout = TimeSpan.FromSeconds(2) };
        }

        public async Task<bool> GetSimpleHealthStatus()
        {
            certificateStatus = CertificateStatus.Missing;
            try
            {
                using (var response = await client.GetAsync(string.Empty))
                    return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>What the last health request's certificate validation found.</summary>
        public Task<CertificateStatus> GetCertificateStatus()
        {
            return Task.FromResult(certificateStatus);
        }
    }
}
