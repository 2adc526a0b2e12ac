/*
 * Sends statements through SMEVAgent on a schedule given in minutes. The start date is the last
 * send date stored in region options, held no earlier than a configured depth in days. The sent
 * count is added to the static statistics that all instances share and is reported through
 * saveState. When the stored date is null, or the bounded date is not after 1 January 1900,
 * nothing is sent and only the start state is saved.
 */
using System;
using System.Security.Policy;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.SMEV;
using Hangfire;
using System.Configuration.Install;

namespace GTNExpertService.Tasks
{
    /// <summary>
    /// Отправка Заявлений в ЕЛК задача
    /// </summary>
    public class SendStatementsTask : AbstractTask
    {
        /// <summary>
        /// Статьистика отправки Заявлений в ЕЛК
        /// </summary>
        public static SendStatementsStatistics statistics = new SendStatementsStatistics();

        /// <summary>
        /// Статистика
        /// </summary>
        protected override Statistica getStatistics()
        {
            return statistics;
        }

        /// <summary>
        /// Имя задачи
        /// </summary>
        public override string TaskName
        {
            get
            {
                return "SendStatements";
            }
        }

        /// <summary>
        /// Идентификатор задачи
        /// </summary>
        protected override int taskTypeId
        {
            get
            {
                return WindowsGTNExpertServiceStateConst.SendStatements;
            }
        }

        /// <summary>
        /// Конструктор задачи
        /// </summary>
        public SendStatementsTask()
        {
        }

        /// <summary>
        /// Выполнение задачи
        /// </summary>
        protected override void executeTask()
        {
            saveState("Старт отправки Заявлений в ЕЛК");

            using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionParams, false))
            {
                var regionOptionDAO = new RegionOptionDAO(unitOfWork);

                DateTime? lastSendDate = regionOptionDAO.GetDateTimeOption(RegionOptionConst.LastSendStatementsDate);

                int sendStatementsDepth = regionOptionDAO.GetIntOption(389L);
                // With a depth of 30, a last send 90 days ago becomes now minus 30 days, while one
                // 10 days ago is kept. A null date makes the lifted comparison false, so it stays
                // null.
                if (lastSendDate < DateTime.Now.AddDays(-sendStatementsDepth))
                {
                    lastSendDate = DateTime.Now.AddDays(-sendStatementsDepth);
                }


                if (lastSendDate != null)
                {
                    // This runs after the bound is applied, so a stored 1 January 1900 has already
                    // been raised to now minus the depth. The check rejects a date only when that
                    // bound itself is no later than 1900.
                    if (lastSendDate > new DateTime(1900, 1, 1))
                    {
                        var sent = new SMEVAgent(false).SmevSendStatements(lastSendDate.Value);                     

                        // The count accumulates across runs in the static statistics rather than
                        // per run.
                        statistics.TotalCount = statistics.TotalCount + sent;
                        saveState("Отправка Заявлений в ЕЛК завершена");
                        saveState(sent > 0 ? $"Отправлено {sent} сообщений." : "Отправка не требуется.");
                    }
                }
            }
        }

        /// <summary>
        /// Интревал задачи
        /// </summary>
        /// <returns>CRON интервал</returns>
        public override string GetCronInterval()
        {
            using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionParams, false))
            {
                return CronBuilder.MinuteInterval(new RegionOptionDAO(unitOfWork).GetIntOption(386L));
            }
        }

        /// <summary>
        /// Проверка интервала
        /// </summary>
        /// <returns>true - задача может выполняться, false - нет </returns>
        public override bool CheckRunningState()
        {
            // The task is enabled by option id 388, which is separate from the interval option 386
            // and the depth option 389.
            return Helper.LoadIsStartFromBase(388L);
        }
    }
}
