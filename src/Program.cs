/*
 * Hosts the program as a Windows service: Main builds an array holding one Service1 and hands it
 * to ServiceBase.Run.
 */
using System.ServiceProcess;

namespace GTNExpertService
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
