/*
 * Runs the Quartz scheduler that executes the program's jobs, using one static scheduler instance
 * filled from the normal job service and from every extra job service. StartQuartzScheduler sets
 * TLS and server identity values, refreshes the scheduler control json, clears the scheduler and
 * schedules the full job list through ScheduleJobs. UpdateQuartzScheduler makes smaller changes
 * instead: normal jobs are added or deleted according to their stored Active flag, and extra jobs
 * follow what each service currently wants scheduled. Two instance methods report whether an IIS
 * application pool is running and whether a web page answers with its login page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quartz;
using Quartz.Impl;
using Scheduler.DatabaseModel;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service.JobSchedulerService;
using Quartz.Util;
using Quartz.Impl.Matchers;
using System.Net;
using Microsoft.Web.Administration;

namespace Scheduler.Service
{
    public class SchedulerService
    {
        /// <summary>
        /// Created when the class is first used and shared by every static method; .Result blocks
        /// until the factory returns the instance.
        /// </summary>
        private static readonly IScheduler scheduler = StdSchedulerFactory.GetDefaultScheduler().Result;

        private static void InitializeVariables()
        {
            System.Net.ServicePointManager.Expect100Continue = true;
            // Sets the protocols allowed for connections made through ServicePointManager; the
            // values are combined as flags.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls
                | System.Net.SecurityProtocolType.Tls11
                | System.Net.SecurityProtocolType.Tls12;
            // Filled in shared Utility fields before any job is scheduled by StartQuartzScheduler.
            Utility.ServerGUID = SQLService.GetServerGUID();
            Utility.ServerName = SQLService.GetServerName();
        }

        /// <summary>
        /// Adds each job that is not yet in the scheduler, and reschedules an existing job only
        /// when IsUpdated is set; an existing job that is not flagged is left untouched. A failure
        /// for one job is logged and the loop moves on to the next. Jobs that were added or
        /// rescheduled get the current UTC time recorded, and all collected messages are written
        /// once, after the loop.
        /// </summary>
        public static void ScheduleJobs(List<JobWithType> TypeOfJobs)
        {
            var MethodName = Utility.GetCurrentMethodName(1);
            List<string> ToBeLog = new List<string>();
            SchedulerMISCDictionary<DateTime?> JobNameAndDateTime = new SchedulerMISCDictionary<DateTime?>();
            TypeOfJobs.ForEach(typeOfJob =>
            {
                try
                {
                    // The job key is JobName within the TypeName group, while the trigger identity
                    // below is JobName in the default group.
                    var jobBuilder = JobBuilder.Create(typeOfJob.JobType).WithIdentity(typeOfJob.JobName, typeOfJob.TypeName);
                    if (typeOfJob.Params != null && typeOfJob.Params.Count > 0)
                    {
                        jobBuilder = jobBuilder.UsingJobData(new JobDataMap(typeOfJob.Params));
                    }
                    var jobDetail = jobBuilder.Build();
                    // A missed run fires once as soon as possible and then the cron schedule
                    // resumes; the cron expression is evaluated in the job's own time zone.
                    var trigger = TriggerBuilder.Create().WithIdentity(typeOfJob.JobName)
                        .WithCronSchedule(typeOfJob.Schedule,
                        x =>
                        {
                            x.WithMisfireHandlingInstructionFireAndProceed();
                            x.InTimeZone(typeOfJob.Timezone);
                        }).Build();
                    if (scheduler.GetJobDetail(jobDetail.Key).Result == null)
                    {
                        scheduler.ScheduleJob(jobDetail, trigger).Wait();
                        ToBeLog.Add(typeOfJob.JobName + " Has Been Added With Cron Schedule '" + typeOfJob.Schedule + "'");
                        JobNameAndDateTime[typeOfJob.JobName] = DateTime.UtcNow;
                    }
                    else
                    {
                        if (typeOfJob.IsUpdated)
                        {
                            // Because the trigger key is built from JobName alone, it matches the
                            // trigger created when the job was first scheduled, so that trigger is
                            // replaced.
                            scheduler.RescheduleJob(trigger.Key, trigger).Wait();
                            ToBeLog.Add(typeOfJob.JobName + " Has Been ReScheduled With Cron Schedule '" + typeOfJob.Schedule + "'");
                            JobNameAndDateTime[typeOfJob.JobName] = DateTime.UtcNow;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utility.WriteLog(Utility.ProcessExceptionDetails(ex), "ScheduleJobs", "MiscLogs");
                }
            });
            SpecializedLogService.WriteLastScheduledTime(JobNameAndDateTime);
            SpecializedLogService.WriteAllQuartzJobLog(scheduler);
            Utility.WriteLog(ToBeLog, MethodName, "MiscLogs");
        }

        /// <summary>
        /// IsSuccessful is set once both lists are gathered and ScheduleJobs returns; per-job
        /// failures are logged inside ScheduleJobs and do not make this method fail.
        /// </summary>
        public static ResponseVM UpdateQuartzScheduler()
        {
            var result = new ResponseVM();
            try
            {
                List<JobWithType> TobeAddedAndUpdated = new List<JobWithType>();
                TobeAddedAndUpdated.AddRange(GetNormalJobToUpdate());
                TobeAddedAndUpdated.AddRange(GetJobsToBeUpdated());
                ScheduleJobs(TobeAddedAndUpdated);
                result.IsSuccessful = true;
            }
            catch (Exception e)
            {
                result.ErrorMessage = Utility.ProcessExceptionDetails(e);
                Utility.WriteLog(result.ErrorMessage, "UpdateQuartzScheduler", "MiscLogs");
            }
            return result;
        }

        /// <summary>
        /// Only jobs named in both the control json and the normal job details are considered.
        /// Active jobs that are missing from the scheduler are returned so they can be added.
        /// Inactive jobs that are present are deleted at once, except the one named by
        /// UpdateQuartzSchedulerJobName.
        /// </summary>
        public static List<JobWithType> GetNormalJobToUpdate()
        {
            var jobActiveModels = SchedulerControlService.GetExistingJobActiveModels();
            Dictionary<string, JobWithType> InitJobDetails = NormalJobService.GetInitJobDetailsInDict();
            List<JobWithType> ToBeAdded = new List<JobWithType>();
            jobActiveModels.ForEach(JobActiveModel =>
            {
                if (InitJobDetails.ContainsKey(JobActiveModel.JobName))
                {
                    var jobKey = InitJobDetails[JobActiveModel.JobName].GetJobKey();
                    var JobDetail = scheduler.GetJobDetail(jobKey).Result;
                    if (JobActiveModel.Active)
                    {
                        if (JobDetail == null)
                        {
                            ToBeAdded.Add(InitJobDetails[JobActiveModel.JobName]);
                        }
                    }
                    else
                    {
                        if (JobDetail != null)
                        {
                            if (JobActiveModel.JobName != NormalJobService.UpdateQuartzSchedulerJobName)
                            {
                                scheduler.DeleteJob(jobKey).Wait();
                            }
                        }
                    }
                }
            });
            return ToBeAdded;
        }

        /// <summary>
        /// For each extra job service, jobs in the Quartz group named after its job type that the
        /// service no longer lists are deleted. The method returns jobs flagged IsUpdated or not
        /// yet in the group. Example: the group holds A and B, and the service lists an unchanged B
        /// plus C; A is deleted and only C is returned.
        /// </summary>
        public static List<JobWithType> GetJobsToBeUpdated()
        {
            List<JobWithType> ToBeUpdated = new List<JobWithType>();
            var JobsServices = ExtraJobService.GetExtraJobsService();
            JobsServices.ForEach(jobsService =>
            {
                var AllJobsToBeScheduled = jobsService.GetJobsToBeScheduled();
                var jobNames = AllJobsToBeScheduled.Select(x => x.JobName);
                List<JobKey> jobKeys = scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(jobsService.TypeOfJob.Name)).Result.ToList();
                List<JobKey> jobKeysToBeDeleted = jobKeys.Where(x => !jobNames.Contains(x.Name)).ToList();
                scheduler.DeleteJobs(jobKeysToBeDeleted).Wait();
                var TobeUpdatedJobs = AllJobsToBeScheduled.Where(x => x.IsUpdated || !jobKeys.Contains(x.GetJobKey())).ToList();
                ToBeUpdated.AddRange(TobeUpdatedJobs);
            });
            return ToBeUpdated;
        }

        /// <summary>
        /// A scheduler left in standby by StopQuartzScheduler is started again here. The control
        /// json is refreshed before the normal job list is read. Clear removes every job and
        /// trigger, so ScheduleJobs adds all of them fresh and no job dropped from the lists stays
        /// scheduled.
        /// </summary>
        public static void StartQuartzScheduler()
        {
            InitializeVariables();
            if (!scheduler.IsStarted || scheduler.InStandbyMode)
            {
                scheduler.Start().Wait();
            }
            SchedulerControlService.InitializeSchedulerControlJson();
            var AllJobs = NormalJobService.GetScheduledJobsToExecute();
            var JobsServices = ExtraJobService.GetExtraJobsService();
            JobsServices.ForEach(jobsService =>
            {
                var AllJobsToBeScheduled = jobsService.GetJobsToBeScheduled();
                AllJobs.AddRange(AllJobsToBeScheduled);
            });
            scheduler.Clear().Wait();
            ScheduleJobs(AllJobs);
        }

        /// <summary>
        /// Standby pauses trigger firing but keeps the stored jobs; StartQuartzScheduler later
        /// resumes the scheduler and rebuilds them.
        /// </summary>
        public static ResponseVM StopQuartzScheduler()
        {
            var result = new ResponseVM();
            try
            {
                if (scheduler.IsStarted)
                    scheduler.Standby().Wait();
                result.IsSuccessful = true;
            }
            catch (Exception e)
            {
                result.ErrorMessage = Utility.ProcessExceptionDetails(e);
                Utility.WriteLog(result.ErrorMessage, "StopQuartzScheduler", "MiscLogs");
            }
            return result;
        }

        public static ResponseVM RestartQuartzScheduler()
        {
            var result = new ResponseVM();
            try
            {
                // The ResponseVM from the stop is not checked; StopQuartzScheduler catches its own
                // exceptions, so a failed stop still goes on to the start.
                StopQuartzScheduler();
                StartQuartzScheduler();
                result.IsSuccessful = true;
            }
            catch (Exception e)
            {
                result.ErrorMessage = Utility.ProcessExceptionDetails(e);
                Utility.WriteLog(result.ErrorMessage, "RestartQuartzScheduler", "MiscLogs");
            }
            return result;
        }

        public bool CheckIIS()
        {
            ServerManager serverManager = new ServerManager();

            ApplicationPoolCollection appPools = serverManager.ApplicationPools;

            // The pool is found by an exact, case-sensitive name match. If no pool has that name,
            // pool is null and IIS counts as not started.
            ApplicationPool pool = appPools.Where(w => w.Name == "Ixrolin").FirstOrDefault();

            ObjectState? state = pool?.State;
            if (state == ObjectState.Started)
                return true;
            else
                return false;
        }
        public bool CheckWebStatus()
        {
            using WebClient wc = new WebClient();

            ProxyVM proxy = RCMService.GetProxyServerDetails();
            // The proxy is set only when the stored proxy settings have it enabled; otherwise
            // WebClient keeps its default proxy.
            if (proxy.ProxyEnabled)
            {
                wc.Proxy = RCMService.GetProxyServer(null);
            }


            // Returns true only when the lowercased page contains "portal login". A network
            // failure makes DownloadString throw, and the exception leaves the method instead of
            // returning false.
            var content = wc.DownloadString(Utility.CentralRCCPUrl);
            return content.ToLower().Contains("portal login");

        }

    }
}
