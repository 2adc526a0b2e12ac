/*
 * Reads and updates portal statements for vehicle registration and certificate issue through the
 * unit of work handed to each DAO's constructor. Lookups by PguId or Id return the first match or
 * null. The status queries turn a comma-separated code string into integers with StatusCodes.Parse
 * and keep rows whose status is set and in that list. The view DAO also selects recent statements,
 * writes a booked slot and lists an inspectorate's statements near their deadline.
 */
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

        /// <summary>
        /// Заявления, поданные за последние days дней.
        /// </summary>
        public IEnumerable<EPGUStatementView> GetForRequestSlots(int days)
        {
            // DateTime.Now keeps the time of day, so days = 2 reaches back exactly 48 hours from
            // now rather than to midnight; oldest statements come first.
            return _unitOfWork.ExecuteQuery<EPGUStatementView>(
                "SELECT * FROM [dbo].[EPGUStatementViewSet] WHERE [StatementDate] >= {0} ORDER BY [StatementDate]", DateTime.Now.AddDays(-days)).ToList();
        }

        /// <summary>
        /// Записывает в заявление начало слота (Unix-время в секундах, UTC) как местное время; true, если слот новый или другой.
        /// </summary>
        public bool SetSlotByPguId(string pguId, long unixStart)
        {
            // The offset from the epoch is UTC; LocalDateTime converts it to this machine's time
            // zone before it is stored.
            var slot = DateTimeOffset.FromUnixTimeSeconds(unixStart).LocalDateTime;
            // The extra condition skips rows that already hold this slot, so a repeated call with
            // the same start affects no rows and returns false; an unknown pguId also returns
            // false.
            return _unitOfWork.ExecuteCommand(
                "UPDATE [dbo].[EPGUCarRegistrationStatementSet] SET [SlotDatetime] = {1} WHERE [PguId] = {0} AND ([SlotDatetime] IS NULL OR [SlotDatetime] <> {1})",
                pguId, slot) > 0;
        }

        /// <summary>
        /// Заявления инспекции, до окончания срока оказания услуги по которым осталось не больше
        /// ExpiringPeriodDays дней.
        /// </summary>
        public List<EPGUStatementView> GetAllForInspectorate(Inspectorate inspectorate)
        {
            // Rows with a negative LeftImplementationPeriod are left out, so with
            // ExpiringPeriodDays 3 only the values 0, 1, 2 and 3 qualify, the most urgent first.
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

        /// <summary>
        /// The PGU ids of the region's registration statements in one of the statuses (comma-separated codes); the
        /// database holds one region's statements.
        /// </summary>
        public List<string> GetByStatus(string statuses, byte regionCode)
        {
            // Statements without a PguId are dropped after the rows are loaded.
            return GetEPGUCarRegistrationStatementByStatus(statuses).Where(x => x.PguId != null).Select(x => x.PguId).ToList();
        }

        public List<EPGUCarRegistrationStatementView> GetEPGUCarRegistrationStatementByStatus(string statuses)
        {
            var codes = StatusCodes.Parse(statuses);
            // Rows whose Status is null never match; when the string yields no codes the list is
            // empty and nothing matches.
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

        /// <summary>
        /// The PGU ids of the region's certificate statements in one of the statuses (comma-separated codes).
        /// </summary>
        public List<string> GetByStatus(string statuses, byte regionCode)
        {
            var codes = StatusCodes.Parse(statuses);
            // Filters out null PguIds and projects before ToList, whereas the registration DAO
            // loads whole rows and drops null PguIds afterwards.
            return _unitOfWork.DbSet<EPGUCertificateIssueStatementView>()
                .Where(x => x.Status.HasValue && codes.Contains(x.Status.Value) && x.PguId != null)
                .Select(x => x.PguId).ToList();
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
        /// <summary>
        /// Splits on commas and trims each part; parts that are not integers are skipped, so " 8,
        /// 43,x" gives 8 and 43, and null or an empty string gives an empty list.
        /// </summary>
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
