/*
 * Checks the SQL maintenance and reporting jobs. Each test seeds tables through StandIns.Sql,
 * starts the scheduler and fires a job by name. It then reads back table rows, written files,
 * recorded requests or the job's last log entry. The constructor clears the minute, hourly and
 * snapshot tables these tests count, so rows from an earlier test in the class do not add up. Logs
 * are looked up by a function name that differs from the job name; for example,
 * CountingHourlyAggregationJob logs under CountingHourlyAggregation.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Scheduler.Helper;
using Scheduler.Service;
using Xunit;

namespace Scheduler.Tests
{
    public class DatabaseJobTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;

        public DatabaseJobTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.SetServer(ControlPanelJobTests.OrdinaryServer);
            foreach (var table in new[] { "FFCameraMinuteValues", "FFShopperMinuteValues", "FFShopperHourlyValues", "TempDBActivityLogs" })
                standIns.Sql("delete from " + table);
        }

        /// <summary>
        /// count(*) is aliased as Total so it can be read by column name. The table argument may
        /// carry a where clause, as the camera-flag check below does.
        /// </summary>
        private int Count(string table) => Convert.ToInt32(standIns.Rows("select count(*) as Total from " + table)[0]["Total"]);

        /// <summary>
        /// Returns the most recent log entry written under that function name.
        /// </summary>
        private JToken LastLog(string function) => standIns.JobLogs(function).Last();

        [Fact]
        public void CountingHourlyAggregationJobSumsMinuteRowsIntoHourlyRows()
        {
            // Camera 1 sits in area 10 with both flags at 0, and its values are expected to also
            // roll up into that area.
            standIns.Sql("insert into FFCameras (ID, BranchId, AreaId, IsOutside, IsStaff) values (1, 1, 10, 0, 0)");
            // Midnight UTC minus 14 hours gives a whole hour of the previous UTC day, well in the
            // past.
            var hour = DateTime.UtcNow.Date.AddHours(-14);
            // Minutes 0, 15 and 59 all fall in the same hour, with ValueIn set to minute + 1 and
            // ValueOut 1 on each row.
            foreach (var minute in new[] { 0, 15, 59 })
                standIns.Sql("insert into FFCameraMinuteValues (CameraId, ValueTimestamp, ValueIn, ValueOut) values (1, @p0, @p1, 1)", hour.AddMinutes(minute), minute + 1);
            StandIns.Start();

            StandIns.Fire("CountingHourlyAggregationJob");

            var hourly = standIns.Rows("select ValueIn, ValueOut from FFCameraHourlyValues where CameraId = 1").Single();
            // The three minute rows sum to 1 + 16 + 60 = 77 in and three rows of 1 out, giving 3
            // out, in a single hourly row.
            Assert.Equal(1 + 16 + 60, hourly["ValueIn"]);
            Assert.Equal(3, hourly["ValueOut"]);
            Assert.Equal(77, standIns.Rows("select ValueIn from FFAreaHourlyValues where AreaId = 10").Single()["ValueIn"]);
            Assert.Equal("1 row(s) affected", (string)LastLog("CountingHourlyAggregation")["Message"]);
            // Besides its own log, the job is expected to record a successful staff aggregation.
            Assert.True(SpecializedLogService.GetSuccessDBJobLogs().ContainsKey("StaffHourlyAggregation"));
        }

        [Fact]
        public void WifiAggregationJobCountsDistinctDevicesPerHour()
        {
            var hour = DateTime.UtcNow.Date.AddHours(-10);
            // There are three minute rows but only two MAC addresses (aa twice, bb once), so the
            // hourly shopper count is 2, not 3.
            foreach (var (minute, device) in new[] { (1, "aa"), (2, "aa"), (3, "bb") })
                standIns.Sql("insert into FFShopperMinuteValues (BranchId, ZoneId, AreaId, ValueDateTime, MacAddress) values (4, 40, 400, @p0, @p1)", hour.AddMinutes(minute), device);
            StandIns.Start();

            StandIns.Fire("WifiAggregationJob");

            Assert.Equal(2, standIns.Rows("select ShopperCount from FFShopperHourlyValues where BranchId = 4").Single()["ShopperCount"]);
            Assert.Equal(2, standIns.Rows("select ShopperCount from FFAreaShopperHourlyValues where AreaId = 400").Single()["ShopperCount"]);
            Assert.True((bool)LastLog("CrossShopAggregation")["IsSuccessful"]);
        }

        [Fact]
        public void CleanUpLogsJobKeepsCriticalIncidentsLongerAndLocalExceptionsShorter()
        {
            var now = DateTime.UtcNow;
            // Only CRITICAL30 and INFO5 may survive. CRITICAL rows are kept at 30 days but not at
            // 70, and INFO rows at 5 days but not at 20.
            foreach (var (level, days) in new[] { ("CRITICAL", 30), ("CRITICAL", 70), ("INFO", 20), ("INFO", 5) })
                standIns.Sql("insert into IncidentLogs (LogLevel, Message, LogUploadedDateTime) values (@p0, @p1, @p2)", level, level + days, now.AddDays(-days));
            // A Local- exception goes at 2 days old, while Upload keeps its 2-day row and loses
            // the 4-day one.
            foreach (var (method, days) in new[] { ("Local-Upload", 2), ("Upload", 2), ("Upload", 4) })
                standIns.Sql("insert into ExceptionLogs (Method, Message, OccuredDateTime) values (@p0, @p1, @p2)", method, method + days, DateTime.Now.AddDays(-days));
            // These job log rows sit either side of a two-week line: 15 days goes and 13 days
            // stays.
            standIns.Sql("insert into DatabaseJobLogs (JobName, CompletedDateTime) values ('old', @p0)", now.AddDays(-15));
            standIns.Sql("insert into DatabaseJobLogs (JobName, CompletedDateTime) values ('recent', @p0)", now.AddDays(-13));
            StandIns.Start();

            StandIns.Fire("CleanUpLogsJob");

            Assert.Equal(new[] { "CRITICAL30", "INFO5" }, standIns.Rows("select Message from IncidentLogs order by ID").Select(x => (string)x["Message"]));
            Assert.Equal(new[] { "Upload2" }, standIns.Rows("select Message from ExceptionLogs order by ID").Select(x => (string)x["Message"]));
            Assert.Equal(new[] { "recent" }, standIns.Rows("select JobName from DatabaseJobLogs").Select(x => (string)x["JobName"]));
            // Five rows are deleted in all: CRITICAL70, INFO20, Local-Upload2, Upload4 and the old
            // job log.
            Assert.Equal("5 row(s) affected", (string)LastLog("CleanUpLogs")["Message"]);
        }

        [Fact]
        public void CleanUpWifiDataJobDeletesBatchAfterBatchUntilNothingOldIsLeft()
        {
            var old = DateTime.UtcNow.AddDays(-40).ToString("yyyy-MM-dd HH:mm:ss.fff");
            // Eleven inserts of 1000 rows each give branch ids 0 to 10999, all 40 days old. A
            // single SQL Server VALUES list takes at most 1000 rows, so the inserts are split.
            for (int batch = 0; batch < 11; batch++)
                standIns.Sql("insert into FFShopperHourlyValues (BranchId, ValueDateTime, ShopperCount) values " +
                    string.Join(",", Enumerable.Range(batch * 1000, 1000).Select(i => "(" + i + ", '" + old + "', 1)")));
            // This 10-day-old row with branch -1 must survive the cutoff.
            standIns.Sql("insert into FFShopperHourlyValues (BranchId, ValueDateTime, ShopperCount) values (-1, @p0, 1)", DateTime.UtcNow.AddDays(-10));
            StandIns.Start();

            StandIns.Fire("CleanUpWifiDataJob");

            Assert.Equal(new object[] { -1L }, standIns.Rows("select BranchId from FFShopperHourlyValues").Select(x => x["BranchId"]));
            // All 11000 old rows are reported, however many passes the deletion takes.
            Assert.Equal("11000 row(s) affected", (string)LastLog("CleanUpWifiData")["Message"]);
        }

        [Fact]
        public void CleanUpCountingDataJobCutsEachTableAtItsOwnAge()
        {
            var now = DateTime.UtcNow;
            // Each table gets one row just inside and one just outside its own limit (7/9, 9/11
            // and 29/31 days). CameraId is set to the age so the survivor can be read back.
            foreach (var days in new[] { 7, 9 })
                standIns.Sql("insert into FFCameraMinuteValues (CameraId, ValueTimestamp) values (@p0, @p1)", days, now.AddDays(-days));
            foreach (var days in new[] { 9, 11 })
                standIns.Sql("insert into FFCameraCustomerValueArchives (CameraId, ValueTimestamp) values (@p0, @p1)", days, now.AddDays(-days));
            foreach (var days in new[] { 29, 31 })
                standIns.Sql("insert into FFCounterCameraHCs (CameraId, DateTime) values (@p0, @p1)", days, now.AddDays(-days));
            StandIns.Start();

            StandIns.Fire("CleanUpCountingDataJob");

            Assert.Equal(new object[] { 7L }, standIns.Rows("select CameraId from FFCameraMinuteValues").Select(x => x["CameraId"]));
            Assert.Equal(new object[] { 9L }, standIns.Rows("select CameraId from FFCameraCustomerValueArchives").Select(x => x["CameraId"]));
            Assert.Equal(new object[] { 29L }, standIns.Rows("select CameraId from FFCounterCameraHCs").Select(x => x["CameraId"]));
        }

        [Fact]
        public void DailyMISCMaintenanceJobResetsCameraFlagsAndCutsTheAggregationStatus()
        {
            // Only camera 1 has a flag set, but afterwards no camera may have either flag on.
            standIns.Sql("insert into FFCameraSettings (CameraId, Recording, Softether) values (1, 1, 0)");
            standIns.Sql("insert into FFCameraSettings (CameraId, Recording, Softether) values (2, 0, 0)");
            // The job is expected to keep only the part of the status before the ✓ mark.
            standIns.Sql("update serverIdentifications set AggregationStatus = @p0", "Done✓2026-12-13");
            StandIns.Start();

            StandIns.Fire("DailyMISCMaintenanceJob");

            Assert.Equal(0, Count("FFCameraSettings where Recording != 0 or Softether != 0"));
            Assert.Equal("Done", standIns.Rows("select AggregationStatus from serverIdentifications")[0]["AggregationStatus"]);
            Assert.Equal("2 row(s) affected", (string)LastLog("DailyMISCMaintenance")["Message"]);
        }

        [Fact]
        public void TempDBActivityLogWritesASnapshotFileAndRow()
        {
            // The folder is removed first so Single sees only this run's CSV snapshot.
            Utility.DeleteDirectoryIfExists(Utility.LogDirectory + "TempDBLog");
            StandIns.Start();

            StandIns.Fire("TempDBActivityLog");

            Assert.Equal(1, Count("TempDBActivityLogs"));
            Assert.Single(Directory.GetFiles(Utility.LogDirectory + "TempDBLog", "TempDBActivity-*.csv"));
            Assert.True((bool)LastLog("InsertTempDbActivityLog")["IsSuccessful"]);
        }

        [Fact]
        public void TempDBActivityLogLocalWritesASnapshotOnlyFrom5120MB()
        {
            var folder = Utility.LogDirectory + "TempDBLogExceed20GB";
            Utility.DeleteDirectoryIfExists(folder);
            // This snapshot is 5119 MB, one below the threshold, and two minutes old.
            standIns.Sql("insert into TempDBActivityLogs (SnapShotTimestamp, SessionId, TempDBDataFileMB) values (@p0, 51, 5119)", DateTime.Now.AddMinutes(-2));
            StandIns.Start();

            StandIns.Fire("TempDBActivityLogLocal");
            // Nothing is written below 5120 MB. The folder must still exist, or Directory.GetFiles
            // would throw.
            Assert.Empty(Directory.GetFiles(folder));
            // This newer snapshot is exactly 5120 MB, and the file it produces is named starting
            // with that size.
            standIns.Sql("insert into TempDBActivityLogs (SnapShotTimestamp, SessionId, TempDBDataFileMB) values (@p0, 51, 5120)", DateTime.Now.AddMinutes(-1));
            StandIns.Fire("TempDBActivityLogLocal");

            Assert.StartsWith("5120-TempDBActivity-", Path.GetFileName(Directory.GetFiles(folder).Single()));
        }

        [Fact]
        public void SchedulerHeartBeatSendsTheDatabaseSizesToTheCentralServer()
        {
            StandIns.Start();

            StandIns.Fire("SchedulerHeartBeat");

            var beat = standIns.Received("18081", "SchedulerHeartBeat").Last();
            // The heartbeat carries the server GUID in its query and the database sizes in its
            // JSON body.
            Assert.Contains("serverguid=" + ControlPanelJobTests.OrdinaryServer, (string)beat["Query"]);
            var sizes = JObject.Parse((string)beat["Body"]);
            Assert.Contains(sizes["DatabaseFileSize"], x => (string)x["Database"] == "tempdb");
            Assert.True((long)sizes["DatabaseServerSize"][0]["Size_in_MB"] > 0);
        }

        [Fact]
        public void SyncExceptionLogJobSendsOneRowPerMethodTypeAndDay()
        {
            standIns.Sql("delete from ExceptionLogs");
            var now = DateTime.UtcNow;
            // All rows are from the last few minutes. The Local- row is expected to be left out
            // and the others grouped.
            foreach (var (method, type, minutes) in new[] { ("Upload", "IOException", 5), ("Upload", "IOException", 1), ("Upload", "TimeoutException", 1), ("Local-Upload", "IOException", 1) })
                standIns.Sql("insert into ExceptionLogs (Method, ExceptionType, OccuredDateTime) values (@p0, @p1, @p2)", method, type, now.AddMinutes(-minutes));
            StandIns.Start();

            StandIns.Fire("SyncExceptionLogJob");

            var rows = JArray.Parse((string)standIns.Received("18081", "CreateAllServerExceptionLog").Last()["Body"]);
            // The two Upload/IOException rows collapse into one row with ErrorCount 2.
            Assert.Equal(new[] { "Upload/IOException/2", "Upload/TimeoutException/1" },
                rows.Select(x => x["Method"] + "/" + x["ExceptionType"] + "/" + x["ErrorCount"]).OrderBy(x => x));
            Assert.All(rows, x => Assert.Equal(ControlPanelJobTests.OrdinaryServer, (string)x["ServerGUID"]));
        }

        [Fact]
        public void DatabaseBackupJobWritesItsScriptsThenFailsAtTheWindowsBatchFileAndCleansUp()
        {
            StandIns.Start();

            StandIns.Fire("DatabaseBackupJob");

            var log = LastLog("ServerBackup");
            Assert.False((bool)log["IsSuccessful"]);
            // The logged failure names the batch file, yet the script must already hold the bcp
            // exports. The failure therefore comes after the scripts are written.
            Assert.Contains("dbBackupTable.bat", (string)log["Message"]);
            var batch = File.ReadAllText(Utility.RCCPRoot() + @"RccpBackup\Tools\dbBackupTable.bat");
            Assert.Contains("bcp \"select * from dbo.ExceptionLogs\"", batch);
            Assert.Contains("bcp \"select * from dbo.serverIdentifications\"", batch);
            // Apart from folders ending in ZIP, no backup working folder may remain after the
            // failure.
            Assert.Empty(Directory.GetDirectories(Utility.RCCPRoot() + @"RccpBackup\DBBackup").Where(x => !x.EndsWith("ZIP")));
        }
    }
}
