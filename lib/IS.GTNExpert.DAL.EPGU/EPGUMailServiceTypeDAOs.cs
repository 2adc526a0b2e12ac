using System;
using System.Collections.Generic;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.DAL.EPGU
{
    public class EPGUMailDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public EPGUMailDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public List<string> GetPguIdMailMfc()
        {
            throw new NotImplementedException();
        }

        public List<string> GetPguIdMailCheckup()
        {
            throw new NotImplementedException();
        }

        public List<string> GetPguIdMailExam(long examId, long? institutionId, Guid? institutionGuid)
        {
            throw new NotImplementedException();
        }
    }

    public class EPGUServiceTypeDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public EPGUServiceTypeDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public List<int> GetByServiceGroup(int serviceGroup)
        {
            throw new NotImplementedException();
        }
    }
}
