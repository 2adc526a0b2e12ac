using System;
using System.ServiceProcess;
using IS.GTNExpert.DAL.Common;

namespace GTNExpertService
{
    public partial class Service1 : ServiceBase
    {
        private partial class Logger
        {
            private void QueryPaymentByCharges(UnitOfWork unitOfWork, out string result)
            {
                throw new NotImplementedException();
            }

            private void SendFns()
            {
                throw new NotImplementedException();
            }
        }
    }
}
