/*
 * Quartz job that, unless IsDebug reports true, asks the RCCPUrl server to send the scheduled
 * email report for the JobId in its data map, logging under a name built from the job key.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using static Scheduler.Helper.Utility;

namespace Scheduler.Quartz.ReportJob
{
    class ScheduledReportJob : IJob
    {
        long jobId;

        async System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context)
        {
            if (!IsDebug())
            {
                var dataMap = context.JobDetail.JobDataMap;
                // This has to be set before PerformGeneralJob, which calls ScheduledReports and
                // reads it.
                jobId = dataMap.GetLong("JobId");

                JobPerformService.PerformGeneralJob(ScheduledReports, "Log\\ScheduledReportsLog", "Report_" + context.JobDetail.Key.Name);
            }
        }

        ResponseVM ScheduledReports()
        {
            return GetModelFromAPICall<ResponseVM>(RCCPUrl + "/api/action/TriggerSendEmailReport?id=" + jobId, true);
        }
    }
}
