/*
 * Lists exams for mailing through the given unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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

        /// <summary>
        /// Экзамены с сегодняшнего дня.
        /// </summary>
        public List<ExamMailView> GetListExamMail()
        {
            // DateTime.Today is midnight, so exams held earlier today are still returned, in date
            // order.
            return _unitOfWork.ExecuteQuery<ExamMailView>("SELECT * FROM [dbo].[ExamSet] WHERE [ExamDate] >= {0} ORDER BY [ExamDate]", DateTime.Today).ToList();
        }
    }
}
