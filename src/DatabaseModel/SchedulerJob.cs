/*
 * Describes a job by name, type and schedule. A new job starts active only when Utility.IsDebug()
 * returns false.
 */
using Scheduler.Helper;

namespace Scheduler.DatabaseModel
{
    public class SchedulerJob
    {
        public long ID { get; set; }
        public string JobName { get; set; }
        public string TypeOfJob { get; set; }
        public string JobSchedule { get; set; }
        public bool Active { get; set; } = !Utility.IsDebug();

        public SchedulerJob()
        {
        }

        public SchedulerJob(string JobName, string JobSchedule)
        {
            this.JobName = JobName;
            this.JobSchedule = JobSchedule;
            // This runs after the property initializer, so a name containing Test forces false
            // even outside debug. The check is case-sensitive, and the parameterless constructor
            // skips it.
            if (JobName.Contains("Test")) Active = false;
        }
    }
}
