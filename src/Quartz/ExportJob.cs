/*
 * Quartz job that triggers an export by id on the RCCPUrl host. On the central server it retries
 * on the central host when that first attempt is not successful. Execute must copy JobId into a
 * field before PerformGeneralJob runs the lambda.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using System;

namespace Scheduler.Quartz
{
    internal class ExportJob : IJob
    {
        #region Members
        /// <summary>
        /// Filled from the "JobId" job-data entry in Execute and read when the request URL is
        /// built.
        /// </summary>
        private long jobId;
        #endregion

        #region ImplementationOfIjob
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            if (!Utility.IsDebug())
            {
                var dataMap = context.JobDetail.JobDataMap;
                jobId = dataMap.GetLong("JobId");

                JobPerformService.PerformGeneralJob(() => { return PerformExportJob(); }, "Log\\ExportLog", "Export_" + context.JobDetail.Key.Name);
            }
        }
        #endregion

        #region Methods
        private ResponseVM PerformExportJob()
        {
            ResponseVM res = new ResponseVM();
            try
            {
                res = Utility.GetModelFromAPICall<ResponseVM>(Utility.RCCPUrl + "/api/action/TriggerExport?id=" + jobId, true);
                // Prefixes the message with its source host, so a merged fallback message shows
                // both origins.
                res.ErrorMessage = "From " + Utility.RCCPUrl + "\r\n" + res.ErrorMessage;
            }
            catch (Exception ex)
            {
                // Off the central server the exception goes up to PerformGeneralJob. On the
                // central server it is stored and the fallback below runs.
                if (!Utility.IsCentralServer) throw ex;
                else res.ExceptionObj = ex;
            }
            finally
            {
                if (!res.IsSuccessful && Utility.IsCentralServer)
                {
                    // The second call's success flag replaces the first's, and its message is
                    // appended after a host header.
                    var res2 = Utility.GetModelFromAPICall<ResponseVM>("http://api.central.example/api/action/TriggerExport?id=" + jobId, true);
                    res.IsSuccessful = res2.IsSuccessful;
                    res.ErrorMessage = res.ErrorMessage + "\r\nFrom http://api.central.example\r\n" + res2.ErrorMessage;
                }
            }

            return res;
        }
        #endregion
    }
}
