/*
 * Quartz job that recomputes PLCountOccupancy for yesterday's per-minute branch occupancy rows. It
 * reads the rows from RCCP, groups them by branch, and posts each branch's timestamps and
 * PreCountOccupancy values to the data manager's PythonProcessing endpoint. It writes the returned
 * values back by timestamp, then updates only the PLCountOccupancy column, keyed by ID. A failure
 * for one branch is recorded, and the loop moves on to the next branch.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Model.OccupancyModel;
using Scheduler.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Scheduler.Quartz
{
    [PersistJobDataAfterExecution]
    [DisallowConcurrentExecution]
    class PLCountOccupancyTest : IJob
    {
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformGeneralJob(PopulatePLCountTest);
        }


        public ResponseVM PopulatePLCountTest()
        {
            DateTime S;
            // The window is yesterday 07:00:00 to 22:59:59; for example, a run today covers
            // yesterday from 07:00:00 up to one second before 23:00.
            DateTime E = DateTime.Today.AddDays(-1).AddHours(23).AddSeconds(-1);
            S = DateTime.Today.AddDays(-1).AddHours(7);

            // 注意，Endate 是要用 -1 秒的方法 （例如S=6:30, E=8:00， 因为他会取7-8和8-9的数字 而且因为是between 所以8：00的数据会计算2次 所以-1秒变成计算 6-7和7-8）
            Dictionary<string, object> pKeys = new Dictionary<string, object> { { "@StartDate", S }, { "@EndDate", E } };
            // Both bounds are inclusive because the filter uses SQL BETWEEN; that is why E stops
            // one second short of the hour.
            List<FFBranchMinuteOccupancyValue> oriOccupancys = SQLService.GetModelsFromRCCP<FFBranchMinuteOccupancyValue>("ValueDateTime between @StartDate and @EndDate", null, pKeys);

            List<IGrouping<long, FFBranchMinuteOccupancyValue>> groupedOccupancys = oriOccupancys.GroupBy(x => x.BranchId).ToList();

            // The data manager base URL comes from a system setting, not from a Utility helper.
            string dataManagerApi = SQLService.GetSystemSetting("Data_Manager_API_Server");

            bool allSuccess = true;
            // The message always opens with the date range, even when every branch succeeds, and
            // each failed branch adds one line.
            string errorMessage = $"Start Date = {S.ToString("yyyy-MM-dd HH:mm:ss")} & End Date = {E.ToString("yyyy-MM-dd HH:mm:ss")} \r\n";
            Exception lastException = null;


            groupedOccupancys.ForEach(oriOccupancyData =>
            {
                // The try block wraps each branch separately, so an exception for one branch does
                // not stop the branches after it.
                try
                {
                    List<OccupancyWithTimestamp> occupancyWithTimestamps = oriOccupancyData.Select(y => new OccupancyWithTimestamp { Timestamp = y.Timestamp, Occupancy = y.PreCountOccupancy }).ToList();

                    // Step 1: Process all original data using API OccupancyWithTimestamp
                    List<OccupancyWithTimestamp> resultOccupancy = Utility.PostUsingAPICall<List<OccupancyWithTimestamp>>(dataManagerApi + "/Action/PythonProcessing?branchId=" + oriOccupancyData.Key.ToString(), occupancyWithTimestamps, true, 30);

                    // A null or empty result skips the database write for that branch and does not
                    // count as a failure.
                    if (resultOccupancy != null && resultOccupancy.Count > 0)
                    {
                        // Step 2: Update back Processed Occupancy Time Stamp Data using FFBranchMinuteOccupancyValue Class
                        resultOccupancy.ForEach(y =>
                        {
                            // The first row with an equal Timestamp is updated; later rows sharing
                            // that timestamp keep their old PLCountOccupancy.
                            FFBranchMinuteOccupancyValue matchingData = oriOccupancyData.FirstOrDefault(z=> z.Timestamp == y.Timestamp);
                            if (matchingData != null)
                                matchingData.PLCountOccupancy = y.Occupancy;
                        });

                        // Step 3: Apply Changes to DB
                        var updateData = oriOccupancyData.ToList();
                        Func<FFBranchMinuteOccupancyValue, string> idFunc = y => y.ID.ToString();
                        // Every row in the group is written back, including rows that had no match
                        // in the API result.
                        SQLService.UpdateModelsInRCCP(updateData, idFunc, "ID", new List<string> { "PLCountOccupancy" });
                    }

                }
                catch (Exception ex)
                {
                    allSuccess = false;
                    errorMessage += oriOccupancyData.Key.ToString() +" failed ("+ ex.Message+ "),\r\n";
                    // Only the most recent exception is kept; earlier ones survive only as text in
                    // errorMessage.
                    lastException = ex;
                }
            });

            return new ResponseVM(allSuccess, errorMessage, lastException);
        }
    }
}
