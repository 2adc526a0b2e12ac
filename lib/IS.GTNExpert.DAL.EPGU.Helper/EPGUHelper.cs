using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Platform.Core.Data;

namespace IS.GTNExpert.DAL.EPGU.Helper
{
    public static class EPGUHelper
    {
        /// <summary>
        /// Puts USMT's answer into the USMT result of the statement with the message's PguId:
        /// code 3 when USMT found records, 2 when it found none. Without a unit of work it uses its own.
        /// </summary>
        public static void SetUSMTEPGUStatement(UnitOfWork unitOfWork, USMTInformationMessage message)
        {
            var uow = unitOfWork ?? new UnitOfWork(false);
            try
            {
                var result = message.Answer + "#" + message.Id;
                var code = message.IsFound == true ? 3 : 2;
                var carStatement = new EPGUCarRegistrationStatementDAO(uow).GetByPguId(message.PguId);
                if (carStatement != null)
                {
                    carStatement.RequestResultUSMT = result;
                    carStatement.RequestStatusCodeUSMT = code;
                }
                var certificateStatement = new EPGUCertificateIssueStatementDAO(uow).GetByPguId(message.PguId);
                if (certificateStatement != null)
                {
                    certificateStatement.RequestResultUSMT = result;
                    certificateStatement.RequestStatusCodeUSMT = code;
                }
                uow.SaveChanges();
            }
            finally
            {
                if (unitOfWork == null)
                {
                    uow.Dispose();
                }
            }
        }
    }
}
