namespace GTNExpertService.Tasks
{
    /// <summary>
    /// TaskName is the key for lookup and for the Hangfire job id, so it must be unique and stable.
    /// </summary>
    public interface ITask
    {
        string TaskName { get; }
        /// <summary>
        /// Set only by TaskManager.StartTask and StopTask to mirror whether the recurring job
        /// exists.
        /// </summary>
        bool IsInScheduler { get; set; }

       
        
        void Execute();

      
        /// <summary>
        /// Полсучить из настроек время расписания выполнения задачи.
        /// </summary>
        string GetCronInterval();

        /// <summary>
        /// Обновити и вернуть состояние текущей задачи.
        /// </summary>
        /// <returns>True - если выполняется текущей заданае. False - если не выполняется текущей заданае.</returns>
        bool UpdateExecutingState();
    }
}
