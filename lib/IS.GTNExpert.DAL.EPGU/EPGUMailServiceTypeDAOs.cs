/*
 * Finds portal statements that still need a given kind of mail, and lists the service type ids of
 * a service group. Each mail query selects PguId from the registration statement table and appends
 * the shared NotSent condition. That condition drops statements that already have an EPGUMailSet
 * row of that mail type. PguIds runs the finished text with its arguments on the unit of work
 * given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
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

        /// <summary>
        /// Заявления на регистрацию в статусе 43 (ждут оригиналов документов в МФЦ), без письма "MFC".
        /// </summary>
        public List<string> GetPguIdMailMfc()
        {
            return PguIds("SELECT s.[PguId] FROM [dbo].[EPGUCarRegistrationStatementSet] s WHERE s.[Status] = 43 AND " + NotSent, "MFC");
        }

        /// <summary>
        /// Заявления на регистрацию с предстоящим осмотром (слотом), не связанные с экзаменом, без письма "Checkup".
        /// </summary>
        public List<string> GetPguIdMailCheckup()
        {
            // {1} is the current moment, so slots earlier today are already excluded; the mail
            // type fills {0} for NotSent.
            return PguIds("SELECT s.[PguId] FROM [dbo].[EPGUCarRegistrationStatementSet] s WHERE s.[SlotDatetime] >= {1} " +
                          "AND s.[Institution_Id] IS NULL AND s.[Institution_Guid] IS NULL AND " + NotSent, "Checkup", DateTime.Now);
        }

        /// <summary>
        /// Заявления, записанные в учреждение экзамена (по Id или Guid) на день экзамена, без письма "Exam".
        /// </summary>
        public List<string> GetPguIdMailExam(long examId, long? institutionId, Guid? institutionGuid)
        {
            // First throws when no exam has examId. Only the date part of ExamDate is kept, so an
            // exam at 14:30 gives a window from that day's midnight up to the next midnight.
            var day = _unitOfWork.ExecuteQuery<ExamMailView>("SELECT * FROM [dbo].[ExamSet] WHERE [Id] = {0}", examId).First().ExamDate.Date;
            return PguIds("SELECT s.[PguId] FROM [dbo].[EPGUCarRegistrationStatementSet] s WHERE (s.[Institution_Id] = {1} OR s.[Institution_Guid] = {2}) " +
                          "AND s.[SlotDatetime] >= {3} AND s.[SlotDatetime] < {4} AND " + NotSent,
                "Exam", institutionId, institutionGuid, day, day.AddDays(1));
        }

        /// <summary>
        /// Uses placeholder {0}, so every query built with it must pass the mail type as its first
        /// argument and number its own values from {1}.
        /// </summary>
        private const string NotSent = "NOT EXISTS (SELECT 1 FROM [dbo].[EPGUMailSet] m WHERE m.[PguId] = s.[PguId] AND m.[Type] = {0})";

        private List<string> PguIds(string sql, params object[] args)
        {
            return _unitOfWork.ExecuteQuery<EPGUMail>(sql, args).Select(x => x.PguId).ToList();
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
            // Ids of the group in ascending order, each cast from Id to int.
            return _unitOfWork.ExecuteQuery<EPGUServiceType>("SELECT * FROM [dbo].[EPGUServiceTypeSet] WHERE [ServiceGroup] = {0} ORDER BY [Id]", serviceGroup)
                .Select(x => (int)x.Id).ToList();
        }
    }
}
