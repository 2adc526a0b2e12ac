// Stand-in for the SMEV service: hosts ISMEVService (BasicHttpBinding) on 127.0.0.1 over the GTNExpert database.
using System;
using System.ServiceModel;
using System.Threading;
using IS.GTNExpert.DAL.Common.SMEVServiceReference;

namespace SmevServiceStandIn
{
    public static class Program
    {
        /// <summary>
        /// SmevService.exe [address] [connection string of the GTNExpert database]
        /// </summary>
        public static void Main(string[] args)
        {
            var address = args.Length > 0 ? args[0] : "http://127.0.0.1:8731/SMEVService";
            var connectionString = args.Length > 1 ? args[1] : "Data Source=(local);Initial Catalog=GTNExpert;User Id=sa;Password=111";

            var host = new ServiceHost(new SmevService(connectionString), new Uri(address));
            host.AddServiceEndpoint(typeof(ISMEVService), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, "");
            host.Open();
            Console.WriteLine("SMEV service stand-in on " + address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
