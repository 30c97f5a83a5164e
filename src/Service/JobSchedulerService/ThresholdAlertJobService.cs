/*
 * Schedules a ThresholdAlertJob for every active OccupancyThreshold notification trigger, keyed by
 * the trigger Id and passing that Id as JobId. All triggers share the same CronTool.EverySecond(5)
 * schedule in UTC. The list is logged to JSON and emptied in debug mode.
 */
using System.Collections.Generic;
using System.Linq;
using Scheduler.DatabaseModel;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Quartz;
using Quartz;
using Scheduler.Quartz.NotificationJob;

namespace Scheduler.Service.JobSchedulerService
{
    public class ThresholdAlertJobService : JobSchedulerAbstract
    {
        private static readonly string NotificationAlertDir = Utility.LogDirectory + @"NotificationAlertLog\";
        private static readonly string NotificationAlertLogPath = NotificationAlertDir + NotificationAlertFileName;

        private const string NotificationAlertFileName = "NotificationAlert.json";

        public override System.Type TypeOfJob => typeof(ThresholdAlertJob);

        

        public override List<JobWithType> GetJobs()
        {
            var result = SQLService.GetModelsFromRCCP<NotificationTriggerModel>(whereClause: "Type = 'OccupancyThreshold' and IsActive = 1");

            var jobs = result.Select(trigger =>
            {
                // The schedule does not depend on the trigger, so the filter below drops rows only
                // if CronTool returns a blank expression.
                var cron = CronTool.EverySecond(5);

                var jobWithType = JobWithType.Create(TypeOfJob, cron, trigger.Id.ToString(), System.TimeZoneInfo.Utc).UsingParams("JobId", trigger.Id);
                // Flags triggers whose UpdatedDateTime lies within 15 minutes before UtcNow.
                jobWithType.IsUpdated = trigger.UpdatedDateTime.AddMinutes(15) >= System.DateTime.UtcNow;
                return jobWithType;
            }).Where(x => x.Schedule.IsNotNullOrWhiteSpace()).ToList();
            Utility.WriteJson(NotificationAlertLogPath, jobs);

            if (Utility.IsDebug())
            {
                jobs = new List<JobWithType>();
            }

            return jobs;
        }
    }
}
