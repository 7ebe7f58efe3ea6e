// Stand-in for the Windows Service Control Manager, for the tray where the OS isn't Windows: the
// service is the executable named by SELVIRIO_SERVICE_EXE, run under mono-service with the lock
// file <temp>/<ServiceName>.lock. It is Running while that file names a live process.
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private bool stopRequested;

        public string ServiceName { get; set; }

        private string LockFile => Path.Combine(Path.GetTempPath(), ServiceName + ".lock");

        /// <summary>Read live; as on Windows, a service that isn't installed throws InvalidOperationException.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SELVIRIO_SERVICE_EXE")))
                    throw new InvalidOperationException($"Service {ServiceName} was not found: SELVIRIO_SERVICE_EXE is not set.");
                if (RunningProcessId() == null)
                    return ServiceControllerStatus.Stopped;
                return stopRequested ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Running;
            }
        }

        public void Refresh()
        {
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException($"Service {ServiceName} is already running.");
            stopRequested = false;
            var executable = Path.GetFullPath(Environment.GetEnvironmentVariable("SELVIRIO_SERVICE_EXE"));
            Process.Start(new ProcessStartInfo("mono-service", $"-l:\"{LockFile}\" \"{executable}\"") { UseShellExecute = false }).WaitForExit();
        }

        /// <summary>Sends SIGTERM, on which mono-service runs the service's OnStop.</summary>
        public void Stop()
        {
            var processId = RunningProcessId() ?? throw new InvalidOperationException($"Service {ServiceName} is not running.");
            stopRequested = true;
            Process.Start(new ProcessStartInfo("kill", $"-TERM {processId}") { UseShellExecute = false }).WaitForExit();
        }

        public void Dispose()
        {
        }

        private int? RunningProcessId()
        {
            try
            {
                var processId = int.Parse(File.ReadAllText(LockFile).Trim());
                return Process.GetProcessById(processId).HasExited ? (int?)null : processId;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
