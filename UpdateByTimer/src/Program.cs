/*
 * Entry point that hands one UpdateByTimer service to the Windows service control manager, which
 * then calls its OnStart and OnStop.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace UpdateByTimer
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new UpdateByTimer() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
