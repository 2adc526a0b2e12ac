/*
 * WCF client for the portal send service; PguSendService50Client opens a channel from the named
 * endpoint configuration and remote address given to its constructor, and passes each call
 * straight to it.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace IS.GTNExpert.DAL.EPGU.PguServiceReference
{
    [ServiceContract(ConfigurationName = "PguServiceReference.IPguSendService50")]
    public interface IPguSendService50
    {
        /// <summary>
        /// countError, error and list are ref parameters, so the values the service sends back
        /// replace the caller's variables.
        /// </summary>
        [OperationContract]
        int FindClaim(ref int countError, ref string error, ref List<long> list, string type, bool isTest);

        [OperationContract]
        void GetStatus(List<string> claimIds);
    }

    public class PguSendService50Client : ClientBase<IPguSendService50>, IPguSendService50
    {
        public PguSendService50Client(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public int FindClaim(ref int countError, ref string error, ref List<long> list, string type, bool isTest)
        {
            return Channel.FindClaim(ref countError, ref error, ref list, type, isTest);
        }

        public void GetStatus(List<string> claimIds)
        {
            Channel.GetStatus(claimIds);
        }
    }
}
