/*
 * Asks the data manager API to seed metric definitions and then to migrate visitor capacity. Each
 * step runs through JobPerformService.PerformGeneralJob, and concurrent runs of the job are
 * disallowed.
 */
namespace Scheduler.Quartz
{
    using global::Quartz;
    using Helper;
    using Model;
    using Service;

    [DisallowConcurrentExecution,
     PersistJobDataAfterExecution]
    internal class DataMigration : IJob
    {
        async System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformGeneralJob(MetricDefinitionDataSeeding);
            JobPerformService.PerformGeneralJob(VisitorCapacityDataMigrate);
        }

        public ResponseVM MetricDefinitionDataSeeding()
        {
            string url = Utility.DataManagerApiUrl();
            // The string reply is discarded, and success is reported whenever the call returns
            // without throwing.
            Utility.GetModelFromAPICall<string>(url + "/DataMigration/SeedingMetricDefinition");

            return ResponseVM.CreateSuccess(null);
        }

        public ResponseVM VisitorCapacityDataMigrate()
        {
            string url = Utility.DataManagerApiUrl();
            Utility.GetModelFromAPICall<string>(url + "/DataMigration/MigrateVisitorCapacity");

            return ResponseVM.CreateSuccess(null);
        }
    }
}
