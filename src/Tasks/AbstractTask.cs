/*
 * Runs a scheduled service task: a subclass supplies the shared Statistica object, the work in
 * executeTask, the schedule and the enabled flag, and this base records progress and errors. Every
 * state goes through saveState, which logs it to per-task rolling files and persists it through
 * Helper.WriteTextToBase. Execute wraps the work so failures are stored instead of thrown.
 * UpdateExecutingState saves a countdown to the next run of the Hangfire recurring job whose Id
 * equals TaskName.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Hangfire;
using Hangfire.Storage;
using IS.GTNExpert.Core.Configuration;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.Core.Data.Consts;
using IS.GTNExpert.Core.Data.Consts.Logs;
using IS.GTNExpert.Platform.Common;
using IS.GTNExpert.Platform.DAL.Common;
using Serilog;
using Serilog.Events;

namespace GTNExpertService.Tasks
{
  public abstract class AbstractTask : ITask
  {
    #region Переменные

    protected bool _isInScheduler;
    private string EventSourceName = EventLogConsts.Source;
    private string EventLogName = EventLogConsts.Log;

    #endregion

    #region Конструкторы и свойства

    private ILogger logger { get; set; }
    
    protected EventLog eventLog { get; set; }
        
    protected virtual int taskTypeId { get; }

    /// <summary>
    /// The state is saved before the field changes, so during that save _isInScheduler still holds
    /// the previous value.
    /// </summary>
    public bool IsInScheduler { get { return _isInScheduler; } set {
      if (value) {
        saveState("Инициализация задачи");  
      }
      else {
        saveState("Выполнение остановлено");
      }
      _isInScheduler = value;
    } }

    public AbstractTask()
    {
      _isInScheduler = false;
      InitializeEventLog();
      var directoryPath = Path.Combine(AdministrationDAO.GetAppDataFolder(), "logService");

      // TaskName is read here, in the base constructor, before any subclass constructor body has
      // run. Of the two daily files, one takes every level and the other only Error and above.
      logger = new LoggerConfiguration()
      .WriteTo.RollingFile(Path.Combine(directoryPath, TaskName, "Task" + TaskName + "-{Date}.log"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}", retainedFileCountLimit: LogConsts.SmallRetainedFileCountLimit, fileSizeLimitBytes: LogConsts.SmallFileSizeLimitBytes, shared: true)
      .WriteTo.RollingFile(Path.Combine(directoryPath, TaskName, "Task" + TaskName + "Error-{Date}.log"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}", restrictedToMinimumLevel: LogEventLevel.Error, retainedFileCountLimit: LogConsts.SmallRetainedFileCountLimit, fileSizeLimitBytes: LogConsts.SmallFileSizeLimitBytes, shared: true)
      .CreateLogger();
    }

    private void InitializeEventLog()
    {
      if (!EventLog.SourceExists(EventSourceName))
      {
        EventLog.CreateEventSource(EventSourceName, EventLogName);
      }

      eventLog = new EventLog();
      eventLog.Source = EventSourceName;
      eventLog.Log = EventLogName;
    }
    #endregion
    
    #region Методы

    /// <summary>
    /// Конвертированние местного времени к UTC
    /// </summary>
    /// <param name="hour">Местный час</param>
    /// <returns></returns>
    protected int hourToUTC(int hour)
    {
      // Uses the local offset in effect on 1 January 2000; in a zone at +3 on that date, hour 9
      // gives 6.
      return new DateTime(2000, 01, 01, hour, 0, 0).ToUniversalTime().Hour;
    }

    /// <summary>
    /// Форматирование времени следующего выполнения в формат для пользователя
    /// </summary>
    /// <param name="interval"></param>
    /// <returns></returns>
    private string FormatNextExecutionText(TimeSpan interval)
    {
      // TotalHours folds whole days into hours, so 1 day 2 h gives 26. Seconds round up to the
      // next multiple of ten and carry over: 0:03:12 shows 3 min 20 s, while 1:59:55 carries to 2
      // h 0 min 0 s and shows only the hours part.
      int hours = (int)interval.TotalHours;
      int minutes = interval.Minutes;
      int seconds = (interval.Seconds / 10 + 1) * 10;
      if (seconds == 60)
      {
        minutes++;
        seconds = 0;
      }
      if (minutes == 60)
      {
        hours++;
        minutes = 0;
      }

      return string.Format("Запрос через " + (hours > 0 ? hours.ToString() + " ч " : "") + (minutes > 0 ? minutes.ToString() + " мин " : "") + (seconds > 0 ? seconds.ToString() + " сек" : ""));
    }
    
    /// <summary>
    /// Сохранить состояние
    /// </summary>
    protected virtual void saveState()
    {
      try
      {
        Statistica stat = getStatistics();
        // A non-empty Error takes priority: it is logged at Error level and copied into State, so
        // the persisted state shows the error text.
        if (!string.IsNullOrEmpty(stat.Error))
        {
          logger.Error(stat.Error);
          stat.State = stat.Error;
        }
        else if (stat.State != null)
        {
          logger.Information(stat.State);
        }
        else
        {
          logger.Information("Пустое значение stat.State при логировании!");
        }

        Helper.WriteTextToBase(Helper.Serialize(stat), taskTypeId, eventLog, stat.Error, getStatistics().State);
      }
      catch(Exception ex)
      {
        throw new ApplicationException($"Ошибк в методе Task.saveState", ex);
      }
    }

    /// <summary>
    /// Сохранить состояние
    /// </summary>
    protected virtual void saveState(string stateText)
    {
      // For example, "Инициализация задачи" is stored as "Инициализация задачи...".
      getStatistics().State = string.Format("{0}...", stateText);
      saveState();
    }

    protected abstract Statistica getStatistics();

    /// <summary>
    /// Запустить выполнения задачи
    /// </summary>
    public void Execute()
    {
      try
      {
        getStatistics().Error = null;
        getStatistics().IsExecuting = true;
        executeTask();
      }
      catch (Exception ex)
      {
        // Exceptions from executeTask are not rethrown: the message is stored, both counters rise
        // by one and the state is saved. Only an exception thrown by that saveState leaves
        // Execute.
        getStatistics().Error = $"Ошибка в задаче {TaskName}! Exception: {ExceptionHelper.GetFullMessage(ex)}";
        getStatistics().TotalCount++;
        getStatistics().TotalErrorCount++;
        saveState();
      }
      finally
      {
        // IsExecuting is cleared in memory only; the state is not saved again here.
        getStatistics().IsExecuting = false;
      }
    }

    /// <summary>
    /// Выполнение задачи
    /// </summary>
    protected abstract void executeTask();

    /// <summary>
    /// В часах
    /// </summary>
    /// <returns></returns>
    public abstract string GetCronInterval();

    public abstract string TaskName { get; }

    public abstract bool CheckRunningState();

    public bool UpdateExecutingState()
    {
      // This call is outside the try, so its exceptions reach the caller. The returned value does
      // not depend on whether the countdown update succeeds.
      bool newRunningState = CheckRunningState();
      try
      {
        Log.Information($"Task. Обновляем время следующего выполнения по задаче {TaskName}.");
          // The countdown is saved only for an enabled task that is not running, so it does not
          // replace the progress states of a run. When no recurring job has this Id, nothing is
          // saved.
          if (newRunningState && !getStatistics().IsExecuting)
          {
            RecurringJobDto curJob;
            using (var connection = JobStorage.Current.GetConnection())
            {
              curJob = connection.GetRecurringJobs().FirstOrDefault(x => x.Id == TaskName);
            }

            if (curJob != null)
            {
              var timeToExecute = curJob.NextExecution != null ? curJob.NextExecution - DateTime.Now.ToUniversalTime(): throw new ApplicationException("Пустое время следующего выполнения по задаче с TaskId = " + TaskName);
              if (timeToExecute != null)
              {
                saveState(FormatNextExecutionText(timeToExecute.Value));
              }
              else
              {
                throw new ApplicationException("Пустое значение timeToExecute по задаче с TaskId = " + TaskName);
              }
            }
          }
      }
      catch(Exception ex)
      {
        // Stored and saved like a task error, but TotalCount and TotalErrorCount stay unchanged.
        getStatistics().Error = $"Ошибка при рассчете времени выполнения задачи {TaskName}! Exception: {ExceptionHelper.GetFullMessage(ex)}";
        saveState();
      }

      return newRunningState;
    }

    #endregion
  }
}
