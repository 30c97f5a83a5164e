/*
 * Runs the counter-data jobs end to end and checks what they leave behind. Each test stages .dat
 * files, a missing-data log or a credentials file on disk. It then starts the scheduler through
 * the shared StandIns fixture and fires one job by name. Afterwards it checks the requests
 * StandIns recorded, the files left on disk and the log contents. The constructor wipes the
 * folders and logs these jobs write, because the fixture and the file system outlive a single
 * test. Both failure tests switch on failing actions with FailActions and reset them in a finally
 * block, so later tests see ordinary responses.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Scheduler.Helper;
using Scheduler.Quartz;
using Scheduler.Service;
using Xunit;

namespace Scheduler.Tests
{
    public class CounterDataJobTests : IClassFixture<StandIns>
    {
        /// <summary>
        /// This is a rooted path, so on Windows it resolves against the root of the current drive,
        /// not the working directory. The tests expect archived files in a dated subfolder named
        /// brickstream-yyyy-MM-dd below it.
        /// </summary>
        private const string BackupFolder = @"\brickstream-processed-backup\";
        /// <summary>
        /// This is the queue of hours still to pull, one key|yyyy-MM-dd HH:mm:ss row per line. As
        /// the tests write and read it, the key is a company name, a serial suffix or all.
        /// </summary>
        private static readonly string MissingLog = Utility.LogDirectory + "VCountMissingDataLog.txt";
        private readonly StandIns standIns;

        /// <summary>
        /// xUnit builds a new instance for each test but shares the StandIns fixture across the
        /// class. Every test therefore starts by resetting the server, the recorded requests and
        /// each file the jobs may have left behind.
        /// </summary>
        public CounterDataJobTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.SetServer(ControlPanelJobTests.OrdinaryServer);
            standIns.Forget();
            Utility.DeleteDirectoryIfExists(BackupFolder);
            Utility.DeleteDirectoryIfExists("Brickstream");
            Utility.DeleteFileIfExists(MissingLog);
            Utility.DeleteFileIfExists(Utility.LogDirectory + "secondMissingDataLog.txt");
            // The folder is created first because Directory.GetFiles throws on a missing folder.
            // Old PullVCountData logs are removed so that Single and the last-write-time test
            // below see only this test's files.
            Directory.CreateDirectory(Utility.LogDirectory + "MiscLogs");
            foreach (var log in Directory.GetFiles(Utility.LogDirectory + "MiscLogs", "PullVCountData*"))
                File.Delete(log);
            // The overwrite restores the credentials file that earlier tests edit or replace with
            // an empty array.
            File.Copy(Path.Combine(StandIns.Stubs, "Http", "data", "credentials.json"), Path.Combine(standIns.HttpData, "credentials.json"), true);
        }

        /// <summary>
        /// Each reading becomes a line with six fixed leading fields followed by the caller's
        /// time|in|out, so the timestamp is the seventh pipe-separated field.
        /// </summary>
        private static void WriteDat(string path, params string[] readings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, readings.Select(x => "1|Site|Door|Line|0|0|" + x));
        }

        [Fact]
        public void BrickstreamCountingDataUploadsHourlyCountsPerSerialAndArchivesTheFiles()
        {
            // Two files carry serial 00-1B-2C-3D-4E-5F and both hold a 10:00 reading for the same
            // day, so they have to end up in a single upload for that serial.
            WriteDat(@"Brickstream/Brickstream.Counts.2026.12.13.00-1B-2C-3D-4E-5F.dat", "12/13/2026 10:00:00|5|3", "12/13/2026 10:15:00|9|9", "12/13/2026 11:00:00|7|2");
            WriteDat(@"Brickstream/Brickstream.Counts.2026.12.14.00-1B-2C-3D-4E-5F.dat", "12/13/2026 10:00:00|8|1");
            // This file sits in a subfolder, so the scan must descend below Brickstream.
            WriteDat(@"Brickstream/site2/Brickstream.Counts.2026.12.13.00-AA-11-BB-22-CC.dat", "12/13/2026 09:00:00|4|4");
            // These dashed names have no dot-separated serial field and must be left untouched.
            WriteDat(@"Brickstream/Brickstream-Counts-2026-12-13.dat", "12/13/2026 10:00:00|1|1");
            WriteDat(@"Brickstream/site2/Brickstream-Counts-2026-12-13.dat", "12/13/2026 10:00:00|1|1");
            StandIns.Start();

            StandIns.Fire("BrickstreamCountingData");

            // The lambda returns null until exactly two uploads have been recorded, one per
            // serial, so WaitFor keeps polling instead of reading once.
            var uploads = ControlPanelJobTests.WaitFor(() => standIns.Received("portal.example", "UploadCountingHourlyBrickstream") is var r && r.Count == 2 ? r : null);
            // Each upload's query string is mapped to its rows, rendered as sortable time plus
            // in/out, so the serial picks which expectation applies.
            var counts = uploads.ToDictionary(x => (string)x["Query"], x => JObject.Parse((string)x["Body"])["data"].Select(p => ((DateTime)p["LocalTime"]).ToString("s") + " " + p["invalue"] + "/" + p["outvalue"]).ToArray());
            // The serial comes from the file name with its dashes dropped. There is one row per
            // hour, so the 10:15 reading adds no row of its own and the 10:00 readings of both
            // files come out as a single 8/3 row.
            Assert.Equal(new[] { "2026-12-13T10:00:00 8/3", "2026-12-13T11:00:00 7/2" }, counts["serial=001B2C3D4E5F"]);
            Assert.Equal(new[] { "2026-12-13T09:00:00 4/4" }, counts["serial=00AA11BB22CC"]);
            // Every file that has a serial, including the one from site2, is archived flat into
            // one dated folder with -processed appended.
            var archived = Directory.GetFiles(BackupFolder + "brickstream-" + DateTime.Now.ToString("yyyy-MM-dd")).Select(Path.GetFileName).OrderBy(x => x);
            Assert.Equal(new[] { "Brickstream.Counts.2026.12.13.00-1B-2C-3D-4E-5F.dat-processed", "Brickstream.Counts.2026.12.13.00-AA-11-BB-22-CC.dat-processed", "Brickstream.Counts.2026.12.14.00-1B-2C-3D-4E-5F.dat-processed" }, archived);
            // Names with fewer than six dot fields carry no serial and stay where they are.
            Assert.Equal(new[] { "Brickstream-Counts-2026-12-13.dat", "site2" }, Directory.GetFileSystemEntries("Brickstream").Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public void BrickstreamCountingDataKeepsTheFilesOfAFailedUploadForTheNextRun()
        {
            WriteDat(@"Brickstream/Brickstream.Counts.2026.12.13.00-1B-2C-3D-4E-5F.dat", "12/13/2026 10:00:00|5|3");
            WriteDat(@"Brickstream/site2/Brickstream.Counts.2026.12.13.00-AA-11-BB-22-CC.dat", "12/13/2026 09:00:00|4|4");
            // Only the upload action fails, so the test checks that the files stay in place for
            // the next run to send again.
            standIns.FailActions("UploadCountingHourlyBrickstream");
            StandIns.Start();
            try
            {
                StandIns.Fire("BrickstreamCountingData");
            }
            finally
            {
                // The reset runs in finally so that a throwing Fire cannot leave the failure
                // switched on for other tests sharing the fixture.
                standIns.FailActions();
            }

            // Directory.GetFiles throws on a missing folder, and the constructor deleted the whole
            // backup tree. This line therefore also requires the job to create the dated folder
            // even though its upload failed.
            Assert.Empty(Directory.GetFiles(BackupFolder + "brickstream-" + DateTime.Now.ToString("yyyy-MM-dd")));
            Assert.True(File.Exists(@"Brickstream/Brickstream.Counts.2026.12.13.00-1B-2C-3D-4E-5F.dat"));
            Assert.True(File.Exists(@"Brickstream/site2/Brickstream.Counts.2026.12.13.00-AA-11-BB-22-CC.dat"));
        }

        [Fact]
        public void DeleteHalfYearDataRemovesBackupFoldersOlderThanSixMonths()
        {
            // This folder is one day past the six-month cutoff and holds a file, so removing it
            // has to be recursive.
            var old = "brickstream-" + DateTime.Today.AddMonths(-6).AddDays(-1).ToString("yyyy-MM-dd");
            // This folder is five months old, inside the window, and empty, so emptiness alone is
            // not what gets a folder removed.
            var recent = "brickstream-" + DateTime.Today.AddMonths(-5).ToString("yyyy-MM-dd");
            Directory.CreateDirectory(BackupFolder + old);
            File.WriteAllText(BackupFolder + old + @"\a.dat-processed", "");
            Directory.CreateDirectory(BackupFolder + recent);
            StandIns.Start();

            StandIns.Fire("DeleteHalfYearData");

            Assert.Equal(new[] { recent }, Directory.GetDirectories(BackupFolder).Select(Path.GetFileName));
        }

        [Fact]
        public void PullVCountDataUploadsEachCompanysFinishedHourAndLogsAFailedCredentialForRetry()
        {
            var credentials = JArray.Parse(File.ReadAllText(Path.Combine(standIns.HttpData, "credentials.json")));
            // The second credential's password is changed so that company's login fails while the
            // first company still succeeds.
            credentials[1]["VCountPassword"] = "changed at V-Count";
            File.WriteAllText(Path.Combine(standIns.HttpData, "credentials.json"), credentials.ToString());
            // The gap is today at four hours before the current hour. When the current hour is
            // below four, the negative hour count lands on yesterday.
            var gap = DateTime.Today.AddHours(DateTime.Now.Hour - 4).ToString("yyyy-MM-dd HH:mm:ss");
            // A first run recovers nothing: GLOBEX fails for both its hours.
            File.WriteAllText(MissingLog, "GLOBEX|" + gap + "\r\n");
            StandIns.Start();
            // The first run fails for the changed credential. Forget then drops what was recorded,
            // so the assertions see only the second run.
            StandIns.Fire("PullVCountData");
            standIns.Forget();
            // The second run gets an all row for the same gap hour instead of a row keyed by
            // company.
            File.WriteAllText(MissingLog, "all|" + gap + "\r\n");

            StandIns.Fire("PullVCountData");

            // ACME's finished hour, then its gap hour.
            var serials = standIns.Received("18080", "UploadCountingHourlyVCount").Select(x => (string)x["Query"]).ToArray();
            // The short serials come back padded the way PadSerial pads them, for example 12345
            // becomes 000000a12345.
            Assert.Equal(new[] { "serial=000000a12345", "serial=000000a23456", "serial=000000a12345", "serial=000000a23456" }, serials);
            // The failing company's own finished hour is queued first, at the top of the hour the
            // run happened in.
            Assert.StartsWith("GLOBEX|" + DateTime.Now.ToString("yyyy-MM-dd HH:00:00"), File.ReadAllText(MissingLog));
            // The all row failed for only one company, so it is requeued under that company's
            // name, exactly once.
            Assert.Single(File.ReadAllLines(MissingLog), "GLOBEX|" + gap);
            // Single also requires that both runs together leave exactly one PullVCountData log
            // file.
            Assert.Contains("2nd Error at retrieving hourly data for: GLOBEX", File.ReadAllText(Directory.GetFiles(Utility.LogDirectory + "MiscLogs", "PullVCountData*").Single()));
        }

        [Fact]
        public void PullVCountDataRetriesLoggedCompaniesSerialsAndGaps()
        {
            // This is the top of the current hour, and every queued row below is an offset from
            // it.
            var hour = DateTime.Today.AddHours(DateTime.Now.Hour);
            var gapDay = DateTime.Today.AddDays(-10);
            // The rows cover each key kind: a company name, a serial suffix and all. Two more all
            // rows fall on consecutive hours of a day ten days back.
            File.WriteAllText(MissingLog, "ACME|" + hour.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss") + "\r\n34567|" + hour.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss") + "\r\nall|" + hour.AddHours(-4).ToString("yyyy-MM-dd HH:mm:ss")
                + "\r\nall|" + gapDay.AddHours(16).ToString("yyyy-MM-dd HH:mm:ss") + "\r\nall|" + gapDay.AddHours(17).ToString("yyyy-MM-dd HH:mm:ss") + "\r\n");
            StandIns.Start();

            StandIns.Fire("PullVCountData");

            // Each upload is rendered as its serial query plus the LocalTime of the first row in
            // its body, which for this action is a bare JSON array.
            var uploads = standIns.Received("18080", "UploadCountingHourlyVCount")
                .Select(x => (string)x["Query"] + " " + ((DateTime)JArray.Parse((string)x["Body"])[0]["LocalTime"]).ToString("s")).ToList();
            // The expected hour is found by converting the queued server hour to the company's
            // zone and stepping back one hour. For example, a server hour that is 15:00 in
            // Singapore expects the 14:00 hour, the one that had just finished.
            string CompanyHour(DateTime serverHour, string zone) => TimeZoneInfo.ConvertTime(serverHour, TimeZoneInfo.FindSystemTimeZoneById(zone)).AddHours(-1).ToString("s");
            Assert.Contains("serial=000000a12345 " + CompanyHour(hour.AddHours(-2), "Europe/London"), uploads);
            Assert.Contains("serial=000000a23456 " + CompanyHour(hour.AddHours(-2), "Europe/London"), uploads);
            // A row keyed by 34567 pulls only the serial ending in those digits.
            Assert.Contains("serial=000000a34567 " + CompanyHour(hour.AddHours(-3), "Asia/Singapore"), uploads);
            // A gap hour is pulled as the company's own finished hour, from the company's own day:
            // 16:00 and 17:00 here are 23:00 and 00:00 of two days in Singapore.
            foreach (var gap in new[] { hour.AddHours(-4), gapDay.AddHours(16), gapDay.AddHours(17) })
                Assert.Contains("serial=000000a34567 " + CompanyHour(gap, "Asia/Singapore"), uploads);
            // Every retry succeeded, so nothing is written back and the queue ends empty.
            Assert.Equal("", File.ReadAllText(MissingLog));
        }

        [Fact]
        public void PullVCountDataRequeuesAFailedRetryOnceUnderTheHourItCameFrom()
        {
            var hour = DateTime.Today.AddHours(DateTime.Now.Hour);
            // 99999 is a serial suffix that matches none of the configured devices.
            File.WriteAllText(MissingLog, "ACME|" + hour.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss") + "\r\n99999|" + hour.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss") + "\r\n");
            // The failure key includes the query, so only uploads for that one serial fail.
            standIns.FailActions("UploadCountingHourlyVCount?serial=000000a12345");
            StandIns.Start();
            try
            {
                StandIns.Fire("PullVCountData");
            }
            finally
            {
                standIns.FailActions();
            }

            // An unknown serial is queued once; a failed upload keeps the hour it was retried for.
            var expected = new[] { "12345|" + hour.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss"), "12345|" + hour.ToString("yyyy-MM-dd HH:mm:ss"), "99999|" + hour.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss") };
            // Blank lines are dropped before comparing. The 12345 row at the current hour comes
            // from the run's own pull of the finished hour, which failed for that serial.
            Assert.Equal(expected, File.ReadAllLines(MissingLog).Where(x => x != "").OrderBy(x => x));
        }

        [Fact]
        public void PullVCountDataQueuesEveryHourOfAGapLongerThanTwoHoursAsAllRows()
        {
            // After the constructor's cleanup this is the only PullVCountData log. Its last write
            // time, five hours back, stands for the previous run.
            var lastRun = Utility.LogDirectory + @"MiscLogs\PullVCountData-earlier.txt";
            File.WriteAllText(lastRun, "");
            File.SetLastWriteTime(lastRun, DateTime.Now.AddHours(-5));
            // An empty credentials array means no company is pulled, so only the queued gap rows
            // matter here.
            File.WriteAllText(Path.Combine(standIns.HttpData, "credentials.json"), "[]");
            StandIns.Start();

            StandIns.Fire("PullVCountData");

            var queued = File.ReadAllLines(MissingLog).Where(x => x.StartsWith("all|")).ToList();
            // For example, at 14:30 the old log dates from 09:30, so the first missing hour queued
            // is 10:00, written at the top of the hour.
            Assert.Equal("all|" + DateTime.Now.AddHours(-4).ToString("yyyy-MM-dd HH:00:00"), queued.First());
            // Only a lower bound is checked, which leaves room for exactly where the job ends the
            // gap.
            Assert.True(queued.Count >= 4);
        }

        [Fact]
        public void PadSerialPadsShortSerialsToTwelveCharacters()
        {
            var job = new PullVCountData();
            // A short serial gets an a in front and is then left-padded with zeros to twelve
            // characters.
            Assert.Equal("000000a12345", job.PadSerial("12345"));
            // Ten characters plus the a make eleven, so one pad character is added; Substring(1)
            // skips it.
            Assert.Equal("a1234567890", job.PadSerial("1234567890").Substring(1));
            // Eleven characters plus the a already make twelve, so nothing is padded.
            Assert.Equal("a12345678901", job.PadSerial("12345678901"));
            // A twelve-character serial comes back unchanged, without an a.
            Assert.Equal("001B2C3D4E5F", job.PadSerial("001B2C3D4E5F"));
        }

        [Fact]
        public void TestingTurnedOnInTheControlFileWritesItsLogs()
        {
            var log = Utility.SchedulerBinDirectory() + @"FunctionLog\Testing-success.txt";
            Utility.DeleteFileIfExists(log);
            StandIns.Start();
            // The control file decides which jobs are active. The Testing entry is switched on
            // here and saved back.
            var control = SchedulerControlService.GetExistingJobActiveModels();
            control.Single(x => x.JobName == "Testing").Active = true;
            SchedulerControlService.UpdateJobActiveModel(control);

            // UpdateQuartzScheduler is fired before Testing so the scheduler rereads the saved
            // control file first.
            StandIns.Fire("UpdateQuartzScheduler");
            StandIns.Fire("Testing");

            Assert.True(File.Exists(log));
        }
    }
}
