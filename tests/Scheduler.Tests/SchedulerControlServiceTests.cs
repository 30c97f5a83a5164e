/*
 * Checks that rebuilding the scheduler control JSON merges a file already on disk with the
 * program's own job list. A stored Active flag survives, the schedule comes from the code rather
 * than the file, a name the code lacks is dropped, and jobs missing from the file get their
 * default flags.
 */
using System.Collections.Generic;
using System.Linq;
using Scheduler.DatabaseModel;
using Scheduler.Helper;
using Scheduler.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scheduler.Tests
{
    public class SchedulerControlServiceTests
    {
        public SchedulerControlServiceTests()
        {
            // Runs the program's Main once per test run, so the path code the control service
            // relies on resolves against the scheduler's folder.
            SchedulerProgram.Join();
        }

        [Fact]
        public void InitializeSchedulerControlJsonKeepsStoredFlagsAddsNewJobsAndDropsRemovedOnes()
        {
            Utility.WriteJson(SchedulerControlService.SchedulerControlFullPath, new List<SchedulerJob>
            {
                new SchedulerJob { JobName = "CleanUpLogsJob", JobSchedule = "0 0 0 1/1 * ? *", Active = false },
                new SchedulerJob { JobName = "JobNoLongerInTheCode", Active = true },
            });

            SchedulerControlService.InitializeSchedulerControlJson();

            var jobs = SchedulerControlService.GetExistingJobActiveModels().ToDictionary(x => x.JobName);
            // The file is removed before the asserts, so a failing assert still leaves later tests
            // to start without it.
            System.IO.File.Delete(SchedulerControlService.SchedulerControlFullPath);
            Assert.False(jobs["CleanUpLogsJob"].Active);
            // The file held a midnight cron ("0 0 0"), so seeing "0 0 1" shows that only the flag
            // is kept from disk.
            Assert.Equal("0 0 1 1/1 * ? *", jobs["CleanUpLogsJob"].JobSchedule);
            Assert.DoesNotContain("JobNoLongerInTheCode", jobs.Keys);
            Assert.True(jobs["MessageSenderJob"].Active);
            Assert.False(jobs["PLCountOccupancyTest"].Active);
            Assert.True(jobs["ExportJob"].Active);
        }
    }
}
