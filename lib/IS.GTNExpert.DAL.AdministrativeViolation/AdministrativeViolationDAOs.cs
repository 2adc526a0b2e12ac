/*
 * Data access for fines and persons over a UnitOfWork supplied by the caller. The view DAO runs
 * SQL to get unpaid fines of one inspectorate by due date. It also returns unpaid or paid fines of
 * known persons that have no GEPS message of the matching type yet. The other DAOs load a person's
 * violations with their decisions attached and look up a person by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.DAL.AdministrativeViolation
{
    public class AdministrativeViolationViewDAO
    {
        /// <summary>
        /// The unit of work is passed in and never disposed here, so its lifetime belongs to the
        /// caller.
        /// </summary>
        private readonly UnitOfWork _unitOfWork;

        public AdministrativeViolationViewDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public List<AdministrativeViolationView> GetNotPaidAdmViolation(long inspectorateId, DateTime from, DateTime to)
        {
            // Both bounds are inclusive, and rows come with the earliest MaxPerfomanceDate first.
            return _unitOfWork.ExecuteQuery<AdministrativeViolationView>(
                "SELECT * FROM [dbo].[AdministrativeViolationViewSet] WHERE [Inspectorate_Id] = {0} AND [IsPaid] = 0 " +
                "AND [MaxPerfomanceDate] >= {1} AND [MaxPerfomanceDate] <= {2} ORDER BY [MaxPerfomanceDate]",
                inspectorateId, from, to).ToList();
        }

        /// <summary>
        /// Fines not paid whose term has not passed, each until its GEPS notice went.
        /// </summary>
        public List<AdministrativeViolationView> GetNotPaidAdmViolationForGEPS()
        {
            return GetForGEPS(GEPSMessageTypeConsts.PenaltyNotPaid, "[IsPaid] = 0 AND [MaxPerfomanceDate] >= {1}");
        }

        /// <summary>
        /// Paid fines, each until its GEPS notice went.
        /// </summary>
        public List<AdministrativeViolationView> GetPaidAdmViolationForGEPS()
        {
            return GetForGEPS(GEPSMessageTypeConsts.PenaltyPaid, "[IsPaid] = 1");
        }

        private List<AdministrativeViolationView> GetForGEPS(string messageType, string condition)
        {
            // The condition text is pasted into the SQL, while {0} and {1} are filled from
            // messageType and DateTime.Today. A condition may use {1} or ignore it, as the paid
            // query does. NOT EXISTS drops any violation that already has a stored message of this
            // type, so a fine keeps being returned only until that message exists. Rows without a
            // Person_Id are never returned.
            return _unitOfWork.ExecuteQuery<AdministrativeViolationView>(
                "SELECT v.* FROM [dbo].[AdministrativeViolationViewSet] v WHERE v.[Person_Id] IS NOT NULL AND " + condition +
                " AND NOT EXISTS (SELECT 1 FROM [dbo].[GEPSMessageSet] m WHERE m.[Type] = {0} AND m.[Object_Id] = v.[Id]) ORDER BY v.[Id]",
                messageType, DateTime.Today).ToList();
        }
    }

    public class AdministrativeViolationDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public AdministrativeViolationDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public IEnumerable<AdministrationViolation> AdministrativeViolationViolationByPersonId(long personId)
        {
            var violations = _unitOfWork.DbSet<AdministrationViolation>().Where(x => x.Person_Id == personId).ToList();
            // Decisions are loaded in one query for all distinct ids. With no ids that query is
            // skipped and an empty dictionary is used.
            var decisionIds = violations.Where(x => x.AdministrationViolationDecision_Id.HasValue)
                .Select(x => x.AdministrationViolationDecision_Id.Value).Distinct().ToList();
            var decisions = decisionIds.Count == 0
                ? new Dictionary<long, AdministrationViolationDecision>()
                : _unitOfWork.DbSet<AdministrationViolationDecision>().Where(x => decisionIds.Contains(x.Id)).ToDictionary(x => x.Id);
            foreach (var violation in violations)
            {
                AdministrationViolationDecision decision = null;
                if (violation.AdministrationViolationDecision_Id.HasValue)
                    decisions.TryGetValue(violation.AdministrationViolationDecision_Id.Value, out decision);
                // A violation whose decision id is null or not found gets an empty decision object
                // rather than null. Callers can then read its fields without a null check.
                violation.AdministrationViolationDecision = decision ?? new AdministrationViolationDecision();
            }
            return violations;
        }
    }

    public class PersonViewDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public PersonViewDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public PersonView GetById(long id)
        {
            return _unitOfWork.DbSet<PersonView>().FirstOrDefault(x => x.Id == id);
        }
    }
}
