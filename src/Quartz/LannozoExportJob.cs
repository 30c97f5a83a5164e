/*
 * Quartz job that asks a fixed portal endpoint to trigger a Lannozo export. It runs only when
 * Utility.IsDebug() is false and the server is central. PerformGeneralJob wraps the call and logs
 * under Log\ExportLog with a name built from the job key.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;

namespace Scheduler.Quartz
{
    internal class LannozoExportJob : IJob
    {
        #region ImplementationOfIjob
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            if (!Utility.IsDebug() && Utility.IsCentralServer)
            {
                JobPerformService.PerformGeneralJob(() => { return PerformLannozoExportJob(); }, "Log\\ExportLog", "LannozoExport_" + context.JobDetail.Key.Name);
            }
        }
        #endregion

        #region Methods
        private ResponseVM PerformLannozoExportJob()
        {
            return Utility.GetModelFromAPICall<ResponseVM>("https://portal.example/api/action/TriggerLannozoExport", true);
        }
        #endregion
    }
}
