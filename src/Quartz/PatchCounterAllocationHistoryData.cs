/*
 * Quartz job that logs its start, calls two RCCP patch endpoints in a fixed order, and logs
 * completion. Any exception skips the rest of the steps and is logged as an Exception entry
 * instead.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Service;
using System;

namespace Scheduler.Quartz
{
    class PatchCounterAllocationHistoryData : IJob
    {
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            string jobName = this.GetType().Name;
            try
            {
                Utility.LogWriter(jobName, LogAction.PerformJob, null, null, null);
                // If the first patch call throws, the second endpoint is not called, and no
                // completion log is written.
                Utility.GetFromAPICall(Utility.RCCPUrl + "/api/action/PatchDalvitorCountersFirstAllocation");
                Utility.GetFromAPICall(Utility.RCCPUrl + "/api/action/PatchCounterAllocationHistoryData");
                Utility.LogWriter(jobName, LogAction.PerformJobCompleted, null, null, null);
            }
            catch (Exception e)
            {
                Utility.LogWriter(jobName, LogAction.Exception, e, null, null);
            }
        }
    }
}
