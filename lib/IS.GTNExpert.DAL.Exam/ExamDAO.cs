using System;
using System.Collections.Generic;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.DAL.Exam
{
    public class ExamDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public ExamDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public List<ExamMailView> GetListExamMail()
        {
            throw new NotImplementedException();
        }
    }
}
