using System.ServiceProcess;

namespace ZalveRix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ZalveRix()
            };
            // Blocks until the service stops. It only works when started by the service control
            // manager, not from a console.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
