/*
 * Stand-in for the Windows service host (System.ServiceProcess.ServiceBase), whose constructor
 * throws on Linux. Run starts the services and stops them when the process is told to end
 * (SIGTERM or Ctrl+C).
 */
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        public static void Run(ServiceBase[] services)
        {
            using var ended = new ManualResetEventSlim();
            using var signal = System.Runtime.InteropServices.PosixSignalRegistration.Create(
                System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; ended.Set(); });
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; ended.Set(); };

            foreach (var service in services)
            {
                service.OnStart(new string[0]);
            }

            ended.Wait();

            foreach (var service in services)
            {
                service.OnStop();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
