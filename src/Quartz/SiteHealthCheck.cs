/*
 * Quartz job that asks the aggregation server to process minute-interval health-check data for
 * each metric code. It does this first for the Branch type and then for the Area type, each pass
 * through its own PerformGeneralJob call. Success is reported whenever no exception is thrown.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using System.Collections.Generic;

namespace Scheduler.Quartz
{
    [PersistJobDataAfterExecution]
    [DisallowConcurrentExecution]
    class SiteHealthCheck : IJob
    {
        /// <summary>
        /// Each code in this list produces one request per pass; adding a code adds one Branch
        /// request and one Area request.
        /// </summary>
        private List<string> MetricCode = new List<string> { "SO01A_PC" };

        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformGeneralJob(TriggerSiteHealthCheckBranch);

            JobPerformService.PerformGeneralJob(TriggerSiteHealthCheckArea);
        }


        public ResponseVM TriggerSiteHealthCheckBranch()
        {
            // Unlike PLCountOccupancy, there is no fallback to the data manager URL when this
            // value is empty.
            string dataRetrieverApi = Utility.AggregationServerUrl();
            foreach (var item in MetricCode)
            {
                Utility.GetModelFromAPICall<string>(dataRetrieverApi + "/DataRetriever/ProcessMetricHealthCheckData?metricCode=" + item+"&interval=Minute&type=Branch", false);
            }
                return ResponseVM.CreateSuccess(null);
        }

        public ResponseVM TriggerSiteHealthCheckArea()
        {
            string dataRetrieverApi = Utility.AggregationServerUrl();
            foreach (var item in MetricCode)
            {
                Utility.GetModelFromAPICall<string>(dataRetrieverApi + "/DataRetriever/ProcessMetricHealthCheckData?metricCode=" + item + "&interval=Minute&type=Area", false);
            }
            return ResponseVM.CreateSuccess(null);
        }
    }
}
