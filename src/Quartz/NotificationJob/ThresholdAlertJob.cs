/*
 * Quartz job that, unless IsDebug reports true, triggers a threshold alert for the JobId in its
 * data map and passes along the value from its last successful run. PersistJobDataAfterExecution
 * keeps the PreviousVal stored after each successful call, so the next run sends it, and the first
 * run sends 0.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using static Scheduler.Helper.Utility;

namespace Scheduler.Quartz.NotificationJob
{
    [PersistJobDataAfterExecution]
    [DisallowConcurrentExecution]
    class ThresholdAlertJob : IJob
    {
        long jobId;
        int previousVal;
        async System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context)
        {
            if (!IsDebug())
            {
                var dataMap = context.JobDetail.JobDataMap;
                // Both fields must be set before PerformGeneralJob, which calls NotificationAlert
                // and reads them.
                jobId = dataMap.GetLong("JobId");
                previousVal = dataMap.ContainsKey("PreviousVal") ? dataMap.GetInt("PreviousVal") : 0;
                ResponseVM resp = JobPerformService.PerformGeneralJob(NotificationAlert, "Log\\NotificationAlertLog", "NotificationAlert_" + context.JobDetail.Key.Name);
                if (resp.IsSuccessful)
                    context.JobDetail.JobDataMap.Put("PreviousVal", resp.ExtraInformation);
            }
        }

        ResponseVM NotificationAlert()
        {
            return GetModelFromAPICall<ResponseVM>(RCCPUrl + "/api/action/TriggerThresholdAlert?id=" + jobId + "&previousVal=" + previousVal, true);
        }
    }
}
