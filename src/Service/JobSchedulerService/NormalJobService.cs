/*
 * Defines which scheduler jobs exist and when they fire, then narrows them to the ones to run.
 * GetNormalJobs builds the full list of job types with their cron expressions.
 * GetInitJobDetailsInDict adds the job data two of them need and indexes them by JobName.
 * GetScheduledJobsToExecute keeps those the control models mark active, and GetSchedulerJobsModel
 * maps the bare list to SchedulerJob models.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Scheduler.DatabaseModel;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Quartz;
using Scheduler.Quartz.DBJob;
using Scheduler.Quartz.MISCJob;

namespace Scheduler.Service.JobSchedulerService
{
    /// <summary>
    /// The fixed list of normal jobs, each with its cron schedule in the machine's local time. The
    /// control file decides which of them run.
    /// </summary>
    public class NormalJobService
    {
        /// <summary>
        /// The simple type name without its namespace, such as UpdateQuartzScheduler, read once
        /// when the class is first used.
        /// </summary>
        public static readonly string UpdateQuartzSchedulerJobName = typeof(UpdateQuartzScheduler).Name;

        /// <summary>
        /// Builds a new list on every call, so job data added with UsingParams to one call's
        /// entries is not seen by another call. Each job type must appear once, because Single
        /// below throws when a type is missing or repeated.
        /// </summary>
        private static List<JobWithType> GetNormalJobs()
        {
            return new List<JobWithType>
            {
                JobWithType.Create(typeof(UpdateQuartzScheduler), CronTool.EveryMinute(1)),
                JobWithType.Create(typeof(MessageSenderJob), CronTool.EveryMinute(1)),
                JobWithType.Create(typeof(SendQueuedEmails), CronTool.EveryMinute(1)),
                JobWithType.Create(typeof(SchedulerHeartBeat), CronTool.EveryMinute(5)),
                JobWithType.Create(typeof(TempDBActivityLog), CronTool.EveryMinute(15)),
                JobWithType.Create(typeof(TempDBActivityLogLocal), CronTool.EveryMinute(5)),
                JobWithType.Create(typeof(PLCountOccupancy), CronTool.EveryMinute(5)),
                JobWithType.Create(typeof(PLCountOccupancyTest), CronTool.EveryMinute(5)),
                JobWithType.Create(typeof(SiteHealthCheck), CronTool.EveryMinute(15)),
                JobWithType.Create(typeof(MagicMirrorRawDataAggregation), CronTool.EveryMinute(15)),
                JobWithType.Create(typeof(Testing), CronTool.EveryMinute(1)),
                JobWithType.Create(typeof(CountingHourlyAggregationJob), CronTool.AtTimeEveryHour(5)),
                JobWithType.Create(typeof(WifiAggregationJob), CronTool.AtTimeEveryHour(10)),
                JobWithType.Create(typeof(PullVCountData), CronTool.AtTimeEveryHour(15)),
                JobWithType.Create(typeof(SyncExceptionLogJob), CronTool.AtTimeEveryHour(20)),
                JobWithType.Create(typeof(BrickstreamCountingData), CronTool.AtTimeEveryHour(30)),
                JobWithType.Create(typeof(HealthCheckNotification), CronTool.AtTimeEveryHour(45)),
                JobWithType.Create(typeof(FolderMaintenanceJob), CronTool.AtTimeEveryDay(0, 30)),
                JobWithType.Create(typeof(CleanUpLogsJob), CronTool.AtTimeEveryDay(1)),
                JobWithType.Create(typeof(CleanUpWifiDataJob), CronTool.AtTimeEveryDay(1, 15)),
                JobWithType.Create(typeof(CleanUpCountingDataJob), CronTool.AtTimeEveryDay(1, 30)),
                JobWithType.Create(typeof(DailyMISCMaintenanceJob), CronTool.AtTimeEveryDay(2)),
                JobWithType.Create(typeof(UpgradeFirmware), CronTool.AtTimeEveryDay(2, 30)),
                JobWithType.Create(typeof(DatabaseBackupJob), CronTool.AtTimeEveryDay(3)),
                JobWithType.Create(typeof(DataMigration), CronTool.AtTimeEveryDay(4)),
                JobWithType.Create(typeof(DeleteHalfYearData), CronTool.AtTimeEveryDay(4, 30)),
                JobWithType.Create(typeof(PatchCounterAllocationHistoryData), CronTool.AtTimeEveryDay(5)),
                JobWithType.Create(typeof(PatchCounterWarranty), CronTool.AtTimeEveryDay(5, 10)),
                JobWithType.Create(typeof(PatchCompanyEmailOutpostServerJob), CronTool.AtTimeEveryDay(5, 20)),
                JobWithType.Create(typeof(PatchUsageTypeToCounterUsageConfigurationJob), CronTool.AtTimeEveryDay(5, 30)),
                JobWithType.Create(typeof(PatchUserSiteGroupLinkJob), CronTool.AtTimeEveryDay(5, 40)),
                JobWithType.Create(typeof(SyncProductDetailsJob), CronTool.AtTimeEveryDay(6)),
                JobWithType.Create(typeof(GenerateBillingSummaryJob), CronTool.AtDateTimeEveryMonth(1, 6, 30)),
            };
        }

        /// <summary>
        /// Every normal job by its name, with the job data that some of them need.
        /// </summary>
        public static Dictionary<string, JobWithType> GetInitJobDetailsInDict()
        {
            var jobs = GetNormalJobs();
            // The folder comes from the control panel config at the moment this method runs.
            jobs.Single(x => x.JobType == typeof(BrickstreamCountingData))
                .UsingParams("BrickstreamFolder", Utility.GetRCCPConfig("BrickstreamFolder"));
            // The firmware release config is fetched through SQLService and passed as a JSON
            // string, so it is read again on every call, including each call of
            // GetScheduledJobsToExecute.
            jobs.Single(x => x.JobType == typeof(UpgradeFirmware))
                .UsingParams("url", Utility.RCCPUrl)
                .UsingParams("counterFirmwareReleaseConfigJson", JsonConvert.SerializeObject(SQLService.GetUpgradeFirmwareConfigFromServerIdentification()));
            // A repeated JobName throws here rather than keeping one of the entries.
            return jobs.ToDictionary(x => x.JobName);
        }

        /// <summary>
        /// The normal jobs whose entry in the control file is active.
        /// </summary>
        public static List<JobWithType> GetScheduledJobsToExecute()
        {
            var jobs = GetInitJobDetailsInDict();
            // Jobs come out in the order of the control models. Inactive names and names not in
            // the list are skipped without error. A name listed twice as active yields the same
            // job twice.
            return SchedulerControlService.GetExistingJobActiveModels()
                .Where(x => x.Active && jobs.ContainsKey(x.JobName))
                .Select(x => jobs[x.JobName]).ToList();
        }

        public static List<SchedulerJob> GetSchedulerJobsModel()
        {
            // Takes GetNormalJobs directly, so every job is included whether active or not,
            // without the Brickstream and firmware data and without their config and database
            // reads.
            return GetNormalJobs().Select(x => x.GetSchedulerJob()).ToList();
        }
    }
}
