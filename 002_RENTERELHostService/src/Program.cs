/*
 * Entry point that passes one RENTERELHostService instance to ServiceBase.Run, which hands control
 * to the service control manager.
 */
using System.ServiceProcess;

namespace RENTEREL.Host.Service
{

    internal static class Program
    {
        
        private static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new RENTERELHostService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
