using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.DAL.Certificate
{
    public class CertificateIssueOperationDAO
    {
        /// <summary>
        /// Days before and after the end of a certificate in which the GEPS notices go.
        /// </summary>
        public const int GEPSNotificationPeriod = 30;

        private readonly UnitOfWork _unitOfWork;

        public CertificateIssueOperationDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Certificates ending after daysFrom and no later than daysTo days from today, but for
        /// those given a notice by days while already in this window.
        /// </summary>
        public List<RegisterCertificateView> GetForGEPSCertificateNotificationByDays(int daysFrom, int daysTo)
        {
            DateTime from = DateTime.Today.AddDays(daysFrom + 1), to = DateTime.Today.AddDays(daysTo + 1);
            var sent = new GEPSMessageDAO(_unitOfWork).GetSentWithin(daysTo, from, to,
                GEPSMessageTypeConsts.CertificateNotification1, GEPSMessageTypeConsts.CertificateNotification2);
            return GetForGEPS(null, from, to)
                .Where(x => !sent.Any(m => m.Object_Id == x.Id && m.EventDate == x.EndDate)).ToList();
        }

        /// <summary>
        /// Certificates ending within GEPSNotificationPeriod days from today.
        /// </summary>
        public List<RegisterCertificateView> GetForGEPSCertificateBeforeExpire()
        {
            return GetForGEPS(GEPSMessageTypeConsts.CertificateBeforeExpire, DateTime.Today, DateTime.Today.AddDays(GEPSNotificationPeriod + 1));
        }

        /// <summary>
        /// Certificates that ended within the last GEPSNotificationPeriod days.
        /// </summary>
        public List<RegisterCertificateView> GetForGEPSCertificateExpired()
        {
            return GetForGEPS(GEPSMessageTypeConsts.CertificateExpired, DateTime.Today.AddDays(-GEPSNotificationPeriod), DateTime.Today);
        }

        private List<RegisterCertificateView> GetForGEPS(string messageType, DateTime from, DateTime to)
        {
            return _unitOfWork.ExecuteQuery<RegisterCertificateView>(
                "SELECT r.* FROM [dbo].[vwRegisterCertificate] r WHERE r.[Person_Id] IS NOT NULL AND r.[EndDate] >= {0} AND r.[EndDate] < {1} " +
                "AND NOT EXISTS (SELECT 1 FROM [dbo].[GEPSMessageSet] m WHERE m.[Type] = {2} AND m.[Object_Id] = r.[Id] " +
                "AND m.[EventDate] = r.[EndDate]) ORDER BY r.[EndDate]",
                from, to, messageType).ToList();
        }
    }
}
