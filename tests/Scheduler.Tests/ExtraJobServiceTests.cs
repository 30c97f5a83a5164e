/*
 * Checks how ExportJobService turns AutoExportSettings rows into jobs. Each job name carries the
 * company id after its first underscore, along with a Quartz cron string and an updated flag. The
 * constructor empties the settings table, sets the server GUID and deletes the control file, so
 * each test sees only its own rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Scheduler.Helper;
using Scheduler.Service;
using Scheduler.Service.JobSchedulerService;
using Xunit;

namespace Scheduler.Tests
{
    public class ExtraJobServiceTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;

        public ExtraJobServiceTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.Sql("delete from AutoExportSettings");
            Utility.ServerGUID = ControlPanelJobTests.OrdinaryServer;
            File.Delete(SchedulerControlService.SchedulerControlFullPath);
        }

        [Fact]
        public void EachExportFrequencyGivesItsCronAndAnUnknownOneIsDropped()
        {
            var sendTime = new DateTime(2026, 1, 5, 7, 45, 0);
            // Frequency doubles as CompanyId, so each job name shows which frequency it came from.
            // Frequency 9 is not a known value and yields no job.
            foreach (var frequency in new[] { 0, 1, 2, 3, 9 })
                standIns.Sql("insert into AutoExportSettings (CompanyId, Frequency, SendTime, exportDay, UpdatedDateTime) values (@p0, @p0, @p1, 'Wednesday', @p1)", frequency, sendTime);

            var crons = new ExportJobService().GetJobs().ToDictionary(x => x.JobName.Split('_')[1], x => x.Schedule);

            // Quartz fields run seconds, minutes, hours, day of month, month, day of week, year.
            // These give daily at 7:45, Wednesdays at 7:45, hourly at :45, and 7:45 on the first
            // of each month.
            Assert.Equal(new Dictionary<string, string>
            {
                { "0", "0 45 7 1/1 * ? *" },
                { "1", "0 45 7 ? * WED *" },
                { "2", "0 45 * 1/1 * ? *" },
                { "3", "0 45 7 1 1/1 ? *" },
            }, crons);
        }

        [Fact]
        public void OnlyARowChangedInTheLast15MinutesIsFlaggedAsUpdated()
        {
            // These rows are 5 and 20 minutes old, checked against a 15-minute window.
            standIns.Sql("insert into AutoExportSettings (CompanyId, Frequency, SendTime, UpdatedDateTime) values (1, 0, @p0, @p0)", DateTime.UtcNow.AddMinutes(-5));
            standIns.Sql("insert into AutoExportSettings (CompanyId, Frequency, SendTime, UpdatedDateTime) values (2, 0, @p0, @p0)", DateTime.UtcNow.AddMinutes(-20));

            var updated = new ExportJobService().GetJobs().ToDictionary(x => x.JobName.Split('_')[1], x => x.IsUpdated);

            Assert.True(updated["1"]);
            Assert.False(updated["2"]);
        }
    }
}
