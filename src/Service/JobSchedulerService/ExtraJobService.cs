using System.Collections.Generic;
using System.Linq;
using Quartz;
using Scheduler.DatabaseModel;

namespace Scheduler.Service.JobSchedulerService
{
    /// <summary>
    /// Lists the job services whose jobs are loaded from the database.
    /// </summary>
    public class ExtraJobService
    {
        /// <summary>
        /// WARNING: These jobs are put in the database table 'SchedulerControl'. The following jobs are GLOBAL. They persist across all servers.
        /// So if there are multiple servers, WARNING, all servers will be controlled by that.
        /// List of global jobs: The job scheduler tables are globally defined.
        /// 
        /// If there are multiple servers, do not use SchedulerControl to control your job status.
        /// 
        /// </summary>
        /// <returns></returns>
        public static List<JobSchedulerAbstract> GetExtraJobsService()
        {
            return new List<JobSchedulerAbstract>
            {
                new ExportJobService(), new ReportJobService(), new ThresholdAlertJobService(), new ImportJobService()
            };
        }

        /// <summary>
        /// Gives one control record per service, keyed by the name of the job type. The
        /// SchedulerControl table uses these names.
        /// </summary>
        public static List<SchedulerJob> GetSchedulerJobsModel()
        {
            return GetExtraJobsService().Select(x => x.GetSchedulerJobForControl()).ToList();
        }
    }
}
