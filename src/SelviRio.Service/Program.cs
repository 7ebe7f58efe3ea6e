/*
 * Runs the Windows service under the service control manager.
 */
using System.ServiceProcess;

namespace SelviRio.Service
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new SelviRioService());
        }
    }
}
