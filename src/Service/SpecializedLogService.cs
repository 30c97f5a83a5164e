/*
 * Records job outcomes as uploaded database job logs and as JSON files under the log directory.
 * WriteDBLogDateTime is the entry point for a finished job: it posts the log to the RCCP API, then
 * writes a per-run file, a rolling 30-day history and a last-success timestamp. Each writer
 * catches its own errors into MiscLogs. Separate methods dump every trigger held by a Quartz
 * scheduler and merge last-scheduled times into one file.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Scheduler.DatabaseModel;
using Scheduler.Helper;
using Scheduler.Model;
using Quartz;
using Quartz.Impl.Matchers;
using Quartz.Util;
using Scheduler.Quartz;

#endregion

namespace Scheduler.Service
{
    public class SpecializedLogService
    {
        private const string LastSuccessLogFileName = "DBJobLastSuccess.json";
        private static readonly string JobLogDir = Utility.LogDirectory + @"JobLog\";
        private static readonly string SuccessLogFilePath = JobLogDir + LastSuccessLogFileName;
        private static readonly string LastScheduleDateTimePath = Utility.LogDirectory + @"JobLastScheduled.json";
        public static void WriteDBLogDateTime(string functionName, ResponseVM log)
        {
            // Every exception that reaches this level is swallowed, so logging does not fail the
            // caller. Each writer also wraps its work in its own try, so an error inside one
            // writer's try block does not stop the later writers.
            try
            {
                Utility.CreateMultipleDirectoryIfNotExists(JobLogDir);
                UploadDBJobLogToRCCP(functionName, log);
                WriteDBLogDateTimeSingle(functionName, log);
                WriteDBLogDateTimeFull(functionName, log);
                WriteDBLogDateTimeSuccess(functionName, log);
            }
            catch
            {
                // ignored
            }
        }
        private static void WriteDBLogDateTimeFull(string functionName, ResponseVM log)
        {

            // Captured before the try so that the catch can build the error log file name from it
            // plus "ErrorLog.txt".
            var logmethod = Utility.GetCurrentMethodName(1);
            try
            {
                var functionLogPath = JobLogDir + functionName + "Log.json";
                // A function's whole history lives in one file, named functionName plus
                // "Log.json". If the read yields null, a new list is started.
                List<ResponseVM> LogData = Utility.ReadJsonFromFile<List<ResponseVM>>(functionLogPath);
                if (LogData == null) LogData = new List<ResponseVM>();

                LogData.Add(log);
                // Keeps only entries dated within 30 days of UtcNow, including the new entry only
                // if its Date qualifies: an entry dated 31 days ago is removed, and one dated 29
                // days ago stays.
                LogData =
                    LogData.Where(x => x.Date >= DateTime.UtcNow.AddDays(-30))
                        .ToList();

                // Sorts newest first, so the file opens with the latest run.
                LogData = LogData.OrderByDescending(x => x.Date).ToList();

                Utility.WriteJson(functionLogPath, LogData);
            }
            catch (Exception ex)
            {
                Utility.WriteLog(ex.Message, logmethod + @"ErrorLog.txt", @"MiscLogs");
            }

        }
        private static void WriteDBLogDateTimeSingle(string functionName, ResponseVM log)
        {
            var logmethod = Utility.GetCurrentMethodName(1);
            try
            {
                var functionLogDir = JobLogDir + functionName + @"\";
                // Writes one file per run, named by UTC time to the second in the form
                // Log-yyyy-MM-dd-HH-mm-ss.json.
                var functionLogPath = functionLogDir + "Log-" + DateTime.UtcNow.ToString(@"yyyy-MM-dd-HH-mm-ss") + ".json";
                Utility.CreateMultipleDirectoryIfNotExists(functionLogDir);
                // Cleanup runs before the new file is written, so the file for this run is not
                // subject to it on the same call.
                Utility.CleanUpOldFileByDays(functionLogDir, 30, 0);
                Utility.WriteJson(functionLogPath, log);
            }
            catch (Exception ex)
            {
                Utility.WriteLog(ex.Message, logmethod + @"ErrorLog.txt", @"MiscLogs");
            }

        }
        private static void WriteDBLogDateTimeSuccess(string functionName, ResponseVM log)
        {
            var logmethod = Utility.GetCurrentMethodName(1);
            try
            {
                // Failed runs leave the previous success time unchanged.
                if (log.IsSuccessful)
                {
                    var success = GetSuccessDBJobLogs();
                    // Holds one entry per function name, overwritten on each success. The time is
                    // local (DateTime.Now), unlike the UTC stamps in the other logs.
                    success[functionName] = DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss");
                    Utility.WriteJson(SuccessLogFilePath, success);
                }
            }
            catch (Exception ex)
            {
                Utility.WriteLog(ex.Message, logmethod + @"ErrorLog.txt", @"MiscLogs");
            }

        }
        public static SchedulerMISCDictionary GetSuccessDBJobLogs()
        {
            // The file is created before it is read so that a first run has something to read. A
            // null result becomes an empty dictionary, so callers can index it directly.
            Utility.CreateFileIfNotExists(SuccessLogFilePath);
            SchedulerMISCDictionary success =
                Utility.ReadJsonFromFile<SchedulerMISCDictionary>(SuccessLogFilePath);
            if (success == null) success = new SchedulerMISCDictionary();
            return success;
        }
        private static ResponseVM UploadDBJobLogToRCCP(string functionName, ResponseVM log)
        {
            var logmethod = Utility.GetCurrentMethodName(1);
            var result = new ResponseVM();
            try
            {
                var jobLog = new DatabaseJobLog(functionName, log);
                // On the central server the local post is skipped and only the central post runs.
                if (Utility.ServerGUID != Constant.TORTELIOServerGUID)
                {
                    try
                    {
                        result = Utility.PostUsingAPICall<ResponseVM>(
                            Utility.RCCPUrl + @"/api/action/CreateDatabaseJobLog",
                            new List<DatabaseJobLog> { jobLog });
                    }
                    catch (Exception ex)
                    {
                        Utility.WriteLog(ex.Message, logmethod + @"ErrorLog.txt", @"MiscLogs");
                        result.ErrorMessage = ex.Message;
                    }
                }
                // The central post always runs, and its response becomes the returned result.
                result = Utility.PostUsingAPICall<ResponseVM>(
                    Utility.CentralRCCPUrl + @"/api/action/CreateDatabaseJobLog",
                    new List<DatabaseJobLog> { jobLog });

            }
            catch (Exception ex)
            {
                Utility.WriteLog(ex.Message, logmethod + @"ErrorLog.txt", @"MiscLogs");
                result.ErrorMessage = ex.Message;
            }

            return result;
        }
        public static void WriteAllQuartzJobLog(IScheduler scheduler)
        {
            // Each Quartz async call is blocked on with .Result, so this method runs
            // synchronously.
            var AllJobKeys = scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()).Result;
            var allJobScheduled = AllJobKeys.SelectMany(jobkey =>
            {
                var jobDetail = scheduler.GetJobDetail(jobkey).Result;
                IList<ITrigger> triggers = scheduler.GetTriggersOfJob(jobkey).Result.ToList();
                // Produces one entry per trigger: a job with two triggers appears twice, and a job
                // with none does not appear.
                return triggers.Select(jobTrigger =>
                {
                    // The job data is the key name after its first underscore: "ExportJob_12_34"
                    // gives "12_34", and a name with no underscore gives null.
                    var splitKey = jobkey.Name.Split('_').ToList();
                    splitKey.RemoveAt(0);
                    string jobData = splitKey.Count() > 0 ? VariableExtension.Join(splitKey, "_") : null;
                    string cron = null;
                    // Only cron triggers have an expression, so other trigger kinds are logged
                    // with a null cron.
                    if (jobTrigger is ICronTrigger)
                    {
                        var jobCronTrigger = (ICronTrigger)jobTrigger;
                        cron = jobCronTrigger.CronExpressionString;
                    }
                    return JobWithType.Create(jobDetail.JobType, cron, jobData);
                }).ToList();
            });
            Utility.WriteJson(Utility.LogDirectory + @"AllJobScheduled.json", allJobScheduled);
        }

        public static void WriteLastScheduledTime(SchedulerMISCDictionary<System.Nullable<DateTime>> JobNameAndDateTime)
        {
            SchedulerMISCDictionary<DateTime?> final;
            SchedulerMISCDictionary<DateTime?> currentLastScheduledTime = GetLastScheduledTime();
            // Merges into the existing file: keys passed in overwrite their old values, and other
            // jobs' times are kept. If the file reads as null, only the passed entries are
            // written.
            if (currentLastScheduledTime != null)
            {
                foreach (var scheduledTime in JobNameAndDateTime)
                {
                    currentLastScheduledTime[scheduledTime.Key] = scheduledTime.Value;
                }
                final = currentLastScheduledTime;
            }
            else
            {
                final = JobNameAndDateTime;
            }
            
            Utility.WriteJson(LastScheduleDateTimePath, final);
        }
        public static SchedulerMISCDictionary<DateTime?> GetLastScheduledTime()
        {
            // Returns whatever the reader yields, including null, which WriteLastScheduledTime
            // treats as having no previous data.
            return Utility.ReadJsonFromFile<SchedulerMISCDictionary<DateTime?>>(LastScheduleDateTimePath);
        }
    }
}
