/*
 * Quartz job that, unless Utility.IsDebug() reports a debug run, calls the RCCP counter
 * health-check notification endpoint through JobPerformService.PerformGeneralJob.
 * DisallowConcurrentExecution keeps runs of this job from overlapping.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;

namespace Scheduler.Quartz
{
    [DisallowConcurrentExecution]
    public class HealthCheckNotification : IJob
    {
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            if(!Utility.IsDebug())
                JobPerformService.PerformGeneralJob(TriggerHealthCheckNotificationAPI);
        }

        private ResponseVM TriggerHealthCheckNotificationAPI()
        {
                return Utility.GetModelFromAPICall<ResponseVM>(Utility.RCCPUrl + "/api/action/CounterHealthCheckNotification");
        }
    }
}
