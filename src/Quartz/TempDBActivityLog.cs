/*
 * Jobs that capture tempdb activity snapshots. TempDBActivityLog writes the rows from
 * GetTempDBActivityLog to a local semicolon-separated CSV, then runs InsertTempDBActivityLog
 * through PerformDBJob. TempDBActivityLogLocal writes the same snapshot only when the tempdb data
 * file is at least 5120 MB. Each job prunes its own folder under Utility.LogDirectory.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using System;
using System.Linq;

namespace Scheduler.Quartz
{
    public class TempDBActivityLog : IJob
    {
        private const string TempDBLogDirName = @"TempDBLog\";
        private static readonly string TempDBLogDir = Utility.LogDirectory + TempDBLogDirName;

        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            // The local CSV step catches its own errors, so the database insert still runs if that
            // step fails.
            InsertTempDbActivityLogToLocal();
            JobPerformService.PerformDBJob(InsertTempDbActivityLog);
        }

        public int InsertTempDbActivityLog()
        {
            return SQLService.ExecuteRCCPNonQuery("exec InsertTempDBActivityLog;");
        }

        public void InsertTempDbActivityLogToLocal()
        {
            try
            {
                // The local-time stamp is precise to the second, which keeps file names distinct
                // for runs at least a second apart.
                var fileName = "TempDBActivity-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".csv";
                var fileFullPath = TempDBLogDir + fileName;
                var rowList = SQLService.GetListFromRCCPQuery("exec GetTempDBActivityLog");

                Utility.WriteToFile(Utility.JsonToCSVString(rowList, ";"), fileFullPath);
                // Prunes this folder through CleanUpOldFileByDays with 30; the size-triggered
                // variant below passes 2.
                Utility.CleanUpOldFileByDays(TempDBLogDir, 30);
            }
            catch (Exception ex)
            {
                // Errors are logged to MiscLogs and swallowed rather than rethrown.
                Utility.WriteLog(Utility.ToJsonString(ex), "InsertTempDbActivityLogToLocal", "MiscLogs");
            }
        }
    }

    public class TempDBActivityLogLocal : IJob
    {
        private const string TempDBLogDirName = @"TempDBLogExceed20GB\";
        private static readonly string TempDBLogDir = Utility.LogDirectory + TempDBLogDirName;

        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformGeneralJob(InsertTempDbActivityLogToLocal);
        }

        public ResponseVM InsertTempDbActivityLogToLocal()
        {
            var dbSizeList = SQLService.GetDBFileSize();
            // Database names are trimmed and then compared case-sensitively with "tempdb".
            var tempDBFileSize = dbSizeList.FirstOrDefault(x => x.Database.Trim() == "tempdb"); //in MB

            // 5 * 1024 = 5120 MB. If no tempdb row is found the snapshot is skipped, but the
            // folder cleanup below still runs.
            if (tempDBFileSize != null && tempDBFileSize.DataFileMB >= (5 * 1024))
            {
                // The size comes first in the name, for example 6144-TempDBActivity-<stamp>.csv,
                // so large snapshots are easy to spot.
                var fileName = tempDBFileSize.DataFileMB.ToString() + "-TempDBActivity-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".csv";
                var fileFullPath = TempDBLogDir + fileName;
                var rowList = SQLService.GetListFromRCCPQuery("exec GetTempDBActivityLog");

                Utility.WriteToFile(Utility.JsonToCSVString(rowList, ";"), fileFullPath);
            }

            Utility.CleanUpOldFileByDays(TempDBLogDir, 2);

            return ResponseVM.CreateSuccess();
        }
    }
}
