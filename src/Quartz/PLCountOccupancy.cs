/*
 * Quartz job that asks a data retriever service to process branch occupancy PL counts and then
 * staff occupancy PL counts. Each request runs through its own JobPerformService.PerformGeneralJob
 * call, with the branch request first and the staff request second.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;

namespace Scheduler.Quartz
{
    [PersistJobDataAfterExecution]
    [DisallowConcurrentExecution]
    class PLCountOccupancy : IJob
    {
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformGeneralJob(PopulatePLCount);

            JobPerformService.PerformGeneralJob(PopulateStaffPLCount);
        }


        public ResponseVM PopulatePLCount()
        {
            string dataRetrieverApi = Utility.AggregationServerUrl();
            // An empty or null aggregation server URL sends the request to the data manager API
            // instead.
            if (dataRetrieverApi.IsNullOrEmpty())
            {
                // No Aggregation Server found
                dataRetrieverApi = Utility.DataManagerApiUrl();
            }
            Utility.GetModelFromAPICall<string>(dataRetrieverApi + "/DataRetriever/ProcessBranchOccupancyPLCount", false);
            // Success is reported no matter what the call returned, so only exceptions reach
            // PerformGeneralJob.
            return ResponseVM.CreateSuccess(null);
        }

        public ResponseVM PopulateStaffPLCount()
        {
            string dataRetrieverApi = Utility.AggregationServerUrl();
            if (dataRetrieverApi.IsNullOrEmpty())
            {
                // No Aggregation Server found
                dataRetrieverApi = Utility.DataManagerApiUrl();
            }
            // Same fallback and request pattern as PopulatePLCount, with only the endpoint path
            // changed.
            Utility.GetModelFromAPICall<string>(dataRetrieverApi + "/DataRetriever/ProcessBranchStaffOccupancyPLCount", false);
            return ResponseVM.CreateSuccess(null);
        }
    }
}
