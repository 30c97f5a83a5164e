/*
 * Quartz job whose only work is writing a start entry and a completion entry to the log. It writes
 * an Exception entry if either logging call throws.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Service;
using System;

namespace Scheduler.Quartz
{
    class Testing : IJob
    {
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            string jobName = this.GetType().Name;
            try
            {
                Utility.LogWriter(jobName, LogAction.PerformJob, null, null, null);
                Utility.LogWriter(jobName, LogAction.PerformJobCompleted, null, null, null);
            }
            catch (Exception e)
            {
                Utility.LogWriter(jobName, LogAction.Exception, e, null, null);
            }
        }
    }
}
