/*
 * Schedules one ScheduledReportJob per active ScheduledReport row. Each job fires daily in UTC at
 * the report's send time, down to the second, and uses the report ID as both the job name suffix
 * and the JobId parameter. The list is written to a JSON log, and in debug mode it is returned
 * empty.
 */
using System.Collections.Generic;
using System.Linq;
using Scheduler.DatabaseModel;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Quartz;
using Scheduler.Quartz.ReportJob;

namespace Scheduler.Service.JobSchedulerService
{
    public class ReportJobService : JobSchedulerAbstract
    {
        private static readonly string ScheduledEmailDir = Utility.LogDirectory + @"ScheduledReportsLog\";
        private static readonly string ScheduledEmailLogFilePath = ScheduledEmailDir + ScheduledEmailFileName;

        private const string ScheduledEmailFileName = "ScheduledReports.json";

        public override System.Type TypeOfJob => typeof(ScheduledReportJob);

        

        public override List<JobWithType> GetJobs()
        {
            var result = SQLService.GetModelsFromRCCP<ScheduledReport>(whereClause: "Active = 1");

            var jobs = result.Select(report =>
            {
                var cron = CronTool.AtTimeEveryDay(report.SendTime.Hour, report.SendTime.Minute, report.SendTime.Second);

                var jobWithType = JobWithType.Create(TypeOfJob, cron, report.ID.ToString(), System.TimeZoneInfo.Utc).UsingParams("JobId", report.ID);
                // Uses Date_Changed for the 15-minute recent-change flag: a report changed 5
                // minutes ago is flagged, and one changed 20 minutes ago is not.
                jobWithType.IsUpdated = report.Date_Changed.AddMinutes(15) >= System.DateTime.UtcNow;
                return jobWithType;
            }).Where(x => x.Schedule.IsNotNullOrWhiteSpace()).ToList();
            Utility.WriteJson(ScheduledEmailLogFilePath, jobs);

            if (Utility.IsDebug())
            {
                jobs = new List<JobWithType>();
            }
            
            return jobs;
        }
    }
}
