/*
 * Unless Utility.IsDebug() is true, asks the RCCP API to run PatchCompanyEmailOutpostServer and
 * returns its response. On failure a non-central server rethrows, while the central server returns
 * a fresh response that carries the exception.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using System;

namespace Scheduler.Quartz.MISCJob
{
	class PatchCompanyEmailOutpostServerJob : IJob
	{
		public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
		{
			if (!Utility.IsDebug())
				JobPerformService.PerformGeneralJob(PerformPatchCompanyEmailOutpostServerJob);
		}
		private ResponseVM PerformPatchCompanyEmailOutpostServerJob()
		{
			var response = new ResponseVM();
			try
			{
				response = Utility.GetModelFromAPICall<ResponseVM>(Utility.RCCPUrl + "/api/action/PatchCompanyEmailOutpostServer");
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
