/*
 * Scheduled jobs that trim old rows from log, wifi and counting tables and run daily maintenance
 * updates. Each job's Execute passes a method that returns an int count to
 * JobPerformService.PerformDBJob, which invokes it. Each cleanup method issues one DELETE per
 * table, capped by TOP at 10000 rows per statement. It sends each statement through
 * SQLService.ExecuteClearUpByBatch and sums the returned counts. Cutoffs come from SQLService date
 * helpers given a negative offset, UTC-based or local-based depending on the table.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using System;

namespace Scheduler.Quartz
{
    /// <summary>
    /// Quartz saves the JobDataMap after each run and will not run two instances of this job detail
    /// at the same time.
    /// </summary>
    [PersistJobDataAfterExecution]
    [DisallowConcurrentExecution]
    internal class CleanUpLogsJob : IJob
    {
        /// <summary>
        /// There is no await inside, so the cleanup runs synchronously and the returned task is
        /// already complete.
        /// </summary>
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformDBJob(CleanUpLogs);
        }

        public int CleanUpLogs()
        {
            int recordEffected = 0;

            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) DatabaseJobLogs WHERE CompletedDateTime < {SQLService.GetSQLDateFromUTCDate(-14)}; ");
            // CRITICAL incidents use the -60 cutoff and every other level uses -14, so critical
            // entries are kept longer than the rest.
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) IncidentLogs WHERE (LogLevel = 'CRITICAL' AND LogUploadedDateTime < {SQLService.GetSQLDateFromUTCDate(-60)}) OR (LogLevel != 'CRITICAL' AND LogUploadedDateTime < {SQLService.GetSQLDateFromUTCDate(-14)}); ");
            // Rows whose Method contains 'Local-' get the shorter -1 cutoff and all others use -3.
            // This table uses the local-date helper, unlike the two UTC-based tables above.
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) ExceptionLogs WHERE OccuredDateTime < {SQLService.GetSQLDateFromLocalDate(-3)} OR (Method like '%Local-%' AND OccuredDateTime < {SQLService.GetSQLDateFromLocalDate(-1)}); ");
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) AllServerExceptionLogs WHERE OccuredDateTime < {SQLService.GetSQLDateFromLocalDate(-7)}; ");
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) sendEmailLogs WHERE sendStatusDateTime < {SQLService.GetSQLDateFromLocalDate(-30)}; ");
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) generateEmailLogs WHERE generateStatusDateTime < {SQLService.GetSQLDateFromLocalDate(-30)}; ");
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) TempDBActivityLogs WHERE SnapShotTimestamp < {SQLService.GetSQLDateFromLocalDate(-7)}; ");

            // The sum of the counts reported for all seven statements, returned to PerformDBJob.
            return recordEffected;
        }
    }

    [PersistJobDataAfterExecution]
    [DisallowConcurrentExecution]
    internal class CleanUpWifiDataJob : IJob
    {
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformDBJob(CleanUpWifiData);
        }

        public int CleanUpWifiData()
        {
            int recordEffected = 0;

            // All four tables use the same UTC -30 cutoff on ValueDateTime.
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) FFShopperHourlyValues WHERE ValueDateTime < {SQLService.GetSQLDateFromUTCDate(-30)}; ");
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) FFBranchSummaryShopperValues WHERE ValueDateTime < {SQLService.GetSQLDateFromUTCDate(-30)}; ");
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) FFBranchSummaryShopperValueRecords WHERE ValueDateTime < {SQLService.GetSQLDateFromUTCDate(-30)}; ");
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) FFCameraCustomerValues WHERE ValueDateTime < {SQLService.GetSQLDateFromUTCDate(-30)}; ");

            return recordEffected;
        }
    }

    [PersistJobDataAfterExecution]
    [DisallowConcurrentExecution]
    internal class CleanUpCountingDataJob : IJob
    {
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformDBJob(CleanUpCountingData);
        }

        public int CleanUpCountingData()
        {
            int recordEffected = 0;

            // Minute values use the shortest cutoff (-8) and archives use -10. The other two
            // tables use -30, each on its own timestamp column.
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) FFCameraMinuteValues WHERE ValueTimestamp < {SQLService.GetSQLDateFromUTCDate(-8)}; ");
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) FFCameraCustomerValueArchives WHERE ValueTimestamp < {SQLService.GetSQLDateFromUTCDate(-10)}; ");
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) FFCounterCameraHCs WHERE DateTime < {SQLService.GetSQLDateFromUTCDate(-30)}; ");
            recordEffected += SQLService.ExecuteClearUpByBatch($"DELETE TOP(10000) FFBranchMinuteOccupancyValues WHERE ValueDateTime < {SQLService.GetSQLDateFromUTCDate(-30)}; ");

            return recordEffected;
        }
    }

    [PersistJobDataAfterExecution]
    [DisallowConcurrentExecution]
    internal class DailyMISCMaintenanceJob : IJob
    {
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformDBJob(DailyMISCMaintenance);
        }

        /// <summary>
        /// Unlike the cleanups, these are plain updates sent through ExecuteRCCPNonQuery, and their
        /// counts are summed the same way.
        /// </summary>
        public int DailyMISCMaintenance()
        {
            int recordEffected = 0;

            // The WHERE limits the update to rows where either flag is not already zero, so the
            // count covers only rows actually reset.
            recordEffected += SQLService.ExecuteRCCPNonQuery("UPDATE FFCameraSettings SET Recording = 0, Softether = 0 WHERE Recording != 0 OR Softether != 0; ");
            // Cuts AggregationStatus at the first ✓. CHARINDEX is 1-based and returns 0 when the
            // mark is absent: 'Done✓x' gives 5, so LEFT keeps 4 characters, 'Done'. No ✓ gives -1
            // and a leading ✓ gives 0, both fail the > 0 test, and the value is left unchanged.
            // There is no WHERE, so every row is updated.
            recordEffected += SQLService.ExecuteRCCPNonQuery("UPDATE ServerIdentifications SET AggregationStatus = CASE WHEN CHARINDEX(N'✓', AggregationStatus) - 1 > 0 THEN LEFT(AggregationStatus, CHARINDEX(N'✓', AggregationStatus) - 1) ELSE AggregationStatus END; ");

            return recordEffected;
        }
    }
}
