using System;
using System.Collections.Generic;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.DAL.Certificate
{
    public class CertificateIssueOperationDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public CertificateIssueOperationDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public List<RegisterCertificateView> GetForGEPSCertificateNotificationByDays(int daysFrom, int daysTo)
        {
            throw new NotImplementedException();
        }

        public List<RegisterCertificateView> GetForGEPSCertificateBeforeExpire()
        {
            throw new NotImplementedException();
        }

        public List<RegisterCertificateView> GetForGEPSCertificateExpired()
        {
            throw new NotImplementedException();
        }
    }
}
