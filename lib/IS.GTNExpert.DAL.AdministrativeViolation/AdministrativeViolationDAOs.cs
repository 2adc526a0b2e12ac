using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.DAL.AdministrativeViolation
{
    public class AdministrativeViolationViewDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public AdministrativeViolationViewDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public List<AdministrativeViolationView> GetNotPaidAdmViolation(long inspectorateId, DateTime from, DateTime to)
        {
            throw new NotImplementedException();
        }

        public List<AdministrativeViolationView> GetNotPaidAdmViolationForGEPS()
        {
            throw new NotImplementedException();
        }

        public List<AdministrativeViolationView> GetPaidAdmViolationForGEPS()
        {
            throw new NotImplementedException();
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
