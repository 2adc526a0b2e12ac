using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.Platform.DAL.Common;

namespace IS.GTNExpert.DAL.SMEV
{
    public class SMEVQuestionDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public SMEVQuestionDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public SMEVQuestion GetById(long id)
        {
            return _unitOfWork.DbSet<SMEVQuestion>().FirstOrDefault(x => x.Id == id);
        }

        public List<SMEVQuestion> GetListIsNotGotResult()
        {
            return _unitOfWork.DbSet<SMEVQuestion>().Where(x => !x.IsGotResult).ToList();
        }

        public void DeleteAutoGisGmpRequest(string type, bool isGotResult = false)
        {
            throw new NotImplementedException();
        }

        public static bool RefreshResult(long inspectorId, ref List<string> answers, int hours, bool isAdmViolation,
            ref int questionsCounter)
        {
            throw new NotImplementedException();
        }
    }

    public class SMEVLogDAO : ICleanableDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public SMEVLogDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public long GetCount()
        {
            throw new NotImplementedException();
        }

        public long DeleteOutdatedEntities(long age)
        {
            throw new NotImplementedException();
        }
    }
}
