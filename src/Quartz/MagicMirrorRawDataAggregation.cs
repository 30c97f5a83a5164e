using System;
using System.Globalization;
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;

namespace Scheduler.Quartz
{
    /// <summary>
    /// The aggregation window can take time to run, so overlapping runs of this job are blocked.
    /// </summary>
    [DisallowConcurrentExecution]
    public class MagicMirrorRawDataAggregation : IJob
    {
        async System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context)
        {
            // Skipped entirely in debug builds.
            if (!Utility.IsDebug()) JobPerformService.PerformGeneralJob(TriggerMagicMirrorRawDataAggregationAPI);
        }

        private ResponseVM TriggerMagicMirrorRawDataAggregationAPI()
        {
            // Re-aggregates a rolling window from three days before today (UTC) up to today's UTC
            // midnight. The dates are written in the invariant culture's format, whatever the
            // host's regional settings.
            var url = Utility.RCCPUrl + "/api/action/AggregateMagicMirrorEventLog?startDate=" + DateTime.UtcNow.Date.AddDays(-3).ToString(CultureInfo.InvariantCulture) + "&endDate=" +
                      DateTime.UtcNow.Date.ToString(CultureInfo.InvariantCulture);
            return Utility.PostUsingAPICall<ResponseVM>(url);
        }
    }
}
