/*
 * Quartz job that starts a firmware upgrade through the firmwareAutomation action of the server at
 * the configured url. The url and a JSON list of release configs come from the job data map, and
 * only the first config is used. Its upgrade count, beta flag and camera type go into the query
 * string together with the host name of url. The request runs in a task started with Task.Run, and
 * errors from it are logged inside that task.
 */
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using Quartz;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static Scheduler.Helper.Utility;
using System.Collections.Generic;

namespace Scheduler.Quartz
{
    class UpgradeFirmware : IJob
    {
        async System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context)
        {
            string jobName = this.GetType().Name;
            try
            {
                Utility.LogWriter(jobName, LogAction.PerformJob);
                var dataMap = context.JobDetail.JobDataMap;
                var url = dataMap.GetString("url");
                var counterFirmwareReleaseConfigJson = dataMap.GetString("counterFirmwareReleaseConfigJson");

                Utility.WriteLog("Starting Upgrade Firmware - " + url, "UpgradeFirmware", "MiscLogs");

                // A null or empty config ends the run before any request is made.
                if (string.IsNullOrEmpty(counterFirmwareReleaseConfigJson))
                {
                    Utility.WriteLog("Firmware upgrade's config is empty. Return...", "UpgradeFirmware", "MiscLogs");
                    return;
                }

                var firmwareReleaseConfigs = JsonConvert.DeserializeObject<List<upgradeFirmwareViewModel>>(counterFirmwareReleaseConfigJson);
                // An empty list gives null here, and reading its fields inside the task then
                // throws into that task's catch.
                var counterFirmwareReleaseData = firmwareReleaseConfigs.FirstOrDefault();
                var resultCode = "";
                Task.Run(async () =>
                {
                    var HttpClientHandler = new HttpClientHandler { Proxy = RCMService.GetProxyServer() };
                    using var httpClient = new HttpClient(HttpClientHandler);
                    httpClient.Timeout = TimeSpan.FromMinutes(50);

                    try
                    {
                        Utility.WriteLog("Upgrading Firmware. StatusCode:" + resultCode, "UpgradeFirmware", "MiscLogs");
                        // An invalid url throws here, and the catch below logs the error together
                        // with the url.
                        Uri uri = new Uri(url);
                        // Only the host name, without scheme or port, goes into serverAddress.
                        string hostname = uri.Host;
                        var properURL = string.Format("{0}/Api/Action/firmwareAutomation?upgradeCount={1}&isBetaRelease={2}&counterCameraType={3}&serverAddress={4}", url,
                            counterFirmwareReleaseData.upgradeCount, counterFirmwareReleaseData.isBetaRelease, counterFirmwareReleaseData.counterCameraType, hostname);
                        // GetStringAsync throws on a non-success status, and Result blocks this
                        // task until the body arrives or the 50-minute timeout passes.
                        resultCode = httpClient.GetStringAsync(properURL).Result;
                        Utility.WriteLog(" Upgrade Firmware ended. StatusCode:" + resultCode, "UpgradeFirmware", "MiscLogs");
                    }
                    catch (Exception e)
                    {
                        Utility.WriteLog("error is: " + e.Message, "UpgradeFirmware", "MiscLogs");
                        Utility.WriteLog("ErrorMessage: " + Utility.ProcessExceptionDetails(e), "UpgradeFirmware", "MiscLogs");
                        Utility.WriteLog("URL: " + url, "UpgradeFirmware", "MiscLogs");
                    }
                });
                Utility.LogWriter(jobName, LogAction.PerformJobCompleted);
                Utility.WriteLog(" Upgrade Firmware ended. StatusCode:" + resultCode, "UpgradeFirmware", "MiscLogs");
            }
            catch (Exception ex)
            {
                Utility.LogWriter(jobName, LogAction.Exception, ex);
                Utility.WriteLog(" Upgrade Firmware failed: Error Message " + Utility.ProcessExceptionDetails(ex), "UpgradeFirmware", "MiscLogs");
            }
        }
    }
}
