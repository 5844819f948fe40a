/*
 * When run interactively the service runs in the console until a line is entered; otherwise
 * control passes to the Windows service host.
 */
using ConfigManager;
using SharedModels.Providers;
using System;
using System.ServiceProcess;

namespace LogService
{
    static class Program
    {

#pragma warning disable IDE0060 // Remove unused parameter
        static void Main()
        {
            var service = new LogService();

            if (Environment.UserInteractive)
            {
                service.RunAsConsole();
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] { new LogService() });
            }
#pragma warning restore IDE0060 // Remove unused parameter
        }
    }
}
