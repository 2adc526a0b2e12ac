using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Platform.Core.Data;

namespace IS.GTNExpert.Platform.DAL.Common
{
    public class PlatformUSMTInformationMessageDAO
    {
        protected readonly UnitOfWork _unitOfWork;

        public PlatformUSMTInformationMessageDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public USMTInformationMessage CreateQueryPSM(List<string> docNumber, DateTime issueDate, long? inspectorId, string pguId)
        {
            throw new NotImplementedException();
        }
    }

    public class PlatformUSMTQueryInfo
    {
        public long GetUser(int inspectorateCode)
        {
            using (var unitOfWork = new UnitOfWork(false))
            {
                var inspectorate = new InspectorateDAO(unitOfWork).GetByCode(inspectorateCode);
                var inspector = inspectorate == null ? null : unitOfWork.DbSet<Inspector>().FirstOrDefault(x => x.Inspectorate_Id == inspectorate.Id);
                return inspector?.Id ?? 0;
            }
        }
    }
}
