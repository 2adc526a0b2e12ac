using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Platform.Core.Data;
using IS.GTNExpert.Platform.DAL.Common;

namespace IS.GTNExpert.DAL.Common
{
    public class USMTInformationMessageDAO : PlatformUSMTInformationMessageDAO
    {
        public USMTInformationMessageDAO(UnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        public List<USMTInformationMessage> GetAllNotSent()
        {
            return _unitOfWork.DbSet<USMTInformationMessage>().Where(x => !x.IsSent).ToList();
        }

        public List<USMTInformationMessage> GetAllNotSent(long exceptEventTypeId)
        {
            return _unitOfWork.DbSet<USMTInformationMessage>()
                .Where(x => !x.IsSent && (x.EventType_Id == null || x.EventType_Id != exceptEventTypeId))
                .ToList();
        }

        public USMTInformationMessage CreateQueryPerson(List<string> fioDul, DateTime birthDate, DateTime? issueDate,
            bool withIssueDate, string pguId, long? inspectorId, long? personId, long? carId, string note)
        {
            throw new NotImplementedException();
        }
    }
}
