using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Platform.Core.Data;

namespace IS.GTNExpert.DAL.EPGU
{
    public class EPGUStatementViewDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public EPGUStatementViewDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public EPGUStatementView GetByPguId(string pguId)
        {
            return _unitOfWork.DbSet<EPGUStatementView>().FirstOrDefault(x => x.PguId == pguId);
        }

        public IEnumerable<EPGUStatementView> GetForRequestSlots(int days)
        {
            throw new NotImplementedException();
        }

        public bool SetSlotByPguId(string pguId, long unixStart)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Заявления инспекции, до окончания срока оказания услуги по которым осталось не больше
        /// ExpiringPeriodDays дней.
        /// </summary>
        public List<EPGUStatementView> GetAllForInspectorate(Inspectorate inspectorate)
        {
            return _unitOfWork.ExecuteQuery<EPGUStatementView>(
                "SELECT * FROM [dbo].[EPGUStatementViewSet] WHERE [Inspectorate] = {0} " +
                "AND [LeftImplementationPeriod] >= 0 AND [LeftImplementationPeriod] <= {1} ORDER BY [LeftImplementationPeriod]",
                inspectorate.Code, ExpiringPeriodDays).ToList();
        }

        public const int ExpiringPeriodDays = 3;
    }

    public class EPGUCarRegistrationStatementViewDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public EPGUCarRegistrationStatementViewDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public List<string> GetByStatus(string statuses, byte regionCode)
        {
            throw new NotImplementedException();
        }

        public List<EPGUCarRegistrationStatementView> GetEPGUCarRegistrationStatementByStatus(string statuses)
        {
            var codes = StatusCodes.Parse(statuses);
            return _unitOfWork.DbSet<EPGUCarRegistrationStatementView>()
                .Where(x => x.Status.HasValue && codes.Contains(x.Status.Value))
                .ToList();
        }
    }

    public class EPGUCertificateIssueStatementViewDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public EPGUCertificateIssueStatementViewDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public List<string> GetByStatus(string statuses, byte regionCode)
        {
            throw new NotImplementedException();
        }
    }

    public class EPGUCarRegistrationStatementDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public EPGUCarRegistrationStatementDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public EPGUCarRegistrationStatement GetById(long id)
        {
            return _unitOfWork.DbSet<EPGUCarRegistrationStatement>().FirstOrDefault(x => x.Id == id);
        }

        public EPGUCarRegistrationStatement GetByPguId(string pguId)
        {
            return _unitOfWork.DbSet<EPGUCarRegistrationStatement>().FirstOrDefault(x => x.PguId == pguId);
        }
    }

    public class EPGUCertificateIssueStatementDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public EPGUCertificateIssueStatementDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public EPGUCertificateIssueStatement GetById(long id)
        {
            return _unitOfWork.DbSet<EPGUCertificateIssueStatement>().FirstOrDefault(x => x.Id == id);
        }

        public EPGUCertificateIssueStatement GetByPguId(string pguId)
        {
            return _unitOfWork.DbSet<EPGUCertificateIssueStatement>().FirstOrDefault(x => x.PguId == pguId);
        }
    }

    internal static class StatusCodes
    {
        public static List<int> Parse(string statuses)
        {
            var codes = new List<int>();
            foreach (var part in (statuses ?? string.Empty).Split(','))
            {
                int code;
                if (int.TryParse(part.Trim(), out code))
                    codes.Add(code);
            }
            return codes;
        }
    }
}
