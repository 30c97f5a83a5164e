/*
 * Serves as the base for the job services. Subclasses supply the job type and the jobs to
 * schedule, and this class lets a SchedulerControl entry named after the job type switch all of
 * those jobs off.
 */
using System;
using System.Collections.Generic;
using Scheduler.DatabaseModel;
using Scheduler.Model;

namespace Scheduler.Service.JobSchedulerService
{
    public abstract class JobSchedulerAbstract : IJobScheduler
    {
        public abstract Type TypeOfJob { get; }
        public abstract List<JobWithType> GetJobs();
        public List<JobWithType> GetJobsToBeScheduled()
        {
            //This will check for active/deactive jobs overided by scheduler control.
            if (SchedulerControlService.SchedulerControlExists())
            {
                var schedulerJob = SchedulerControlService.GetExistingJobActiveModel(TypeOfJob.Name);
                // A missing control table, a missing entry or an active entry all fall through to
                // GetJobs.
                if (schedulerJob != null && !schedulerJob.Active)
                {
                    return new List<JobWithType>(); //Return nothing.
                }
            }
            return GetJobs();
        }
        public SchedulerJob GetSchedulerJobForControl()
        {
            return new SchedulerJob(TypeOfJob.Name, null);
        }
    }
}
