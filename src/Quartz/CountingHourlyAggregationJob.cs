/*
 * Runs five database aggregation stored procedures one after another for Quartz. Each procedure is
 * handed to JobPerformService.PerformDBJob as a method that returns the affected-row count from
 * SQLService.ExecuteRCCPNonQuery. DisallowConcurrentExecution stops a new firing of this job from
 * starting while an earlier run is still executing.
 */
using Quartz;
using Scheduler.Service;

namespace Scheduler.Quartz
{
    [DisallowConcurrentExecution,
     PersistJobDataAfterExecution]
    class CountingHourlyAggregationJob : IJob
    {
        /// <summary>
        /// The method contains no await, so the five calls run synchronously in the order written
        /// and the returned task is already complete.
        /// </summary>
        async System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformDBJob(CountingMinuteAggregation);
            JobPerformService.PerformDBJob(AreaAggregation);
            JobPerformService.PerformDBJob(OutsideTrafficAggregation);
            JobPerformService.PerformDBJob(CountingHourlyAggregation);
            JobPerformService.PerformDBJob(StaffHourlyAggregation);
            

        }

        public int AreaAggregation()
        {
            // Each procedure is given a 3600-second command timeout, which is one hour.
            int timeOutSeconds = 3600;
            var sqlCommand = @"exec AreaAggregation;";
            return SQLService.ExecuteRCCPNonQuery(sqlCommand, timeOutSeconds);
        }

        public int CountingHourlyAggregation()
        {
            int timeOutSeconds = 3600;
            var sqlCommand = @"exec CountingHourlyAggregation;";
            return SQLService.ExecuteRCCPNonQuery(sqlCommand, timeOutSeconds);
        }

        public int CountingMinuteAggregation()
        {
            int timeOutSeconds = 3600;
            var sqlCommand = @"exec CountingMinuteAggregation;";
            return SQLService.ExecuteRCCPNonQuery(sqlCommand, timeOutSeconds);
        }
        
        public int OutsideTrafficAggregation()
        {
            int timeOutSeconds = 3600;
            var sqlCommand = @"exec OutsideTrafficAggregation;";
            return SQLService.ExecuteRCCPNonQuery(sqlCommand,timeOutSeconds);
        }
        
          public int StaffHourlyAggregation()
        {
            int timeOutSeconds = 3600;
            // This executes StaffHourlyOccupancyAggregation, a procedure name that differs from
            // the method's own name.
            var sqlCommand = @"exec StaffHourlyOccupancyAggregation";
            return SQLService.ExecuteRCCPNonQuery(sqlCommand,timeOutSeconds);
        }
    }
}
