using System.ServiceProcess;

namespace ServiceController
{
    /// <summary>
    /// Runs the controller as a Windows service; it is not meant to be started as a console
    /// program.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Main entry point for the Windows Service
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[]
			{
				new MFServiceController()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
