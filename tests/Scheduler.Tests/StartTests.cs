/*
 * Checks the scheduler's first start against a seeded database. The server identity comes from
 * serverIdentifications, and the active jobs in the control file are scheduled. Each active row of
 * the export, import, scheduled-email and notification tables gets its own job, named after its
 * row, while inactive rows get none. The test also checks that the two scheduling logs agree with
 * the jobs that are scheduled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl.Matchers;
using Scheduler.Helper;
using Scheduler.Service;
using Xunit;

namespace Scheduler.Tests
{
    public class StartTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;

        public StartTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public void StartSchedulesTheActiveNormalJobsAndOneExtraJobPerRow()
        {
            // This GUID and the name "TestServer" are read back from Utility after start.
            standIns.SetServer("7C1F3A52-9D4E-4B8A-A6F0-2E5D8C9B1A30");
            var now = DateTime.UtcNow;
            // Company 7's export and import rows are expected to become ExportJob_7_1 and
            // ImportJob_7_1, so the first row inserted takes ID 1.
            standIns.Sql("insert into AutoExportSettings (CompanyId, Frequency, SendTime, exportDay, UpdatedDateTime) values (7, 0, @p0, 'Monday', @p0)", now);
            standIns.Sql("insert into AutoImportSettings (CompanyId, frequency, ImportDateTime, ImportDay) values (7, 'Hourly', @p0, 'Monday')", now);
            // The active email row gives ScheduledReportJob_1; the inactive second row must give
            // no job.
            standIns.Sql("insert into ScheduledEmails (SendTime, Date_Changed, Active) values (@p0, @p0, 1)", now);
            standIns.Sql("insert into ScheduledEmails (SendTime, Date_Changed, Active) values (@p0, @p0, 0)", now);
            standIns.Sql("insert into NotificationTriggers (Type, IsActive, UpdatedDateTime) values ('OccupancyThreshold', 1, @p0)", now);
            standIns.Sql("insert into NotificationTriggers (Type, IsActive, UpdatedDateTime) values ('OccupancyThreshold', 0, @p0)", now);

            StandIns.Start();

            Assert.Equal("7C1F3A52-9D4E-4B8A-A6F0-2E5D8C9B1A30", Utility.ServerGUID);
            Assert.Equal("TestServer", Utility.ServerName);
            var jobs = StandIns.Scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()).Result.Select(x => x.Name).ToList();
            Assert.Contains("UpdateQuartzScheduler", jobs);
            Assert.Contains("CountingHourlyAggregationJob", jobs);
            // Testing is left inactive by the control file that the start writes.
            Assert.DoesNotContain("Testing", jobs);
            Assert.Contains("ExportJob_7_1", jobs);
            Assert.Contains("ImportJob_7_1", jobs);
            Assert.Contains("ScheduledReportJob_1", jobs);
            Assert.DoesNotContain("ScheduledReportJob_2", jobs);
            Assert.Contains("ThresholdAlertJob_1", jobs);
            Assert.DoesNotContain("ThresholdAlertJob_2", jobs);
            var logged = JArray.Parse(File.ReadAllText(Utility.LogDirectory + "AllJobScheduled.json"));
            // The log holds one entry per scheduled job.
            Assert.Equal(jobs.Count, logged.Count);
            Assert.Contains("ExportJob_7_1", JObject.Parse(File.ReadAllText(Utility.LogDirectory + "JobLastScheduled.json")).Properties().Select(x => x.Name));
        }
    }
}
