/*
 * Runs the helper executables and utility classes used outside the service. The port and
 * certificate helpers are started through TestHost.RunHelper with a temporary state file holding
 * URL reservations and SSL bindings as tab-separated lines, and the tests read that file back to
 * see what changed. Certificate tests add a certificate to the local machine's personal store,
 * query CertificateUtils, and remove it again in finally blocks, so each run starts from the same
 * store. Further tests cover the cached no-authentication HTTP client and LogWatcher, which must
 * report only text appended after it starts watching.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using SelviRio.Common;
using SelviRio.Common.Comms;
using SelviRio.ServiceTray;
using Xunit;

namespace SelviRio.Tests
{
    public class HelperTests
    {
        // Self-signed test certificates: CN=SelviRioCertTest valid 2026-2126, CN=SelviRioCertExpired valid 2020-2021.
        private static readonly X509Certificate2 ValidCertificate = new X509Certificate2(Convert.FromBase64String("MIIBvzCCASigAwIBAgIUdnwyxPvC7ykfJT+fTUNw3PlA9uIwDQYJKoZIhvcNAQELBQAwGzEZMBcGA1UEAwwQU2VsdmlSaW9DZXJ0VGVzdDAgFw0yNjAxMDEwMDAwMDBaGA8yMTI2MDEwMTAwMDAwMFowGzEZMBcGA1UEAwwQU2VsdmlSaW9DZXJ0VGVzdDCBnzANBgkqhkiG9w0BAQEFAAOBjQAwgYkCgYEAw5BDmRXynjT982CW5v6DfPnqH1L/T97OO6PgiIKXQZwe7ejiDZmr4DIoLS5da/7BBLOig2YaA8bi7/auHT6infMst4gf+pAe1D9iKwBY1j4fkHwIHfMtHeEcIs3k376NO2P/JIePnNujENMiNlQOsd8oe1fe1j/Mi8gXzqaylUsCAwEAATANBgkqhkiG9w0BAQsFAAOBgQC6dG9dsg3WYmVDRPvSbfYtCJEmb0CgA9L/KkElyBK2+06g/hdc8s71rKjKGVW8j/Q965dPl+VC1DLtco48acYwMhaLtcK3g6dWL7Hf7ND0c3H+BZYkvZGd4TWctLO2ZDi6pid0lg/STGStcBUxDe5HU8ruGFjxe6bPTaUZpPiTtg=="));
        private static readonly X509Certificate2 ExpiredCertificate = new X509Certificate2(Convert.FromBase64String("MIIBwzCCASygAwIBAgIUD/fUmN8k4RNgiRvVnaR50Q4yaLcwDQYJKoZIhvcNAQELBQAwHjEcMBoGA1UEAwwTU2VsdmlSaW9DZXJ0RXhwaXJlZDAeFw0yMDAxMDEwMDAwMDBaFw0yMTAxMDEwMDAwMDBaMB4xHDAaBgNVBAMME1NlbHZpUmlvQ2VydEV4cGlyZWQwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBALQArePD4lUSV7cZNadOjkxOhdS2B3BXkpECTSVOGFAaFfEiCUh8ipYTTnMVl7/3AYEEbU3FlfgMIlGWcq10S5IbjVte3RBTd+hLfJy6sYsdnWm3+OG5JVwPaXa+aFc9HghOa6AixUqb3w04jNuQrNeGsmuA8R2ppmB8D8BgPrC1AgMBAAEwDQYJKoZIhvcNAQELBQADgYEAfRdwhpygbcTj3OB5NazM4Ys/ASe2o0ouLfpt5hAsiJtTLyd0vsM1yFKYQOaJOrRitPgZXlnAAOpHxIpfjw7Kwo/H5Ie0Mjz/jFoIyLfmsEkGCATsRadHwvRNg/hWxw4Rew0vSob+ow0o/jZbBwxCmWKOEvwD9EpWsQtQ5KRE2FQ="));

        /// <summary>
        /// Writes the given lines to a new temporary file and returns its path, which the helpers
        /// receive as their state file.
        /// </summary>
        private static string NetshState(string contents)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, contents);
            return path;
        }

        /// <summary>
        /// Opens the LocalMachine personal store for writing around one add or remove, which needs
        /// rights to change the machine store.
        /// </summary>
        private static void InMachineStore(Action<X509Store, X509Certificate2> change, X509Certificate2 certificate)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            change(store, certificate);
            store.Close();
        }

        [Fact]
        public void PortsMovesTheReservationOnlyWhenTheOldOneIsDeleted()
        {
            // One reservation on port 8080 with path api, granted to Everyone.
            var state = NetshState("urlacl\thttp://+:8080/api/\tEveryone\n");
            // Arguments are old port, new port, host and path; the helper deletes the old
            // reservation and then adds the new one, leaving only the 9090 entry in the state
            // file.
            var moved = TestHost.RunHelper("Tray/Ports/SelviRio.Service.Ports.exe", "8080 9090 + api", state);
            Assert.Contains("URL reservation successfully deleted http://+:8080/api/", moved.Out);
            Assert.Contains("URL reservation successfully added http://+:9090/api/", moved.Out);
            Assert.Equal("urlacl\thttp://+:9090/api/\tEveryone", File.ReadAllText(state).Trim());

            // The 8080 reservation is already gone, so the delete fails and nothing for 9091 may
            // be added.
            var notReserved = TestHost.RunHelper("Tray/Ports/SelviRio.Service.Ports.exe", "8080 9091 + api", state);
            Assert.Contains("delete failed", notReserved.Error);
            Assert.DoesNotContain("9091", File.ReadAllText(state));
            // Three arguments are reported as missing, and a non-numeric port as invalid.
            Assert.Equal("Missing arguments.", TestHost.RunHelper("Tray/Ports/SelviRio.Service.Ports.exe", "8080 9090 +", state).Error.Trim());
            Assert.Equal("Invalid arguments.", TestHost.RunHelper("Tray/Ports/SelviRio.Service.Ports.exe", "80x 9090 + api", state).Error.Trim());
        }

        [Fact]
        public void InstallerCleanUpDeletesEveryMatchingReservation()
        {
            // Three reservations, two of them for +:8080/api/ over http and https.
            Environment.SetEnvironmentVariable("NETSH_STATE", NetshState("urlacl\thttp://+:8080/api/\tEveryone\nurlacl\thttps://+:8080/api/\tEveryone\nurlacl\thttp://+:9090/api/\tEveryone\n"));
            // Puts TestHost.NetshFolder first on PATH, using ':' as separator, so a netsh command
            // run by NetshUtils resolves there before anywhere else.
            Environment.SetEnvironmentVariable("PATH", TestHost.NetshFolder + ":" + Environment.GetEnvironmentVariable("PATH"));

            // Matching is on the host, port and path part, so both schemes on 8080 are deleted and
            // the 9090 entry stays.
            NetshUtils.DeleteAllMatchingURLACL("+:8080/api/");

            Assert.Equal("urlacl\thttp://+:9090/api/\tEveryone", File.ReadAllText(Environment.GetEnvironmentVariable("NETSH_STATE")).Trim());
            // Deleting a reservation that no longer exists gives a failed result.
            Assert.True(NetshUtils.DeleteURLACL("http://+:8080/api/").IsFail);
        }

        [Fact]
        public void CertificatesBindsTheStoredCertificateThatTheServiceThenFindsValid()
        {
            var state = NetshState("");
            // The certificate is placed in the machine store first so the helper finds and binds
            // that one.
            InMachineStore((store, certificate) => store.Add(certificate), ValidCertificate);
            try
            {
                var bound = TestHost.RunHelper("Tray/Certificates/SelviRio.Service.Certificates.exe", "SelviRioCertTest 18443 + api", state);
                Assert.Contains($"SSL Certificate successfully added 0.0.0.0:18443 CN=SelviRioCertTest {ValidCertificate.Thumbprint}", bound.Out);
                Assert.Contains("URL reservation successfully added https://+:18443/api/", bound.Out);
                Assert.Contains($"sslcert\t0.0.0.0:18443\t{ValidCertificate.Thumbprint}", File.ReadAllText(state));
                Assert.Equal(CertificateStatus.Valid, CertificateUtils.GetCertificateStatusByAppName("SelviRioCertTest"));
                // Port 0 is rejected as invalid arguments.
                Assert.Equal("Invalid arguments.", TestHost.RunHelper("Tray/Certificates/SelviRio.Service.Certificates.exe", "SelviRioCertTest 0 + api", state).Error.Trim());

                // No certificate with this name is in the store; the expected output and Valid
                // status show that the helper creates and stores one.
                var created = TestHost.RunHelper("Tray/Certificates/SelviRio.Service.Certificates.exe", "SelviRioCertCreated 18444 + api", state);
                Assert.Contains("SSL Certificate successfully added 0.0.0.0:18444 CN=SelviRioCertCreated", created.Out);
                Assert.Equal(CertificateStatus.Valid, CertificateUtils.GetCertificateStatusByAppName("SelviRioCertCreated"));
            }
            finally
            {
                InMachineStore((store, certificate) => store.Remove(certificate), ValidCertificate);
                // Removes each certificate the helper created under that name so later runs again
                // find none.
                CertificateUtils.FindCertificates("SelviRioCertCreated").ForEach(created => InMachineStore((store, certificate) => store.Remove(certificate), created));
            }
        }

        [Fact]
        public void CertificateStatusIsMissingOrInvalidOutsideTheValidityPeriod()
        {
            // Before the expired certificate is stored, no certificate with that name exists, so
            // the status is Missing.
            Assert.Equal(CertificateStatus.Missing, CertificateUtils.GetCertificateStatusByAppName("SelviRioCertExpired"));
            InMachineStore((store, certificate) => store.Add(certificate), ExpiredCertificate);
            try
            {
                // Found but outside its validity period, the certificate is Invalid rather than
                // Missing.
                Assert.Equal(CertificateStatus.Invalid, CertificateUtils.GetCertificateStatusByAppName("SelviRioCertExpired"));
            }
            finally
            {
                InMachineStore((store, certificate) => store.Remove(certificate), ExpiredCertificate);
            }
        }

        [Fact]
        public void HealthClientIsKeptPerSettingsAndFailsQuietly()
        {
            // A fresh item id and a free local port, so nothing answers at this address.
            var settings = new SelviRioSettings { ItemId = Guid.NewGuid(), AeroIP = $"127.0.0.1:{TestHost.FreePort()}" };
            var client = SelviRioHttpClientProvider.Instance.GetSelviRioHttpClientWithNoAuthenticationFor(settings);

            // The same settings object yields the same cached client.
            Assert.Same(client, SelviRioHttpClientProvider.Instance.GetSelviRioHttpClientWithNoAuthenticationFor(settings));
            // Default settings yield null rather than a client.
            Assert.Null(SelviRioHttpClientProvider.Instance.GetSelviRioHttpClientWithNoAuthenticationFor(new SelviRioSettings()));
            // With nothing listening, the health check gives false and the certificate status
            // Missing instead of throwing.
            Assert.False(client.GetSimpleHealthStatus().Result);
            Assert.Equal(CertificateStatus.Missing, client.GetCertificateStatus().Result);
        }

        [Fact]
        public void LogWatcherRaisesOnlyTheAppendedText()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "old line\n");
            string appended = null;
            // The file is given both to the constructor and through Path and Filter; the line
            // written before watching starts must not be reported.
            using (var watcher = new LogWatcher(path) { Path = Path.GetDirectoryName(path), Filter = Path.GetFileName(path) })
            {
                // Contents are concatenated because the append may arrive in more than one event;
                // the wait passes only when the total is exactly the appended line.
                watcher.TextChanged += (sender, e) => appended = (appended ?? "") + e.Contents;
                watcher.EnableRaisingEvents = true;
                File.AppendAllText(path, "new line\n");
                // The text received so far is the failure message, so a failed wait shows what was
                // reported.
                Assert.True(TestHost.WaitUntil(() => appended == "new line\n", 10), appended);
                watcher.Release();
            }
        }
    }
}
