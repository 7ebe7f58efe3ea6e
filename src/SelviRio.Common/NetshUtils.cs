/*
 * Runs `netsh http` commands that reserve URLs and bind certificates in HTTP.sys. Every public
 * method builds a netsh command line and passes it to Netsh, which starts the process without a
 * window, waits for it, and returns a nonzero exit code as IsFail with the combined output as
 * Message. DeleteAllMatchingURLACL reads the reservation list in one run and then deletes each
 * match in its own run.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace SelviRio.Common
{
    /// <summary>
    /// URL reservations and SSL bindings of HTTP.sys, made with `netsh http`. Each call runs netsh
    /// and takes its exit code and output as the result.
    /// </summary>
    public static class NetshUtils
    {
        public class Result
        {
            public bool IsFail { get; set; }
            public string Message { get; set; }
        }

        public static Result DeleteURLACL(string url)
        {
            return Netsh($"http delete urlacl url={url}");
        }

        public static Result RegisterURLACL(string url, string user)
        {
            return Netsh($"http add urlacl url={url} user=\"{user}\"");
        }

        /// <summary>
        /// Deletes every reservation whose URL contains the given part, for example "+:8080/api/".
        /// </summary>
        public static void DeleteAllMatchingURLACL(string part)
        {
            var reservations = Netsh("http show urlacl").Message.Split('\n')
                .Where(line => line.Trim().StartsWith("Reserved URL"))
                .Select(line => line.Substring(line.IndexOf(':') + 1).Trim());
            foreach (var url in reservations.Where(url => url.Contains(part)).ToList())
            {
                var result = DeleteURLACL(url);
                Logger.Log($"{result.Message} {url}");
            }
        }

        public static Result DeleteSSLCertificate(int port)
        {
            return Netsh($"http delete sslcert ipport=0.0.0.0:{port}");
        }

        public static Result RegisterSSLCertificate(int port, string thumbprint, Guid appId)
        {
            // The tripled braces print the GUID inside braces, as in appid={...}.
            return Netsh($"http add sslcert ipport=0.0.0.0:{port} certhash={thumbprint} appid={{{appId}}}");
        }

        private static Result Netsh(string arguments)
        {
            try
            {
                using (var process = new Process { StartInfo = new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } })
                {
                    process.Start();
                    // Standard output and standard error are joined, so Message holds whichever
                    // one netsh wrote.
                    var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    return new Result { IsFail = process.ExitCode != 0, Message = output.Trim() };
                }
            }
            catch (Exception ex)
            {
                // A process that cannot start, such as when netsh is not found, still gives a
                // failed Result instead of throwing.
                return new Result { IsFail = true, Message = $"netsh {arguments} could not run: {ex.Message}" };
            }
        }
    }
}
