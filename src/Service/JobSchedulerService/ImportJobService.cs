/*
 * Turns each AutoImportSettings row into an ImportJob scheduled in UTC, choosing the cron
 * expression from the setting's frequency string. The resulting list is logged as JSON and, in
 * debug mode, replaced by an empty list so no imports are scheduled. Unlike the export, report and
 * alert services, it sets no IsUpdated flag.
 */
using System.Collections.Generic;
using System.Linq;
using Scheduler.DatabaseModel;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Quartz;

namespace Scheduler.Service.JobSchedulerService
{
    public class ImportJobService : JobSchedulerAbstract
    {
        private static readonly string ImportLogDir = Utility.LogDirectory + @"ImportLog\";
        private static readonly string ImportLogFilePath = ImportLogDir + ImportLogFileName;

        private const string ImportLogFileName = "ScheduledImport.json";

        public override System.Type TypeOfJob => typeof(ImportJob);

        

        public override List<JobWithType> GetJobs()
        {
            var result = SQLService.GetModelsFromRCCP<AutoImportSettings>();

            var jobs = result.Select(importSetting =>
            {

                var cron = "";
                // Matching is on exact, case-sensitive strings. A value such as "daily", or any
                // unexpected frequency, leaves cron as the empty string, and the setting is
                // filtered out below.
                switch (importSetting.frequency)
                {
                    case "Daily":
                        cron = CronTool.AtTimeEveryDay(importSetting.ImportDateTime.Hour, importSetting.ImportDateTime.Minute);
                        break;
                    case "Weekly":
                        cron = CronTool.AtTimeEveryWeek(importSetting.ImportDay.ParseToEnum<System.DayOfWeek>(), importSetting.ImportDateTime.Hour, importSetting.ImportDateTime.Minute);
                        break;
                    case "Hourly":
                        cron = CronTool.AtTimeEveryHour(importSetting.ImportDateTime.Minute);
                        break;
                    case "Monthly":
                        // Monthly imports run on day 1 of the month.
                        cron = CronTool.AtDateTimeEveryMonth(1, importSetting.ImportDateTime.Hour, importSetting.ImportDateTime.Minute);
                        break;
                }

                // The job name is ImportJob_CompanyId_ID, and the JobId parameter carries the setting
                // ID to the job.
                return JobWithType.Create(TypeOfJob, cron, importSetting.CompanyId + "_" + importSetting.ID, System.TimeZoneInfo.Utc).UsingParams("JobId", importSetting.ID);
            }).Where(x=>x.Schedule.IsNotNullOrWhiteSpace()).ToList();
            // The log is written before the debug check, so it records the computed jobs even when
            // none are returned.
            Utility.WriteJson(ImportLogFilePath, jobs);

            if (Utility.IsDebug())
            {
                jobs = new List<JobWithType>();
            }

            return jobs;
        }
    }
}
