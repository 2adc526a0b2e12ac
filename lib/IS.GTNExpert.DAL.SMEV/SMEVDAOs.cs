using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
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

        /// <summary>
        /// The automatic GIS GMP requests (payments and quittances) whose results the service has not yet taken, answered or
        /// not.
        /// </summary>
        public List<SMEVQuestion> GetListIsNotGotResult()
        {
            return _unitOfWork.ExecuteQuery<SMEVQuestion>("SELECT * FROM [dbo].[SMEVQuestionSet] WHERE [Type] IN ({0}, {1}) ORDER BY [QueryDate]",
                SMEVQuestionTypeConsts.GISGMPPaymentsAutoSmev3, SMEVQuestionTypeConsts.GISGMPReceiptAutoSmev3).ToList();
        }

        /// <summary>
        /// Deletes the automatic requests of the type that have (isGotResult) or have not got their answer.
        /// </summary>
        public void DeleteAutoGisGmpRequest(string type, bool isGotResult = false)
        {
            _unitOfWork.ExecuteCommand("DELETE FROM [dbo].[SMEVQuestionSet] WHERE [Type] = {0} AND [IsGotResult] = {1}", type, isGotResult);
        }

        /// <summary>
        /// Answers not yet shown to the inspector, for questions sent in the last hours; they are then
        /// marked as shown. Questions on payments for administrative violations count only with
        /// isAdmViolation.
        /// </summary>
        public static bool RefreshResult(long inspectorId, ref List<string> answers, int hours, bool isAdmViolation,
            ref int questionsCounter)
        {
            using (var unitOfWork = new UnitOfWork(false))
            {
                var questions = unitOfWork.ExecuteQuery<SMEVQuestion>(
                        "SELECT * FROM [dbo].[SMEVQuestionSet] WHERE [Inspector_Id] = {0} AND [IsGotResult] = 1 AND [IsNotified] = 0 " +
                        "AND [QueryDate] >= {1} ORDER BY [QueryDate]", inspectorId, DateTime.Now.AddHours(-hours))
                    .Where(x => isAdmViolation || (x.Type != SMEVQuestionTypeConsts.GISGMPPaymentsAdministrativeSmev3 &&
                                                   x.Type != SMEVQuestionTypeConsts.GISGMPReceiptAdministrativeSmev3))
                    .ToList();
                foreach (var question in questions)
                {
                    answers.Add(!string.IsNullOrEmpty(question.ShortResultText) ? question.ShortResultText
                        : question.ResultText ?? question.Type ?? string.Empty);
                    unitOfWork.ExecuteCommand("UPDATE [dbo].[SMEVQuestionSet] SET [IsNotified] = 1 WHERE [Id] = {0}", question.Id);
                }
                questionsCounter += questions.Count;
                return questions.Count > 0;
            }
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
            return _unitOfWork.DbSet<SMEVLog>().LongCount();
        }

        public long DeleteOutdatedEntities(long age)
        {
            return _unitOfWork.ExecuteCommand("DELETE FROM [dbo].[SMEVLogSet] WHERE [Date] < {0}", DateTime.Now.AddDays(-age));
        }
    }
}
