/*
 * Quartz job that asks a fixed portal endpoint to trigger an Elvitra export. It runs only when
 * Utility.IsDebug() is false and the server is central. PerformGeneralJob wraps the call and logs
 * under Log\ExportLog with a name built from the job key.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;

namespace Scheduler.Quartz
{
    internal class ElvitraExportJob : IJob
    {
        #region ImplementationOfIjob
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            if (!Utility.IsDebug()&& Utility.IsCentralServer)
            {
                JobPerformService.PerformGeneralJob(() => { return PerformExportJob(); }, "Log\\ExportLog", "ElvitraExport_" + context.JobDetail.Key.Name);
            }
        }
        #endregion

        #region Methods
        private ResponseVM PerformExportJob()
        {
            return Utility.GetModelFromAPICall<ResponseVM>("https://portal.example/api/action/TriggerElvitraExport", true);
        }
        #endregion
    }
}
