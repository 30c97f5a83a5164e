using Quartz;
using System;
using System.Globalization;
using System.IO;

namespace Scheduler.Quartz
{
    class JobScheduler
    {
    }

    /// <summary>
    /// Removes all folders in Processed (Backup) that are more than 6 months old
    /// </summary>
    class DeleteHalfYearData : IJob
    {
        async System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context)
        {
            DirectoryInfo backupFolder = new DirectoryInfo(@"\brickstream-processed-backup\");
            //Remove data older than 6 month in Processed Backup
            if (backupFolder.Exists)
            {
                DirectoryInfo[] folders = backupFolder.GetDirectories();

                foreach (DirectoryInfo folder in folders)
                {
                    // Folder names must be a 12-character prefix followed by a yyyy-MM-dd date;
                    // only that date decides the age, not the folder's timestamps. Other folders
                    // are kept.
                    string trimmedStr = folder.Name.Length > 12 ? folder.Name.Remove(0, 12) : "";
                    DateTime date;
                    // Strictly older than six months before the local date, so a folder dated
                    // exactly six months back is kept until the next run.
                    if (DateTime.TryParseExact(trimmedStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) && date < DateTime.Today.AddMonths(-6))
                    {
                        try
                        {
                            // Recursive delete removes the folder with all its files; a failure is
                            // only logged and the loop moves on to the next folder.
                            Directory.Delete(folder.FullName, true);
                            Helper.Utility.WriteLog(folder.Name + " and all files are removed from backup brickstream directory", "BrickstreamCountingData", "MiscLogs");

                        }
                        catch
                        {
                            Helper.Utility.WriteLog(folder.Name + "directory is more than half year old but failed to remove from backup brickstream directory.", "BrickstreamCountingData", "MiscLogs");
                        }
                    }
                }
            }
            else
            {
                Helper.Utility.WriteLog("Backup Directory does not exist", "BrickstreamCountingData", "MiscLogs");
            }

        }
    }

    /// <summary>
    /// Removes files in the temporary download directory that are 2 days old and calls the house cleaning APIs
    /// </summary>
    public class FolderMaintenanceJob : IJob
    {
        async System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context)
        {
            Service.JobPerformService.PerformGeneralJob(HouseCleaning);
        }

        private Model.ResponseVM HouseCleaning()
        {
            //temporary solutions to subside overloading of files... after 2 days it will be deleted
            Helper.Utility.CleanUpOldFileByDays(Helper.Utility.TemporaryDownloadDirectory, daysKept: 2);

            //call the house keeping API
            return CleanUpModule();
        }

        /// <summary>
        /// Calling APIs for HouseCleaning Module
        /// </summary>
        private Model.ResponseVM CleanUpModule()
        {
            var houseCleaningSystemSetting = Service.SQLService.GetSystemSetting<DatabaseModel.HouseCleaningSetting>("HouseCleaningModule");

            bool finalResult = true;
            if (houseCleaningSystemSetting != null && houseCleaningSystemSetting.IsEnabled)
            {
                // Each URL is called in list order.
                foreach (var url in houseCleaningSystemSetting.HouseCleaningUrlList)
                {
                    // After the first failed call the remaining URLs are not called, and the
                    // result stays false. With the module disabled, missing or listing no URLs,
                    // the result is true.
                    finalResult =  (finalResult) ? Helper.Utility.GetFromAPICall(url) : finalResult;
                }
            }

            // The message reports NULL when the setting is missing, otherwise the IsEnabled flag.
            return new Model.ResponseVM(finalResult, "HouseCleaningModule is " + (houseCleaningSystemSetting == null ? "NULL" : houseCleaningSystemSetting.IsEnabled.ToString()));
        }

    }

    class GenerateBillingSummaryJob : IJob
    {
        async System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context)
        {
            Service.JobPerformService.PerformGeneralJobCentral(GenerateBillingSummary);
        }

        private Model.ResponseVM GenerateBillingSummary()
        {
            // previous month
            string uri = "http://partner.portal.example/api/action/GenerateBillingSummaryData?specificMonth=";
            DateTime dateTime = DateTime.UtcNow;
            // AddMonths clamps the day, so a run on the 31st after a 30-day month sends the 30th.
            // The time is UTC, not local.
            dateTime = dateTime.AddMonths(-1);

            if (Helper.Utility.GetFromAPICall(uri + dateTime.ToString("yyyy-MM-dd")))
                return Model.ResponseVM.CreateSuccess();
            else
                return Model.ResponseVM.CreateFail("Failed on Server Side");
        }
    }

    /// <summary>
    /// Calls the API that patches the counters' first allocation and warranty dates
    /// </summary>
    class PatchCounterWarranty : IJob
    {
        async System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context)
        {
            var jobName = GetType().Name;
            try
            {

                Helper.Utility.LogWriter(jobName, Helper.LogAction.PerformJob, null, null, null);

                // The call's result is ignored; only an exception is logged as a failure.
                Helper.Utility.GetFromAPICall(Helper.Utility.RCCPUrl + "/api/action/PatchCounterFirstAllocationAndWarrantyDate");

                Helper.Utility.LogWriter(jobName, Helper.LogAction.PerformJobCompleted, null, null, null);
            }
            catch (Exception ex)
            {
                Helper.Utility.LogWriter(jobName, Helper.LogAction.Exception, ex, null, null);
            }
        }
    }

}
