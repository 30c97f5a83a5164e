/*
 * Quartz job that, unless IsDebug reports true, has JobPerformService.PerformGeneralJob make a
 * call to the PatchUserSiteGroupLink action on the RCCPUrl server. On failure, a non-central
 * server rethrows the exception, and the central one attaches it to the returned response.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using static Scheduler.Helper.Utility;

namespace Scheduler.Quartz.MISCJob
{
    class PatchUserSiteGroupLinkJob : IJob
    {
        async System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context)
        {
            if (!IsDebug())
            {
                JobPerformService.PerformGeneralJob(PerformPatchUserSiteGroupLinkJob);
            }
        }

        ResponseVM PerformPatchUserSiteGroupLinkJob()
        {
            ResponseVM resp = new ResponseVM();
            try
            {
                string jobName = this.GetType().Name;
                resp = GetModelFromAPICall<ResponseVM>(RCCPUrl + "/api/action/PatchUserSiteGroupLink", true);
                LogWriter(jobName, LogAction.PerformJobCompleted);
            }
            catch (System.Exception ex)
            {
                if (!IsCentralServer)
                    throw ex;

                resp.ExceptionObj = ex;
            }

            return resp;
        }
    }
}
