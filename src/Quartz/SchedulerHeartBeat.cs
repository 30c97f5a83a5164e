/*
 * Quartz job that sends a heartbeat to central RCCP. The request carries this server's GUID and
 * scheduler version in the query string, and the database size information as the body. The
 * central response is returned to PerformGeneralJob.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using System;

namespace Scheduler.Quartz
{
    class SchedulerHeartBeat : IJob
    {
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformGeneralJob(SchedulerHeartBeatFunc);
        }

        public ResponseVM SchedulerHeartBeatFunc()
        {
            string serverguid = Utility.ServerGUID;
            string version = Utility.GetSchedulerVersion();

            DatabaseInformationVM dbInfoVM = GetDBInformation();
            ResponseVM resp = Utility.PostUsingAPICall<ResponseVM>(Utility.CentralRCCPUrl + "/api/action/SchedulerHeartBeat?serverguid=" + serverguid + "&version=" + version, dbInfoVM);
            // This always clears ExceptionObj on the response.
            resp.ExceptionObj = null;
            return resp;
        }

        /// <summary>
        /// Builds the database size payload for the heartbeat.
        /// </summary>
        public DatabaseInformationVM GetDBInformation()
        {
            DatabaseInformationVM dbInfoVM = new DatabaseInformationVM();
            try
            {
                dbInfoVM.DatabaseServerSize = SQLService.GetDBServerSize();
                dbInfoVM.DatabaseFileSize = SQLService.GetDBFileSize();
            }
            catch
            {
                // If either size query throws, the whole payload becomes null rather than partly
                // filled, and the heartbeat is still sent.
                dbInfoVM = null;
            }

            return dbInfoVM;
        }
    }
}
