/*
 * Describes one scheduled job: its job class, cron schedule, optional id, time zone and
 * parameters. JobName, TypeName, GetJobKey and GetSchedulerJob all read JobType, so JobType must
 * be set before any of them is used, or they throw NullReferenceException.
 */
using Quartz;
using Scheduler.DatabaseModel;
using Scheduler.Helper;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Scheduler.Model
{
    public class JobWithType
    {
        public TimeZoneInfo Timezone = TimeZoneInfo.Local;
        public static JobWithType Create(Type type, string schedule, string jobID = null, TimeZoneInfo TimeZone = null)
        {
            // A null TimeZone falls back to the local zone, as the field initializer does.
            return new JobWithType() { JobType = type, Schedule = schedule, JobID = jobID, Timezone = TimeZone ?? TimeZoneInfo.Local };
        }

        public JobWithType UsingParams(string key, object val)
        {
            if (Params == null)
            {
                Params = new Dictionary<string, object>();
            }
            // Add throws ArgumentException on a repeated key; returning this lets calls chain.
            this.Params.Add(key, val);
            return this;
        }

        string JobID { get; set; }
        public string JobName
        {
            get
            {
                return JobType.Name + JobID.AddStringIfNotNull("_");
            }
        }
        public Type JobType { get; set; }
        public string TypeName
        {
            get
            {
                return JobType.Name;
            }
        }
        public string Schedule { get; set; }
        public IDictionary<string, object> Params { get; set; }

        public bool IsUpdated { get; set; }

        public JobKey GetJobKey()
        {
            // The key's name and group come from JobName and TypeName, so jobs of one class share
            // a group.
            return JobKey.Create(JobName, TypeName);
        }
        public SchedulerJob GetSchedulerJob()
        {
            return new SchedulerJob(JobName, Schedule);
        }
    }
}
