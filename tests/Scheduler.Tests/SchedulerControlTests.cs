/*
 * Drives the program's Quartz scheduler through its service calls and checks which jobs end up
 * scheduled. The constructor gives each test one server row, an empty AutoExportSettings table and
 * no control file, so each start writes the control file afresh. Jobs run only when a test fires
 * them through the fixture, which waits for each run to end. All tests share Quartz's default
 * scheduler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl.Matchers;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Quartz;
using Scheduler.Service;
using Xunit;

namespace Scheduler.Tests
{
    public class SchedulerControlTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;

        public SchedulerControlTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.SetServer(ControlPanelJobTests.OrdinaryServer);
            standIns.Sql("delete from AutoExportSettings");
            StandIns.ResetControlFile();
        }

        /// <summary>
        /// Returns bare job names from every group, which is how the tests compare them.
        /// </summary>
        private static List<string> Jobs() => StandIns.Scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()).Result.Select(x => x.Name).ToList();

        /// <summary>
        /// Expects the trigger to be keyed by the job name in the default group and to be a cron
        /// trigger; any other trigger type fails the cast.
        /// </summary>
        private static string Cron(string job) => ((ICronTrigger)StandIns.Scheduler.GetTrigger(new TriggerKey(job)).Result).CronExpressionString;

        private static void SetActive(string job, bool active)
        {
            // Reads the whole control list, flips one entry and writes the whole list back; Single
            // throws unless the name appears exactly once.
            var control = SchedulerControlService.GetExistingJobActiveModels();
            control.Single(x => x.JobName == job).Active = active;
            SchedulerControlService.UpdateJobActiveModel(control);
        }

        [Fact]
        public void StopPutsTheSchedulerOnStandbyAndRestartRebuildsTheSchedule()
        {
            StandIns.Start();
            // The job is removed first, so finding it after the restart shows that the restart
            // rebuilt the schedule.
            StandIns.Scheduler.DeleteJob(new JobKey("WifiAggregationJob", "WifiAggregationJob")).Wait();

            Assert.True(SchedulerService.StopQuartzScheduler().IsSuccessful);
            Assert.True(StandIns.Scheduler.InStandbyMode);
            Assert.True(SchedulerService.RestartQuartzScheduler().IsSuccessful);

            Assert.Contains("WifiAggregationJob", Jobs());
            Assert.False(StandIns.Scheduler.InStandbyMode);
            // Fire asserts that the job exists and that it ends within 60 seconds.
            StandIns.Fire("WifiAggregationJob");
        }

        [Fact]
        public void UpdateQuartzSchedulerFollowsTheControlFileAndTheExtraJobRows()
        {
            // Two rows for company 3, IDs 1 and 2, both sent at 6:00 and last updated a day ago,
            // give ExportJob_3_1 and ExportJob_3_2 at start.
            var sendTime = new DateTime(2026, 1, 1, 6, 0, 0);
            standIns.Sql("insert into AutoExportSettings (ID, CompanyId, Frequency, SendTime, UpdatedDateTime) values (1, 3, 0, @p0, @p1)", sendTime, DateTime.UtcNow.AddDays(-1));
            standIns.Sql("insert into AutoExportSettings (ID, CompanyId, Frequency, SendTime, UpdatedDateTime) values (2, 3, 0, @p0, @p1)", sendTime, DateTime.UtcNow.AddDays(-1));
            StandIns.Start();
            SetActive("WifiAggregationJob", false);
            // The update job is switched off here, yet it is still expected after it runs.
            SetActive("UpdateQuartzScheduler", false);
            SetActive("Testing", true);
            // Moving row 1 from 6:00 to 8:00 with a fresh update time should turn its cron into "0
            // 0 8 1/1 * ? *". Deleting row 2 should drop ExportJob_3_2.
            standIns.Sql("update AutoExportSettings set SendTime = @p0, UpdatedDateTime = @p1 where ID = 1", sendTime.AddHours(2), DateTime.UtcNow);
            standIns.Sql("delete from AutoExportSettings where ID = 2");

            StandIns.Fire("UpdateQuartzScheduler");

            var jobs = Jobs();
            Assert.DoesNotContain("WifiAggregationJob", jobs);
            Assert.Contains("UpdateQuartzScheduler", jobs);
            Assert.Contains("Testing", jobs);
            Assert.Equal("0 0 8 1/1 * ? *", Cron("ExportJob_3_1"));
            Assert.DoesNotContain("ExportJob_3_2", jobs);
            var lastScheduled = JObject.Parse(File.ReadAllText(Utility.LogDirectory + "JobLastScheduled.json"));
            // A timestamp from the last minute shows that the changed row was rescheduled by this
            // run.
            Assert.True((DateTime)lastScheduled["ExportJob_3_1"] > DateTime.UtcNow.AddMinutes(-1));
            var logged = JArray.Parse(File.ReadAllText(Utility.LogDirectory + "AllJobScheduled.json")).Select(x => (string)x["JobName"]).Distinct();
            // The distinct names in the scheduling log must equal the jobs now scheduled.
            Assert.Equal(jobs.OrderBy(x => x), logged.OrderBy(x => x));
        }

        [Fact]
        public void AnExtraJobTypeSetInactiveSchedulesNothing()
        {
            standIns.Sql("insert into AutoExportSettings (ID, CompanyId, Frequency, SendTime, UpdatedDateTime) values (1, 3, 0, @p0, @p0)", DateTime.UtcNow);
            StandIns.Start();
            Assert.Contains("ExportJob_3_1", Jobs());
            // Switching off the ExportJob entry in the control file is expected to remove every
            // job whose name starts with ExportJob.
            SetActive("ExportJob", false);

            StandIns.Fire("UpdateQuartzScheduler");

            Assert.DoesNotContain(Jobs(), x => x.StartsWith("ExportJob"));
        }

        [Fact]
        public void ABadCronStopsOnlyItsOwnJob()
        {
            StandIns.Start();
            // Testing is deleted first, so its absence afterwards comes only from its unparseable
            // cron.
            StandIns.Scheduler.DeleteJob(new JobKey("Testing", "Testing")).Wait();

            // The second job gets the suffix "Again", so its name becomes
            // DeleteHalfYearData_Again, and it must still be scheduled after the first one fails.
            SchedulerService.ScheduleJobs(new List<JobWithType>
            {
                JobWithType.Create(typeof(Testing), "not a cron"),
                JobWithType.Create(typeof(DeleteHalfYearData), CronTool.AtTimeEveryDay(4, 30), "Again"),
            });

            Assert.DoesNotContain("Testing", Jobs());
            Assert.Contains("DeleteHalfYearData_Again", Jobs());
        }

        [Fact]
        public void CheckIISAnswersByTheStateOfTheIxrolinPool()
        {
            // The test rewrites the pools file in place and restores it in finally, so later tests
            // see the original.
            var pools = Utility.RCCPRoot() + "ApplicationPools.xml";
            var original = File.ReadAllText(pools);
            try
            {
                Assert.True(new SchedulerService().CheckIIS());
                File.WriteAllText(pools, original.Replace("\"Started\"", "\"Stopped\""));
                // Marking the pool Stopped makes the check fail.
                Assert.False(new SchedulerService().CheckIIS());
                File.WriteAllText(pools, original.Replace("\"Ixrolin\"", "\"DefaultAppPool\""));
                // Renaming the Ixrolin pool also makes the check fail, so the check looks up the
                // pool by that name.
                Assert.False(new SchedulerService().CheckIIS());
            }
            finally
            {
                File.WriteAllText(pools, original);
            }
        }

        [Fact]
        public void CheckWebStatusFindsTheCentralServersLoginPage()
        {
            Assert.True(new SchedulerService().CheckWebStatus());
            // A recorded "_root" request on site 18081 shows that the check reached the web
            // server.
            Assert.NotEmpty(standIns.Received("18081", "_root"));
        }
    }
}
