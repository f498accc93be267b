/*
 * Entry point that registers a single SMCSSCS instance and passes it to ServiceBase.Run to run as
 * a Windows service.
 */
using System.ServiceProcess;

namespace JalbeZa
{
    static class Program
    {
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new SMCSSCS()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
