/*
 * Unless Utility.IsDebug() is true, calls the RCCP API's PatchUsageTypeToCounterUsageConfiguration
 * action and returns its response. On failure a non-central server rethrows, while the central
 * server returns a fresh response that carries the exception.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using System;

namespace Scheduler.Quartz.MISCJob
{
	class PatchUsageTypeToCounterUsageConfigurationJob : IJob
	{
		public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
		{
			if (!Utility.IsDebug())
				JobPerformService.PerformGeneralJob(PerformPatchUsageTypeToCounterUsageConfigurationJob);
		}
		private ResponseVM PerformPatchUsageTypeToCounterUsageConfigurationJob()
		{
			var response = new ResponseVM();
			try
			{
				var jobName = GetType().Name;
				response = Utility.GetModelFromAPICall<ResponseVM>(Utility.RCCPUrl + "/api/action/PatchUsageTypeToCounterUsageConfiguration");
				// The job name is logged only after the call returns, so a call that throws is not
				// logged.
				Utility.LogWriter(jobName, Utility.AlwaysWriteLogByCategory);
			}
			catch (Exception ex)
			{
				if (!Utility.IsCentralServer)
					throw ex;
				response.ExceptionObj = ex;
			}
			return response;
		}
	}
}
