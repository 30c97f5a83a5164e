/*
 * Quartz job that runs four aggregation stored procedures in a fixed order: wifi, zone,
 * cross-shop, then area wifi. Each procedure goes through its own PerformDBJob call, with the
 * count from ExecuteRCCPNonQuery as its result.
 */
using Quartz;
using Scheduler.Model;
using Scheduler.Service;

namespace Scheduler.Quartz
{
    /// <summary>
    /// Job data is saved after each run. Unlike the cleanup jobs, this class has no
    /// DisallowConcurrentExecution attribute.
    /// </summary>
    [PersistJobDataAfterExecution]
    internal class WifiAggregationJob : IJob
    {
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformDBJob(WifiAggregation);
            JobPerformService.PerformDBJob(ZoneAggregation);
            JobPerformService.PerformDBJob(CrossShopAggregation);
            JobPerformService.PerformDBJob(AreaWifiAggregation);
        }

        public int WifiAggregation()
        {
            return SQLService.ExecuteRCCPNonQuery("exec WifiAggregation;");
        }

        public int ZoneAggregation()
        {
            return SQLService.ExecuteRCCPNonQuery("exec ZoneAggregation;");
        }

        public int CrossShopAggregation()
        {
            return SQLService.ExecuteRCCPNonQuery("exec CrossShopAggregation;");
        }

        public int AreaWifiAggregation()
        {
            return SQLService.ExecuteRCCPNonQuery("exec AreaWifiAggregation;");
        }
    }
}
