using System;
using System.Collections.Generic;
using System.Linq;
using Scheduler.DatabaseModel;
using Scheduler.Helper;
using Quartz;
using Scheduler.Model;
using Quartz.Impl;
using Scheduler.Service.JobSchedulerService;

namespace Scheduler.Service
{
    public class SchedulerControlService
    {
        /// <summary>
        /// Represents the file name of SchedulerControl json file
        /// </summary>
        private const string SchedulerControlJsonName = "SchedulerControlJson.json";
        /// <summary>
        /// The file path is fixed when the class is first used, so it follows whatever
        /// SchedulerRoot returns at that moment.
        /// </summary>
        public static readonly string SchedulerControlFullPath = Utility.SchedulerRoot() + SchedulerControlJsonName;

        /// <summary>
        /// Checks whether SchedulerControl file exists.
        /// </summary>
        public static bool SchedulerControlExists()
        {
            return System.IO.File.Exists(SchedulerControlFullPath);
        }

        /// <summary>
        /// Gets the already existing job schedules.
        /// </summary>
        public static List<SchedulerJob> GetExistingJobActiveModels()
        {
            return Utility.ReadJsonFromFile<List<SchedulerJob>>(SchedulerControlFullPath);
        }

        /// <summary>
        /// Updates the job schedules.
        /// </summary>
        /// <param name="models">The models.</param>
        public static bool UpdateJobActiveModel(List<SchedulerJob> models)
        {
            return Utility.WriteJson(SchedulerControlFullPath, models);
        }

        /// <summary>
        /// Gets the stored job model with the given name.
        /// </summary>
        /// <param name="JobName">Name of the job.</param>
        public static SchedulerJob GetExistingJobActiveModel(string JobName)
        {
            List<SchedulerJob> jobs = Utility.ReadJsonFromFile<List<SchedulerJob>>(SchedulerControlFullPath);
            // Returns null when no stored job has this exact name.
            return jobs.FirstOrDefault(x => x.JobName == JobName);
        }

        /// <summary>
        /// Gets the models of all normal and extra scheduler jobs.
        /// </summary>
        public static List<SchedulerJob> GetAllSchedulerJobsModel()
        {
            // The normal list is extended in place, so normal jobs come first in the returned
            // list.
            var NormalJobModels = NormalJobService.GetSchedulerJobsModel();
            var ExtraJobModels = ExtraJobService.GetSchedulerJobsModel();
            NormalJobModels.AddRange(ExtraJobModels);
            return NormalJobModels;
        }

        /// <summary>
        /// Initializes the scheduler control json: the active status of jobs already in the
        /// scheduler control json is kept, new jobs are added, removed jobs are dropped
        /// and the schedules are taken from the current job models.
        /// </summary>
        public static bool InitializeSchedulerControlJson()
        {
            List<SchedulerJob> JobActiveModels = GetAllSchedulerJobsModel();
            if (SchedulerControlExists())
            {
                List<SchedulerJob> ExistedModels = GetExistingJobActiveModels();
                // A missing, null or empty stored list is treated as a first run, and the file is
                // rewritten from the current models alone.
                if (ExistedModels != null && ExistedModels.Count > 0)
                {
                    var ExistedJobNames = ExistedModels.Select(x => x.JobName);
                    // New jobs are added before stale ones are removed, so a job missing from the
                    // file starts with the Active value its current model carries, while jobs
                    // already stored keep theirs.
                    var newJobActiveModels = JobActiveModels.Where(jobactiveModel => !ExistedJobNames.Contains(jobactiveModel.JobName));
                    ExistedModels.AddRange(newJobActiveModels);
                    var CurrentJobNames = JobActiveModels.Select(x => x.JobName);
                    // Drops stored jobs that no normal or extra job model supplies any more. Names
                    // are compared exactly, so a renamed job is dropped and added again with its
                    // new name.
                    ExistedModels.RemoveAll(x => !CurrentJobNames.Contains(x.JobName));
                    ExistedModels.ForEach(x =>
                    {
                        SchedulerJob currentJobActiveModel = JobActiveModels.FirstOrDefault(y => y.JobName == x.JobName);
                        // Schedules always come from the current models, so an edited cron
                        // expression replaces the stored one on every initialization.
                        x.JobSchedule = currentJobActiveModel?.JobSchedule;
                    });
                    JobActiveModels = ExistedModels;

                }
            }
            return UpdateJobActiveModel(JobActiveModels);
        }
    }
}
