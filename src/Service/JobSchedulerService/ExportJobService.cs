/*
 * Builds the Quartz export schedule from the AutoExportSettings rows. Each row becomes an
 * ExportJob with a UTC cron expression chosen by its frequency and a JobId parameter. The central
 * server also gets two fixed export jobs. The full list is written to a JSON log file before it is
 * returned, and in debug mode an empty list is returned so nothing is scheduled, although the log
 * still shows what would have been.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scheduler.DatabaseModel;
using Scheduler.EnumModel;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Quartz;

namespace Scheduler.Service.JobSchedulerService
{
    public class ExportJobService : JobSchedulerAbstract
    {
        private static readonly string ExportLogDir = Utility.LogDirectory + @"ExportLog\";
        private static readonly string ExportLogFilePath = ExportLogDir + ExportLogFileName;

        private const string ExportLogFileName = "ScheduledExport.json";

        public override Type TypeOfJob => typeof(ExportJob);

        public override List<JobWithType> GetJobs()
        {
            var result = SQLService.GetModelsFromRCCP<AutoExportSettings>();

            var jobs = result.Select(exportSetting =>
            {
                string cron;
                // Frequency is stored as an integer and compared against ExportReportFrequencyEnum
                // values. Any other value leaves the cron empty, and the Where filter below then
                // drops that setting.
                switch (exportSetting.Frequency)
                {
                    case (int)ExportReportFrequencyEnum.Daily:
                        cron = CronTool.AtTimeEveryDay(exportSetting.SendTime.Hour, exportSetting.SendTime.Minute);
                        break;
                    case (int)ExportReportFrequencyEnum.Weekly:
                        cron = CronTool.AtTimeEveryWeek(exportSetting.exportDay.ParseToEnum<DayOfWeek>(), exportSetting.SendTime.Hour, exportSetting.SendTime.Minute);

                        break;
                    case (int)ExportReportFrequencyEnum.Hourly:
                        cron = CronTool.AtTimeEveryHour(exportSetting.SendTime.Minute);
                        break;
                    case (int)ExportReportFrequencyEnum.Monthly:
                        // Monthly exports fire on day 1 of each month at the send time.
                        cron = CronTool.AtDateTimeEveryMonth(1, exportSetting.SendTime.Hour, exportSetting.SendTime.Minute);
                        break;
                    default:
                        cron = "";
                        break;
                }
                // The job name is ExportJob_CompanyId_ID, so WriteAllQuartzJobLog records
                // CompanyId_ID as the job data.
                var jobWithType = JobWithType.Create(TypeOfJob, cron, exportSetting.CompanyId + "_" + exportSetting.ID, TimeZoneInfo.Utc).UsingParams("JobId", exportSetting.ID);
                // Marks jobs whose setting changed in the last 15 minutes. An UpdatedDateTime of
                // 10:00 with UtcNow at 10:10 gives true, and with UtcNow at 10:20 gives false.
                jobWithType.IsUpdated = exportSetting.UpdatedDateTime.AddMinutes(15) >= DateTime.UtcNow;
                return jobWithType;
            }).Where(x => x.Schedule.IsNotNullOrWhiteSpace()).ToList();

            if (Utility.IsCentralServer)
            {
                // These two jobs are added after the empty-schedule filter and carry no JobId
                // parameter or explicit time zone.
                jobs.Add(JobWithType.Create(typeof(ElvitraExportJob), CronTool.AtTimeEveryHour(8, 0), "Elvitra"));
                jobs.Add(JobWithType.Create(typeof(LannozoExportJob), CronTool.AtTimeEveryHour(8, 0), "Lannozo"));
            }

            Utility.WriteJson(ExportLogFilePath, jobs);

            if(Utility.IsDebug())
            {
                jobs = new List<JobWithType>();
            }

            return jobs;
        }
    }
}
