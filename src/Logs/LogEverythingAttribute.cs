/*
 * Hangfire job filter that writes each job's lifecycle to the log: client-side creation with the
 * method name and new id, and server-side start and finish keyed by job id. During state election
 * it logs a warning when a job is about to become Failed; the apply and unapply hooks take no
 * action.
 */
using Hangfire;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Logging;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage;
using System;

namespace GTNExpertService.Logs
{
    public class LogEverythingAttribute : JobFilterAttribute, IClientFilter, IServerFilter, IElectStateFilter, IApplyStateFilter
    {
        private static readonly ILog Logger = LogProvider.GetCurrentClassLogger();

        #region Чтобы был
        /// <summary>
        /// Runs before the job is stored, so only the method name is available to log.
        /// </summary>
        public void OnCreating(CreatingContext context)
        {
            Logger.InfoFormat("Создание задачи по методу `{0}`...", context.Job.Method.Name);
        }
        public void OnCreated(CreatedContext context)
        {
            // The null-conditional keeps this call from throwing when BackgroundJob is null,
            // logging an empty id instead.
            Logger.InfoFormat(
                "Задача по методу `{0}` создана с id `{1}`",
                context.Job.Method.Name,
                context.BackgroundJob?.Id);
        }
        public void OnPerforming(PerformingContext context)
        {
            Logger.InfoFormat("Задача `{0}`. Старт выполнения.", context.BackgroundJob.Id);
        }
        public void OnPerformed(PerformedContext context)
        {
            Logger.InfoFormat("Задачи `{0}`. Выполнена.", context.BackgroundJob.Id);
        }
        #endregion
        #region Для дебага
        /// <summary>
        /// Election runs before the new state is saved. Only a FailedState candidate is logged,
        /// with its captured exception; other candidates pass silently.
        /// </summary>
        public void OnStateElection(ElectStateContext context)
        {
            var failedState = context.CandidateState as FailedState;
            if (failedState != null)
            {
               Logger.WarnFormat(
                   "Задача `{0}`. При выполнении произошло исключение `{1}`",
                   context.BackgroundJob.Id,
                   failedState.Exception);
            }
        }
        public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
        }

        public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
        }
        #endregion
    }
}
