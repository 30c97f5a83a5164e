/*
 * Quartz job that logs its start, runs SchedulerService.UpdateQuartzScheduler, and logs
 * completion. DisallowConcurrentExecution stops overlapping runs of this job.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Service;
using System;

namespace Scheduler.Quartz
{
    [DisallowConcurrentExecution]
    class UpdateQuartzScheduler : IJob
    {
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            string jobName = this.GetType().Name;
            try
            {
                Utility.LogWriter(jobName, LogAction.PerformJob, null, null, null);
                SchedulerService.UpdateQuartzScheduler();
                Utility.LogWriter(jobName, LogAction.PerformJobCompleted, null, null, null);
            }
            catch (Exception e)
            {
                // A failed update is only logged; the exception is not passed back to Quartz, and
                // no completion entry is written.
                Utility.LogWriter(jobName, LogAction.Exception, e, null, null);
            }
        }
    }
}
