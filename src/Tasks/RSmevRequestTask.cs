using Hangfire;
using IS.GTNExpert.Core.Configuration;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.DAL.Common;
using IS.GTNExpert.DAL.Common.SMEVServiceReference;
using IS.GTNExpert.Platform.Core.Data;

namespace GTNExpertService.Tasks
{
    /// <summary>
    /// Отправка запроса СМЭВ за получением R-Smev auth 3.0
    /// </summary>
    public class RSmevRequestTask : AbstractTask
    {
        /// <summary>
        /// Статситика сервиса сообщений ГЭПС 
        /// </summary>
        public static GEPSStatistics statistics = new GEPSStatistics();

        private string _nameEndPoint;

        /// <summary>
        /// Наименование задачи
        /// </summary>
        public override string TaskName
        {
            get
            {
                return "RSmevRequest";
            }
        }

        /// <summary>
        /// Конструктор задачи
        /// </summary>
        public RSmevRequestTask(string nameEndPoint)
        {
            // Name of the WCF endpoint configuration used for the client.
            _nameEndPoint = nameEndPoint;
        }

        /// <summary>
        /// Проверить, включена ли задача
        /// </summary>
        /// <returns>признак включена ли задача</returns>
        public override bool CheckRunningState()
        {
            return Helper.LoadIsStartFromBase(397L);
        }

        /// <summary>
        /// Получить интервал выполнения задачи
        /// </summary>
        /// <returns>интервал выполнения</returns>
        public override string GetCronInterval()
        {
            using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionParams, false))
            {
                // Option 396 holds the period in seconds; it is read when the schedule is built,
                // so a change applies only after rescheduling.
                return CronBuilder.SecondInterval(new RegionOptionDAO(unitOfWork).GetIntOption(396L));
            }
        }

        /// <summary>
        /// Выполнить задачу
        /// </summary>
        protected override void executeTask()
        {
            using (UnitOfWork unitOfWork = new UnitOfWork(ConnectionConsts.ConnectionParams, false))
            {
                // Option 68 supplies the remote address passed to the client alongside the
                // endpoint name.
                RegionOption regionOption = new RegionOptionDAO(unitOfWork).Get(RegionOption.Consts.USER_CONNECTION_PORT);
                string transactionId;
                SMEVServiceClient oSMEVServiceClient = new SMEVServiceClient(_nameEndPoint, regionOption.ValueData);
                // The returned transaction id is not used and no statistics are updated here.
                oSMEVServiceClient.GetRequestRSmev3(out transactionId, null);
                oSMEVServiceClient.Close();
            }
        }

        /// <summary>
        /// Получить статистику
        /// </summary>
        protected override Statistica getStatistics()
        {
            return statistics;
        }
    }
}
