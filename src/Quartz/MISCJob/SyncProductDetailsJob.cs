/*
 * Only on the central server and when Utility.IsDebug() is false, calls the RCCP API's
 * SyncProductDetails action, logs the job name and returns the response. Errors are stored on the
 * response unless IsCentralServer reads false.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using System;

namespace Scheduler.Quartz.MISCJob
{
	class SyncProductDetailsJob : IJob
	{
		public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
		{
			if (!Utility.IsDebug() && Utility.IsCentralServer)
				JobPerformService.PerformGeneralJob(PerformSyncProductDetailsJob);
		}
		private ResponseVM PerformSyncProductDetailsJob()
		{
			var response = new ResponseVM();
			try
			{
				if (Utility.IsCentralServer)
				{
					var jobName = GetType().Name;
					response = Utility.GetModelFromAPICall<ResponseVM>(Utility.RCCPUrl + "/api/action/SyncProductDetails");
					Utility.LogWriter(jobName, Utility.AlwaysWriteLogByCategory);
				}
			}
			catch (Exception ex)
			{
				// Execute calls this only when IsCentralServer is true, so the rethrow applies
				// only if that value reads false here.
				if (!Utility.IsCentralServer)
					throw ex;
				response.ExceptionObj = ex;
			}
			return response;
		}
		
	}
}
