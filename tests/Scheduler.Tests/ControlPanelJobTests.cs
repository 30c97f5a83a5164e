/*
 * Drives jobs through the program's scheduler on an ordinary server, using the shared StandIns
 * fixture, and checks what reached the control panel on port 18080, the central API and the
 * portal. Each test seeds database rows, files or failing actions before StandIns.Start, fires
 * jobs by name, and then inspects recorded calls, job log rows, files on disk or table contents.
 * Because the fixture lives for the whole class, assertions read the newest log entry or look for
 * a matching call rather than expecting a single one, except where the seeded ids make the job's
 * entries unique.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Scheduler.DatabaseModel;
using Scheduler.Helper;
using Scheduler.Service;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>
    /// Jobs that call the control panel, the data services and the central server, fired by the
    /// program's scheduler on an ordinary server.
    /// </summary>
    public class ControlPanelJobTests : IClassFixture<StandIns>
    {
        /// <summary>
        /// Any GUID other than the central server's makes the central-only jobs skip their work, as
        /// CentralOnlyJobsDoNothingOnAnOrdinaryServer checks.
        /// </summary>
        public const string OrdinaryServer = "7C1F3A52-9D4E-4B8A-A6F0-2E5D8C9B1A30";
        private readonly StandIns standIns;

        public ControlPanelJobTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.SetServer(OrdinaryServer);
        }

        /// <summary>
        /// Each row names the job to fire, the action it must reach on port 18080, and the function
        /// whose newest job log must be a success.
        /// </summary>
        [Theory]
        [InlineData("HealthCheckNotification", "CounterHealthCheckNotification", "TriggerHealthCheckNotificationAPI")]
        [InlineData("MagicMirrorRawDataAggregation", "AggregateMagicMirrorEventLog", "TriggerMagicMirrorRawDataAggregationAPI")]
        [InlineData("PLCountOccupancy", "ProcessBranchStaffOccupancyPLCount", "PopulateStaffPLCount")]
        [InlineData("SiteHealthCheck", "ProcessMetricHealthCheckData", "TriggerSiteHealthCheckArea")]
        [InlineData("DataMigration", "MigrateVisitorCapacity", "VisitorCapacityDataMigrate")]
        [InlineData("PatchCompanyEmailOutpostServerJob", "PatchCompanyEmailOutpostServer", "PerformPatchCompanyEmailOutpostServerJob")]
        [InlineData("PatchUsageTypeToCounterUsageConfigurationJob", "PatchUsageTypeToCounterUsageConfiguration", "PerformPatchUsageTypeToCounterUsageConfigurationJob")]
        [InlineData("PatchUserSiteGroupLinkJob", "PatchUserSiteGroupLink", "PerformPatchUserSiteGroupLinkJob")]
        public void AJobCallsItsActionAndLogsTheSuccess(string job, string action, string function)
        {
            StandIns.Start();

            StandIns.Fire(job);

            Assert.NotEmpty(standIns.Received("18080", action));
            // Last rather than Single, since the shared fixture may hold log rows from earlier
            // tests for the same function.
            Assert.True((bool)standIns.JobLogs(function).Last()["IsSuccessful"]);
        }

        [Fact]
        public void PatchCounterAllocationHistoryDataAndPatchCounterWarrantyCallTheirActions()
        {
            StandIns.Start();

            StandIns.Fire("PatchCounterAllocationHistoryData");
            StandIns.Fire("PatchCounterWarranty");

            Assert.NotEmpty(standIns.Received("18080", "PatchDalvitorCountersFirstAllocation"));
            Assert.NotEmpty(standIns.Received("18080", "PatchCounterAllocationHistoryData"));
            Assert.NotEmpty(standIns.Received("18080", "PatchCounterFirstAllocationAndWarrantyDate"));
            // Success for PatchCounterWarranty is shown by a marker file under the bin directory
            // rather than by a job log row.
            Assert.True(File.Exists(Utility.SchedulerBinDirectory() + @"FunctionLog\PatchCounterWarranty-success.txt"));
        }

        [Fact]
        public void UpgradeFirmwareAsksThePortalWithTheServersFirmwareConfig()
        {
            StandIns.Start();

            StandIns.Fire("UpgradeFirmware");

            // The firmware call may arrive after Fire returns, so WaitFor polls until it is
            // recorded.
            var call = WaitFor(() => standIns.Received("18080", "firmwareAutomation").FirstOrDefault());
            Assert.Equal("upgradeCount=3&isBetaRelease=False&counterCameraType=Gen4&serverAddress=127.0.0.1", (string)call["Query"]);
        }

        [Fact]
        public void FolderMaintenanceJobCleansTheDownloadFolderAndStopsCallingAfterTheFirstFailure()
        {
            var oldFile = Utility.TemporaryDownloadDirectory + "old.txt";
            Utility.WriteToFile("old", oldFile);
            // The file's last write is set three days back so that the job treats it as old and
            // deletes it.
            File.SetLastWriteTimeUtc(oldFile, DateTime.UtcNow.AddDays(-3));
            standIns.Sql("insert into SystemSettings (SettingName, SettingValue) values ('HouseCleaningModule', @p0)",
                "{\"IsEnabled\":true,\"HouseCleaningUrlList\":[\"http://127.0.0.1:18080/HouseCleaning/Exports\",\"http://127.0.0.1:18080/NoSuchModule/Clean\",\"http://127.0.0.1:18080/HouseCleaning/Reports\"]}");
            StandIns.Start();

            StandIns.Fire("FolderMaintenanceJob");

            Assert.False(File.Exists(oldFile));
            Assert.Single(standIns.Received("18080", "HouseCleaning"));
            Assert.False((bool)standIns.JobLogs("HouseCleaning").Last()["IsSuccessful"]);
        }

        [Fact]
        public void CentralOnlyJobsDoNothingOnAnOrdinaryServer()
        {
            StandIns.Start();

            StandIns.Fire("SyncProductDetailsJob");
            StandIns.Fire("GenerateBillingSummaryJob");

            Assert.Empty(standIns.Received("18080", "SyncProductDetails"));
            Assert.Empty(standIns.Received("partner.portal.example", "GenerateBillingSummaryData"));
        }

        [Fact]
        public void ExtraJobsTriggerTheirRowsOnTheControlPanel()
        {
            var now = DateTime.UtcNow;
            // ID 1 with CompanyId 5 becomes job ExportJob_5_1 and ImportJob_5_1, and
            // ScheduledEmails ID 2 becomes ScheduledReportJob_2. Each job sends its row's id as
            // the query.
            standIns.Sql("insert into AutoExportSettings (ID, CompanyId, Frequency, SendTime, UpdatedDateTime) values (1, 5, 0, @p0, @p0)", now);
            standIns.Sql("insert into AutoImportSettings (ID, CompanyId, frequency, ImportDateTime) values (1, 5, 'Daily', @p0)", now);
            standIns.Sql("insert into ScheduledEmails (ID, SendTime, Date_Changed, Active) values (2, @p0, @p0, 1)", now);
            StandIns.Start();

            StandIns.Fire("ExportJob_5_1");
            StandIns.Fire("ImportJob_5_1");
            StandIns.Fire("ScheduledReportJob_2");

            Assert.Contains(standIns.Received("18080", "TriggerExport"), x => (string)x["Query"] == "id=1");
            Assert.Contains(standIns.Received("18080", "TriggerImport"), x => (string)x["Query"] == "id=1");
            Assert.Contains(standIns.Received("18080", "TriggerSendEmailReport"), x => (string)x["Query"] == "id=2");
            Assert.True((bool)standIns.JobLogs("Export_ExportJob_5_1").Single()["IsSuccessful"]);
            // A scheduled report's success is shown by a marker file named after the job, not by a
            // job log row.
            Assert.True(File.Exists(Utility.SchedulerBinDirectory() + @"Log\ScheduledReportsLog\Report_ScheduledReportJob_2-success.txt"));
        }

        [Fact]
        public void AFailedExportIsRethrownOffTheCentralServer()
        {
            standIns.Sql("insert into AutoExportSettings (ID, CompanyId, Frequency, SendTime, UpdatedDateTime) values (3, 5, 0, @p0, @p0)", DateTime.UtcNow);
            // Failing TriggerExport on an ordinary server must not fall back to the central API.
            // The error is rethrown, so the log records a failure whose message carries the 500
            // status.
            standIns.FailActions("TriggerExport");
            StandIns.Start();

            StandIns.Fire("ExportJob_5_3");

            Assert.Empty(standIns.Received("api.central.example", "TriggerExport"));
            var log = standIns.JobLogs("Export_ExportJob_5_3").Single();
            Assert.False((bool)log["IsSuccessful"]);
            Assert.Contains("500", (string)log["Message"]);
        }

        [Fact]
        public void ThresholdAlertJobKeepsThePreviousValueOnlyAfterASuccess()
        {
            standIns.Sql("insert into NotificationTriggers (Id, Type, IsActive, UpdatedDateTime) values (1, 'OccupancyThreshold', 1, @p0)", DateTime.UtcNow);
            StandIns.Start();

            StandIns.Fire("ThresholdAlertJob_1");
            StandIns.Fire("ThresholdAlertJob_1");
            // Trace: the two successful calls send previousVal 0 and then 5 and move it on to 10.
            // This third call fails and leaves 10 in place, so the fourth call sends 10 again.
            standIns.FailActions("TriggerThresholdAlert");
            StandIns.Fire("ThresholdAlertJob_1");
            // Calling FailActions with no arguments clears the failures set above, so the fourth
            // fire succeeds.
            standIns.FailActions();
            StandIns.Fire("ThresholdAlertJob_1");

            var sent = standIns.Received("18080", "TriggerThresholdAlert").Select(x => (string)x["Query"]);
            Assert.Equal(new[] { "id=1&previousVal=0", "id=1&previousVal=5", "id=1&previousVal=10", "id=1&previousVal=10" }, sent);
        }

        [Fact]
        public void PLCountOccupancyTestTurnedOnWritesBackEachBranchAndGoesOnPastAFailingOne()
        {
            var yesterday = DateTime.Today.AddDays(-1);
            standIns.Sql("insert into SystemSettings (SettingName, SettingValue) values ('Data_Manager_API_Server', 'http://127.0.0.1:18080')");
            foreach (var branch in new[] { 1, 2, 3 })
            {
                standIns.Sql("insert into FFBranchMinuteOccupancyValues (BranchId, ValueDateTime, PreCountOccupancy, PLCountOccupancy) values (@p0, @p1, -4, 0)", branch, yesterday.AddHours(9));
                // Each branch gets a 9:00 row with pre-count -4 and a 10:00 row with pre-count 12,
                // both starting with PLCountOccupancy 0.
                standIns.Sql("insert into FFBranchMinuteOccupancyValues (BranchId, ValueDateTime, PreCountOccupancy, PLCountOccupancy) values (@p0, @p1, 12, 0)", branch, yesterday.AddHours(10));
            }
            standIns.FailActions("PythonProcessing?branchId=2");
            StandIns.Start();
            // The test job is not scheduled at start. It is switched on through the control
            // service, and UpdateQuartzScheduler is fired so the scheduler picks up the change.
            Assert.False(StandIns.Scheduler.CheckExists(new global::Quartz.JobKey("PLCountOccupancyTest", "PLCountOccupancyTest")).Result);

            var control = SchedulerControlService.GetExistingJobActiveModels();
            control.Single(x => x.JobName == "PLCountOccupancyTest").Active = true;
            SchedulerControlService.UpdateJobActiveModel(control);
            StandIns.Fire("UpdateQuartzScheduler");
            StandIns.Fire("PLCountOccupancyTest");

            var values = standIns.Rows("select BranchId, PLCountOccupancy from FFBranchMinuteOccupancyValues order by BranchId, ValueDateTime")
                .Select(x => x["BranchId"] + ":" + x["PLCountOccupancy"]);
            // Branches 1 and 3 are written back as 0 and 12. Branch 2, whose call fails, keeps 0
            // and 0, and the job still goes on to branch 3.
            Assert.Equal(new[] { "1:0", "1:12", "2:0", "2:0", "3:0", "3:12" }, values);
            Assert.Contains("2 failed", (string)standIns.JobLogs("PopulatePLCountTest").Last()["Message"]);
        }

        /// <summary>
        /// Calls read up to 100 times, 100 ms apart (about ten seconds in all), and returns the
        /// first non-null value, or null if none appears.
        /// </summary>
        public static T WaitFor<T>(Func<T> read) where T : class
        {
            for (int i = 0; i < 100; i++)
            {
                var value = read();
                if (value != null)
                    return value;
                System.Threading.Thread.Sleep(100);
            }
            return null;
        }
    }
}
