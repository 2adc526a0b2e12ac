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
    /// Отправка в ОДОПМ задача
    /// </summary>
    public class OdopmTask : AbstractTask
    {
        /// <summary>
        /// Статьистика отправки в одопм
        /// </summary>
        public static OdopmStatistics statistics = new OdopmStatistics();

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
                return "Odopm";
            }
        }

        /// <summary>
        /// Идентификатор задачи
        /// </summary>
        protected override int taskTypeId
        {
            get
            {
                return WindowsGTNExpertServiceStateConst.Odopm;
            }
        }

        /// <summary>
        /// Конструктор задачи
        /// </summary>
        public OdopmTask()
        {
        }

        /// <summary>
        /// Выполнение задачи
        /// </summary>
        protected override void executeTask()
        {
            saveState("Старт отправки в ОДОМП");

            // The return value is the number of messages sent; zero is reported as nothing to
            // send.
            var sent = new SMEVAgent(false).SendOdopmData();

          
            statistics.TotalCount = statistics.TotalCount + sent;
            saveState("Отправка в ОДОПМ завершена");
            saveState(sent > 0 ? $"Отправлено {sent} сообщений." : "Отправка не требуется.");
        }

        /// <summary>
        /// Интревал задачи
        /// </summary>
        /// <returns>CRON интервал</returns>
        public override string GetCronInterval()
        {
            using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionParams, false))
            {
                var regionOptionDAO = new RegionOptionDAO(unitOfWork);

                // Option 362 holds the local start time of day.
                int startHour = regionOptionDAO.GetTimeOptionHour(362L);
                int startMinute = regionOptionDAO.GetTimeOptionMinute(362L);

                // Converted to UTC because Cron.Daily takes the hour in the scheduler's time zone;
                // the minute needs no conversion.
                return Cron.Daily(hourToUTC(startHour), startMinute);
            }
        }

        /// <summary>
        /// Проверка интервала
        /// </summary>
        /// <returns>true - задача может выполняться, false - нет </returns>
        public override bool CheckRunningState()
        {
            return Helper.LoadIsStartFromBase(363L);
        }
    }
}
