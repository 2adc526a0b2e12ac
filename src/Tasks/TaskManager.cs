using Hangfire;
using Hangfire.Storage;
using Hangfire.Storage.SQLite;
using IS.GTNExpert.Platform.DAL.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GTNExpertService.Tasks
{
    /// <summary>
    /// Owns the Hangfire server and drives the shared static task list; the constructor must run
    /// before the recurring CheckStatus job can find anything to start or stop.
    /// </summary>
    public class TaskManager : IDisposable
    {
        private BackgroundJobServer _server;
        const string CheckRunningStatusJobName = "CheckStatus";

        /// <summary>
        /// Static because Hangfire invokes CheckRunningStatus, ExecuteTask, StartTask and StopTask
        /// as static methods with no instance; every TaskManager shares this one list.
        /// </summary>
        public static List<ITask> taskList = new List<ITask>();
        string CheckRunningStatusJobInterval;


        #region Private Methods

        /// <summary>
        /// Метод инициализации шелдуллера.
        /// </summary>
        /// <param name="dbPath">Полный путь до файла с БД шелдуллера.</param>
        /// <exception cref="ApplicationException">Вызывается при возникновении ошибки в методе. Является оберткой для свойства InnerException.</exception>
        private void InitializeScheduler(string dbPath)
        {
            try
            {
                Serilog.Log.Information("TaskManager. Старт инициализации БД Hangfire.");

                Serilog.Log.Information(UnitOfWorkBase.BuildConnectionString(ConnectionConsts.SchedulerConnectionParams));

                string dbFullPath = System.IO.Path.Combine(dbPath, "Hangfire.db");
                // A failed delete is only logged, so startup continues on the old file and
                // ClearJobs below still removes the recurring jobs left in it.
                try
                {
                    if (System.IO.File.Exists(dbFullPath))
                    {
                        System.IO.File.Delete(dbFullPath);
                    }
                }
                catch (Exception exception)
                {
                    Serilog.Log.Error(exception, "Ошибка при удалении файла Hangfire!");
                }
                Serilog.Log.Information("TaskManager. Задаем конфигурацию Hangfire.");
                // This writes process-wide global configuration, so constructing a second
                // TaskManager adds the filters again and repoints storage.
                GlobalConfiguration.Configuration.SetDataCompatibilityLevel(CompatibilityLevel.Version_170).
                    UseSimpleAssemblyNameTypeSerializer().
                    UseRecommendedSerializerSettings().
                    UseSQLiteStorage(dbFullPath, new SQLiteStorageOptions
                    {
                        InvisibilityTimeout = TimeSpan.FromMinutes(5),
                        QueuePollInterval = TimeSpan.FromSeconds(1),
                        DistributedLockLifetime = TimeSpan.FromSeconds(30)
                    }).
                    UseSerilogLogProvider()
                    ;

                GlobalJobFilters.Filters.Add(new Logs.LogEverythingAttribute());
                // Zero attempts means a failed run is not retried; the next cron occurrence is the
                // only second chance.
                GlobalJobFilters.Filters.Add(new AutomaticRetryAttribute { Attempts = 0 });

                Serilog.Log.Information("TaskManager. Окончена инициализация БД Hangfire.");
                BackgroundJobServerOptions serverOptions = new BackgroundJobServerOptions
                {
                    WorkerCount = Environment.ProcessorCount * 3,
                    SchedulePollingInterval = TimeSpan.FromSeconds(1)
                };
                Serilog.Log.Information("TaskManager. Создание BackgroundJobServer.");
                // The server starts processing as soon as it is created, before ClearJobs and
                // before CheckStatus is registered.
                _server = new BackgroundJobServer(serverOptions);
                // Under Mono, Hangfire's ASP.NET shutdown detector (on its own thread) starts System.Web's HttpRuntime,
                // which swaps the configuration system for the web one: App.config (appSettings, WCF client endpoints) is
                // no longer read. HttpRuntime is started here and the client configuration system put back.
                if (Type.GetType("Mono.Runtime") != null)
                {
                    System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(
                        Type.GetType("System.Web.HttpRuntime, System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a").TypeHandle);
                    var configurationManager = typeof(System.Configuration.ConfigurationManager);
                    configurationManager.GetMethod("ChangeConfigurationSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                        .Invoke(null, new[] { Activator.CreateInstance(configurationManager.Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true) });
                }

            }
            catch (Exception exception)
            {
                throw new ApplicationException("TaskManager. Ошибка при подключении к БД!", exception);
            }
        }

        /// <summary>
        /// Метод очистки всех задач из очереди.
        /// </summary>
        /// <exception cref="ApplicationException">Вызывается при возникновении ошибки в методе. Является оберткой для свойства InnerException.</exception>
        private void ClearJobs()
        {
            try
            {
                Serilog.Log.Information("TaskManager. Очистка списка работ.");
                using (var connection = JobStorage.Current.GetConnection())
                {
                    // Reads the list once and removes each entry by id, including CheckStatus,
                    // which the constructor registers again afterwards.
                    foreach (var recurringJob in connection.GetRecurringJobs())
                    {
                        Serilog.Log.Information($"TaskManager. Очистка очереди. Удаление задачи {recurringJob.Id}.");
                        RecurringJob.RemoveIfExists(recurringJob.Id);
                    }
                }
            }
            catch (Exception exception)
            {
                throw new ApplicationException("TaskManager. Ошибка при очистке очереди!", exception);
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Конструктор класса.
        /// </summary>
        /// <param name="dbPath">Полный путь до файла с БД шелдуллера.</param>
        /// <exception cref="ApplicationException">Вызывается при возникновении ошибки в методе. Является оберткой для свойства InnerException.</exception>
        public TaskManager(string dbPath)
        {
            try
            {
                // Built before the scheduler exists so CheckStatus gets the ten-second cron in the
                // AddOrUpdate below.
                CheckRunningStatusJobInterval = CronBuilder.SecondInterval(10);
                InitializeScheduler(dbPath);
                // Must run after InitializeScheduler, because JobStorage.Current is only set by
                // UseSQLiteStorage.
                ClearJobs();
                Serilog.Log.Information("TaskManager. Создание задачи CheckStatus.");
                // The call expression is built by hand and points at CheckRunningStatus by name
                // through reflection, so renaming that method or giving it parameters makes
                // GetMethod return null and this registration fails.
                RecurringJob.AddOrUpdate(CheckRunningStatusJobName,
                    System.Linq.Expressions.Expression.Lambda<Action>(
                        System.Linq.Expressions.Expression.Call(
                        null, typeof(TaskManager).GetMethod("CheckRunningStatus", new Type[] { }), new System.Linq.Expressions.Expression[0]), new System.Linq.Expressions.ParameterExpression[0]),
                      CheckRunningStatusJobInterval);
            }
            catch (Exception exception)
            {
                throw new ApplicationException("Ошибка при создании TaskManager!", exception);
            }
        }

        /// <summary>
        /// Метод проверки состояния задач. В этом методе, если статус задачи стал изменился, то выполняется она или служба "StartTask" или "StopTask". В зависимости от изменения состояния.
        /// </summary>
        /// <exception cref="ApplicationException">Вызывается при возникновении ошибки в методе. Является оберткой для свойства InnerException.</exception>
        [Logs.LogEverything]
        [DisableConcurrentExecution(60)]
        public static void CheckRunningStatus()
        {
            try
            {
                // With an empty list this only logs; jobs are added and removed only through
                // AddTask and this check.
                Serilog.Log.Information($"TaskManager. Проверка состояния задач. Всего: {taskList.Count} задач.");

                lock (taskList)
                {
                    foreach (ITask task in taskList)
                    {
                        try
                        {
                            Serilog.Log.Information($"TaskManager. Получение состояния для задачи {task.TaskName}.");
                            // A job is added only when the state turns true and it is not yet scheduled,
                            // and removed only on the opposite change, so a steady state leaves the
                            // scheduler untouched.
                            var result = task.UpdateExecutingState();
                            Serilog.Log.Information($"TaskManager. Получено состояния {result} для задачи {task.TaskName}. IsInScheduler = {task.IsInScheduler}");

                            if (result && !task.IsInScheduler)
                            {
                                StartTask(task.TaskName);
                            }
                            else if (!result && task.IsInScheduler)
                            {
                                StopTask(task.TaskName);
                            }
                        }
                        catch (Exception exception)
                        {
                            Serilog.Log.Error(exception, "Ошибка в методе CheckRunningStatus!");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, "Ошибка в методе CheckRunningStatus!");
            }
        }

        /// <summary>
        /// Метод запуска задачи.
        /// Запускает выполнение задачи не по расписанию, полная реализация метода в классе (реализующем ITask) конкретной задачи.
        /// </summary>
        /// <param name="taskName">Название задачи.</param>
        /// <exception cref="ApplicationException">Вызывается при возникновении ошибки в методе. Является оберткой для свойства InnerException.</exception>
        [Logs.LogEverything]
        [DisableConcurrentExecution(60)]
        public static void ExecuteTask(string taskName)
        {
            try
            {
                Serilog.Log.Information($"TaskManager. Выполнение задачи {taskName}.");
                // Looks the task up by name at run time, so the recurring job stores only the
                // name, never the task object.
                ITask task;
                lock (taskList)
                {
                    task = taskList
                    .Where((ITask x) => x.TaskName == taskName)
                    .FirstOrDefault();
                }

                if (task == null)
                {
                    throw new ApplicationException($"Не найдена задача с названием {taskName}");
                }

                task.Execute();
            }
            catch (Exception exception)
            {
                // Logged and swallowed, so Hangfire records the run as succeeded even when Execute
                // threw.
                Serilog.Log.Error(exception, $"Ошибка в методе ExecuteTask по задаче {taskName}!");
            }
        }
        /// <summary>
        /// Метод, добавялющий в список, задачу, которая будет выполнена: по расписанию, а также по требованию.
        /// </summary>
        /// <param name="task">Объект класса, реализующего ITask (работа с задачей вынесена в конкретную реализацию отдельной задачи).</param>
        /// <exception cref="ApplicationException">Вызывается при возникновении ошибки в методе. Является оберткой для свойства InnerException.</exception>
        public void AddTask(ITask task)
        {
            try
            {
                Serilog.Log.Information($"TaskManager. Добавление в список задачи {task.TaskName}.");
                // Names must be unique because they double as the Hangfire recurring job ids.
                var findTask = taskList
                    .Where((ITask x) => x.TaskName == task.TaskName)
                    .FirstOrDefault();
                if (findTask != null)
                {
                    throw new ApplicationException($"Задача {task.TaskName} уже присутствуеи в списке задач!");
                }
                lock (taskList)
                {
                    taskList.Add(task);
                }
            }
            catch (Exception exception)
            {
                throw new ApplicationException("TaskManager. Ошибка при добавлении задачи!", exception);
            }
        }

        /// <summary>
        /// Метод запуска задачи по рассписанию. 
        /// </summary>
        /// <param name="taskName">Название задачи.</param>
        /// <exception cref="ApplicationException">Вызывается при возникновении ошибки в методе. Является оберткой для свойства InnerException.</exception>
        public static void StartTask(string taskName)
        {
            try
            {
                Serilog.Log.Information($"TaskManager. Запуск задачи {taskName}.");
                ITask task =
                       taskList.Where((ITask x) => x.TaskName == taskName)
                           .FirstOrDefault<ITask>();

                if (task == null)
                {
                    throw new ApplicationException($"Не найдена задача с названием {taskName}");
                }
                // The job id is the task name, so StopTask can remove it by the same name. The
                // lambda captures task.TaskName as a value, so only the string is serialized.
                RecurringJob.AddOrUpdate(task.TaskName,
                         () => ExecuteTask(task.TaskName),
                          task.GetCronInterval());
                // Set only after AddOrUpdate succeeds, so a failure leaves the flag false and the
                // next check tries again.
                task.IsInScheduler = true;
            }
            catch (Exception exception)
            {

                throw new ApplicationException($"TaskManager. Ошибка при запуске задачи {taskName}!", exception);
            }
        }

        /// <summary>
        /// Метод остановки выполнения задачи. 
        /// </summary>
        /// <param name="taskName">Название задачи.</param>
        /// <exception cref="ApplicationException">Вызывается при возникновении ошибки в методе. Является оберткой для свойства InnerException.</exception>
        public static void StopTask(string taskName)
        {
            try
            {
                Serilog.Log.Information($"TaskManager. Остановка задачи {taskName}.");
                var task = taskList
                    .Where((ITask x) => x.TaskName == taskName)
                    .FirstOrDefault();

                if (task == null)
                {
                    throw new ApplicationException($"Не найдена задача с названием {taskName}");
                }
                // RemoveIfExists does nothing if the job is not there, so stopping a task that is
                // not scheduled still just clears the flag.
                RecurringJob.RemoveIfExists(taskName);
                task.IsInScheduler = false;
            }
            catch (Exception exception)
            {

                throw new ApplicationException($"TaskManager. Ошибка при останвоке задачи {taskName}!", exception);
            }
        }
        #endregion

        public void Dispose()
        {
            // Throws NullReferenceException if the constructor failed before the server was
            // created.
            _server.Dispose();
        }
    }
}
