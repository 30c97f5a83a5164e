/*
 * Defines a job source that reports its job Type and returns lists of JobWithType, either all jobs
 * or only those to be scheduled.
 */
using System;
using System.Collections.Generic;
using Scheduler.Model;

namespace Scheduler.Service.JobSchedulerService
{
    public interface IJobScheduler
    {
        Type TypeOfJob { get; }
        List<JobWithType> GetJobsToBeScheduled();

        List<JobWithType> GetJobs();
    }
}
