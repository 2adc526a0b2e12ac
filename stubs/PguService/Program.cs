// Stand-in for the PGU service: hosts IPguSendService50 (BasicHttpBinding) on 127.0.0.1 over the GTNExpert database.
using System;
using System.ServiceModel;
using System.Threading;
using IS.GTNExpert.DAL.EPGU.PguServiceReference;

namespace PguServiceStandIn
{
    public static class Program
    {
        /// <summary>
        /// PguService.exe [address] [connection string of the GTNExpert database]
        /// </summary>
        public static void Main(string[] args)
        {
            var address = args.Length > 0 ? args[0] : "http://127.0.0.1:8732/PguSendService50";
            var connectionString = args.Length > 1 ? args[1] : "Data Source=(local);Initial Catalog=GTNExpert;User Id=sa;Password=111";

            var host = new ServiceHost(new PguService(connectionString), new Uri(address));
            host.AddServiceEndpoint(typeof(IPguSendService50), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, "");
            host.Open();
            Console.WriteLine("PGU service stand-in on " + address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
