using System;
using Scheduler.Service;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Helper;
using System.Linq;
using Scheduler.Model;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Scheduler.Quartz
{
    class PullVCountData : global::Quartz.IJob
    {
        async System.Threading.Tasks.Task global::Quartz.IJob.Execute(global::Quartz.IJobExecutionContext context)
        {
            // Truncated to the hour, in the same "yyyy-MM-dd HH:mm:ss" shape the retry pass parses
            // back out of the missing log.
            var localTimeNow = DateTime.Now.ToString("yyyy-MM-dd HH:00:00");
            var missingLogFilePath = Utility.LogDirectory + "VCountMissingDataLog.txt";
            string apiURL = Utility.RCCPUrl + "api/action/";
            Utility.CreateFileIfNotExists(missingLogFilePath);
            List<VCountCountingDataModel.Hour> validHours = new List<VCountCountingDataModel.Hour>();
            List<VCountCountingDataModel.Credential> credentials = new List<VCountCountingDataModel.Credential>();
            // Read before this run writes any log, so it reflects the previous run; with no such
            // log yet, as on a fresh install, it is now and no gap is queued.
            var lastRun = getLastRun();
            Utility.LogWriter(GetType().Name);

            //get the daily counting data from VCount
            Utility.WriteLog("Starting to pull data from V-Count", "PullVCountData", "MiscLogs");

            //This is the API base url of VCount server 
            string deviceApi = @"https://cloud.v-count.com/api/v4/vcountapi";

            //Get the credential list
            try
            {
                string credentialURL = apiURL + @"GetVCCredentials";
                string resultString = "";

                Task task = Task.Run(async () =>
                {
                    //Get list of credentials
                    HttpClientHandler HttpClientHandler = new HttpClientHandler()
                    {
                        Proxy = RCMService.GetProxyServer()
                    };
                    var httpClient = new HttpClient(HttpClientHandler);
                    httpClient.Timeout = TimeSpan.FromMinutes(50);

                    var response = await httpClient.GetAsync(credentialURL);

                    resultString = await response.Content.ReadAsStringAsync();

                    // Compares the status name rather than the numeric code; any status other than
                    // 200 OK aborts the whole pull.
                    if (response.StatusCode.ToString().ToLower() != "ok")
                    {
                        Utility.WriteLog("Failed to retrieve credential list for VCount API calls. Missing data logged for all.", "PullVCountData", "MiscLogs");
                        Utility.WriteToFile("all|" + localTimeNow, missingLogFilePath);
                        throw new Exception("Failed to retrieve list of credentials.");
                    }

                    // This only checks that the counting service answers; the body is not read.
                    response = await httpClient.GetAsync(deviceApi);

                    if (response.StatusCode.ToString().ToLower() != "ok")
                    {
                        Utility.WriteLog("Failed to access V-Count API. Missing data logged for all.", "PullVCountData", "MiscLogs");
                        Utility.WriteToFile("all|" + localTimeNow, missingLogFilePath);
                        throw new Exception("Failed to access V-Count");
                    }
                });

                task.Wait();

                // resultString is filled inside the task, so this must come after task.Wait().
                credentials.AddRange(JsonConvert.DeserializeObject<List<VCountCountingDataModel.Credential>>(resultString));

                //Iterate credentials in credentialList
                foreach (var credential in credentials)
                {
                    TimeZoneInfo companyTimeZone = TimeZoneInfo.FindSystemTimeZoneById(credential.Timezone);
                    DateTime currentSystemTime = System.DateTime.Now;
                    // Converts to the company's zone, then steps back one hour so the finished
                    // hour is requested, not the one in progress. For example, server 14:37
                    // becoming 09:37 company time gives 08:00.
                    DateTime convertedSystemTime = TimeZoneInfo.ConvertTime(currentSystemTime, companyTimeZone).AddHours(-1);
                    // Drops minutes and seconds so the value equals an hourly TimeFormatted
                    // exactly in the filter below.
                    DateTime convertedCompanyTime = new DateTime(convertedSystemTime.Year, convertedSystemTime.Month, convertedSystemTime.Day, convertedSystemTime.Hour, 0, 0);

                    var result = GetAllHoursByCredential(credential, convertedCompanyTime);

                    if (result == null)
                    {
                        // A failed credential is logged by company code so the retry pass can look
                        // it up in the credential list.
                        Utility.WriteToFile(credential.CompanyCode + "|" + localTimeNow, missingLogFilePath);
                    }
                    else
                    {
                        // The service returns the whole day, so only the single target hour is
                        // kept for each credential.
                        validHours.AddRange(result.FindAll(s => s.TimeFormatted == convertedCompanyTime));
                    }
                }

                if (validHours.Count > 0)
                {
                    InsertValidData(validHours, missingLogFilePath);
                }
            }
            catch (Exception e)
            {
                Utility.WriteLog("PullVCountData failed: Error Message " + Utility.ProcessExceptionDetails(e), "PullVCountData", "MiscLogs");
                Utility.WriteToFile("all|" + localTimeNow, missingLogFilePath);
            }

            try
            {
                var validMissingHours = new List<VCountCountingDataModel.Hour>();

                // A gap of more than two hours since the last log write means scheduled runs were
                // skipped. Every hour from the one after lastRun up to now is queued as an "all"
                // row.
                if ((DateTime.Now - lastRun).TotalHours > 2)
                {
                    Utility.WriteLog("Gap detected in Scheduler. Adding gaps into missing log...", "PullVCountData", "MiscLogs");

                    lastRun = lastRun.AddHours(1);

                    while (lastRun < DateTime.Now)
                    {
                        Utility.WriteToFile("all|" + lastRun.ToString("yyyy-MM-dd HH:00:00"), missingLogFilePath);
                        lastRun = lastRun.AddHours(1);
                    }
                }

                var missingLog = File.ReadAllText(missingLogFilePath);

                if (missingLog.Length > 0)
                {
                    Utility.WriteLog("Missing data exists -- re-updating.", "PullVcountData", "MiscLogs");

                    // Splitting on '\n' leaves '\r' on Windows line endings and an empty last
                    // entry; both are handled below.
                    var missingLogArray = missingLog.Split('\n').ToList();
                    var secondMissingDataLog = Utility.LogDirectory + "secondMissingDataLog.txt";
                    // A pass that recovered nothing left its rows here; they are still in the main log.
                    Utility.DeleteFileIfExists(secondMissingDataLog);
                    Utility.CreateFileIfNotExists(secondMissingDataLog);
                    var missingDataRetried = new List<string>();
                    var gapTimes = new List<DateTime>();

                    foreach (var data in missingLogArray)
                    {
                        if (data.Equals(""))
                        {
                            continue;
                        }

                        var dataInfo = data.Split('|').ToList();
                        // Strips leftover line endings so ParseExact sees exactly "yyyy-MM-dd
                        // HH:mm:ss".
                        dataInfo[1] = dataInfo[1].Replace("\r\n", "").Replace("\r", "").Replace("\n", "");

                        // "all" rows are not retried one by one. Their times are gathered and
                        // handled together by a single sentinel row.
                        if (dataInfo[0].Equals("all"))
                        {
                            gapTimes.Add(DateTime.ParseExact(dataInfo[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            missingDataRetried.Add(data);
                        }
                    }

                    if (gapTimes.Count != 0)
                    {
                        // An hour queued twice, by a failed run and a gap, is pulled once.
                        gapTimes = gapTimes.Distinct().ToList();
                        // Sentinel row that makes the loop below run the "all" branch once. Its
                        // own timestamp is not used; the real hours come from gapTimes.
                        missingDataRetried.Add("all|2000-01-01 12:00:00");
                    }

                    foreach (var data in missingDataRetried)
                    {
                        if (data.Equals(""))
                        {
                            continue;
                        }

                        // parse missing data
                        var dataInfo = data.Split('|').ToList();
                        dataInfo[1] = dataInfo[1].Replace("\r\n", "").Replace("\r", "").Replace("\n", "");

                        DateTime logServerTime = DateTime.ParseExact(dataInfo[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); 
                        string logServerTimeString = logServerTime.ToString("yyyy-MM-dd HH:mm:ss");

                        if (dataInfo[0].Equals("all"))
                        {
                            foreach (VCountCountingDataModel.Credential credential in credentials)
                            {
                                var result = new List<VCountCountingDataModel.Hour>();

                                for (int i = 0; i < gapTimes.Count; i++)
                                {
                                    var companyTime = GetConvertedCompanyTime(credential.Timezone, gapTimes[i]);
                                    var gapTimeString = gapTimes[i].ToString("yyyy-MM-dd HH:mm:ss");

                                    // The service answers per whole company-local day, so a new
                                    // query is made only when that date differs from the previous
                                    // gap entry's. Entries on the same day reuse the earlier result.
                                    if (i == 0 || GetConvertedCompanyTime(credential.Timezone, gapTimes[i - 1]).Date != companyTime.Date)
                                    {
                                        result = GetAllHoursByCredential(credential, companyTime);

                                        if (result == null)
                                        {
                                            Utility.WriteLog("2nd Error at retrieving hourly data for: " + credential.CompanyCode + " at log time " + gapTimeString, "PullVCountData", "MiscLogs");
                                        }
                                    }

                                    if (result == null)
                                    {
                                        // Each gap hour of a failed day is logged for the company,
                                        // so the next pass retries it.
                                        Utility.WriteToFile(credential.CompanyCode + "|" + gapTimeString, secondMissingDataLog);
                                        continue;
                                    }

                                    // The company-local hour, as for a company row.
                                    var found = result.FindAll(s => s.TimeFormatted == companyTime);
                                    found.ForEach(s => s.LogServerTime = gapTimeString);
                                    validMissingHours.AddRange(found);
                                }
                            }
                        }
                        else if (credentials.Any(s => s.CompanyCode == dataInfo[0]))
                        {
                            var credential = credentials.Find(s => s.CompanyCode == dataInfo[0]);
                            var logCompanyLocalTime = GetConvertedCompanyTime(credential.Timezone, logServerTime);

                            // retrieve all hourly data (between very very old time until logged time) for company with wrong time
                            var result = GetAllHoursByCredential(credential, logCompanyLocalTime);

                            if (result == null)
                            {
                                Utility.WriteLog("2nd Error at retrieving hourly data for: " + credential.CompanyCode + " at log time " + logServerTimeString, "PullVCountData", "MiscLogs");
                                Utility.WriteToFile(credential.CompanyCode + "|" + logServerTimeString, secondMissingDataLog);
                                continue;
                            }

                            // get missing hourly data for store with wrong serial number 
                            result.ForEach(s => s.LogServerTime = logServerTimeString);
                            validMissingHours.AddRange(result.FindAll(s => s.TimeFormatted == logCompanyLocalTime));
                        }
                        else if (dataInfo[0] != "")
                        {
                            var companyCode = "";
                            string responseString = "";
                            // Serial rows are resolved to their owning company through the central
                            // server, then that company's day is queried.
                            Task task = Task.Run(async () =>
                            {
                                HttpClientHandler HttpClientHandler = new HttpClientHandler()
                                {
                                    Proxy = RCMService.GetProxyServer()
                                };

                                var paddedSerial = PadSerial(dataInfo[0]);
                                var httpClient = new HttpClient(HttpClientHandler);
                                httpClient.Timeout = TimeSpan.FromMinutes(50);
                                var response = await httpClient.GetAsync(apiURL + @"GetCompanyCodeBySerial?serial=" + paddedSerial);


                                responseString = await response.Content.ReadAsStringAsync();

                                if (response.StatusCode == HttpStatusCode.NotFound)
                                {
                                    Utility.WriteToFile(dataInfo[0] + "|" + logServerTimeString, secondMissingDataLog);
                                    Utility.WriteLog(dataInfo[0] + " does not exist or there was an error.", "PullVCountData", "MiscLogs");
                                    return;
                                }

                                // The body is a JSON string, so its quotes are removed to get the
                                // bare company code.
                                companyCode = responseString.Replace("\"", "");

                                var credential = credentials.Find(s => s.CompanyCode == companyCode);

                                if (credential != null)
                                {
                                    var logCompanyLocalTime = GetConvertedCompanyTime(credential.Timezone, logServerTime);

                                    // retrieve all hourly data (between yesterday until logged time) for counter with wrong serial
                                    var result = GetAllHoursByCredential(credential, logCompanyLocalTime);

                                    if (result == null)
                                    {
                                        Utility.WriteLog("2nd Error at retrieving hourly data for: " + credential.CompanyCode + " at log time " + logServerTimeString, "PullVCountData", "MiscLogs");
                                        Utility.WriteToFile(credential.CompanyCode + "|" + logServerTimeString, secondMissingDataLog);
                                    }
                                    else
                                    {
                                        // get missing hourly data for store with wrong serial number 
                                        int rawSerial = Int32.Parse(dataInfo[0]);
                                        result.ForEach(s => s.LogServerTime = logServerTimeString);
                                        // Only the one counter's hour is kept. The serial is
                                        // compared as an integer against Store, so leading zeros
                                        // and padding do not matter.
                                        validMissingHours.AddRange(result.FindAll(s => s.TimeFormatted == logCompanyLocalTime && s.Store == rawSerial));
                                    }
                                }
                                else
                                {
                                    Utility.WriteLog("Camera not owned by any owners in VCount credential list: " + dataInfo[0], "PullVCountData", "MiscLogs");
                                    Utility.WriteToFile(dataInfo[0] + "|" + logServerTimeString, secondMissingDataLog);
                                }


                            });
                            task.Wait();
                        }

                    }

                    // insert consolidated missing data
                    if (validMissingHours.Count > 0)
                    {
                        Utility.WriteLog("Missing Data collected, now inserting into Database.", "PullVCountData", "MiscLogs");
                        // Upload failures go to the second log, so it holds everything still
                        // outstanding after this pass.
                        InsertValidData(validMissingHours, secondMissingDataLog);

                        // overwrite old missing data log with most updated 
                        var updatedMissingData = File.ReadAllText(secondMissingDataLog);
                        if (updatedMissingData.Length > 0)
                        {
                            // The second log replaces the main log. Rows that were not retried and
                            // were not re-logged are dropped here.
                            File.WriteAllText(missingLogFilePath, updatedMissingData);
                            Utility.WriteLog("Not all missing data successfully updated.", "PullVCountData", "MiscLogs");
                        }
                        else
                        {
                            Utility.WriteLog("All missing data successfully updated.", "PullVCountData", "MiscLogs");
                            File.WriteAllText(missingLogFilePath, String.Empty);
                        }
                        Utility.DeleteFileIfExists(secondMissingDataLog);
                    }
                }
                else
                {
                    Utility.WriteLog("No missing data was logged.", "PullVCountData", "MiscLogs");
                }
            }
            catch (Exception e)
            {
                Utility.WriteLog("PullVCountData failed: Error Message " + Utility.ProcessExceptionDetails(e), "PullVCountData", "MiscLogs");
            }

            Utility.WriteLog("PullVCountData has ended.", "PullVCountData", "MiscLogs");
        }

        public DateTime GetConvertedCompanyTime(string companyTimezone, DateTime serverTime)
        {
            TimeZoneInfo companyTimeZone = TimeZoneInfo.FindSystemTimeZoneById(companyTimezone);
            // Same shift as the first pass: company zone minus one hour, cut to the hour. For
            // example, 2000-01-01 12:00 server time becoming 07:00 gives 06:00.
            DateTime convertedSystemTime = TimeZoneInfo.ConvertTime(serverTime, companyTimeZone).AddHours(-1);
            return new DateTime(convertedSystemTime.Year, convertedSystemTime.Month, convertedSystemTime.Day, convertedSystemTime.Hour, 0, 0);

        }

        public List<VCountCountingDataModel.Hour> GetAllHoursByCredential(VCountCountingDataModel.Credential credential, DateTime convertedDateTime)
        {

            //This is the API base url of VCount server 
            string apiURL = @"https://cloud.v-count.com/api/v4/vcountapi";

            byte[] response;
            // start_date and finish_date are both this day, so the response covers one whole
            // company-local day.
            string givenDate = convertedDateTime.ToString("yyyy-MM-dd");

            try
            {
                using (var client = new WebClient())
                {
                    if (RCMService.GetProxyServerDetails().ProxyEnabled)
                    {
                        client.Proxy = RCMService.GetProxyServer();
                    }

                    response = client.UploadValues(apiURL,
                        new NameValueCollection
                        {
                            {"username", credential.UserName},
                            {"password", credential.Password},
                            {"format", "json"},
                            {"start_date", givenDate},
                            {"finish_date", givenDate},
                            {"store", "device"}
                        });
                }

                var responseString = Encoding.UTF8.GetString(response);

                // Bad credentials come back as the literal body "401" rather than as an HTTP
                // error, so they are checked before parsing.
                if (responseString == "401")
                {
                    Utility.WriteLog("Incorrect Credentials for: " + credential.CompanyCode, "PullVCountData", "MiscLogs");
                    return null;
                }

                Utility.WriteLog("Accessed V-Count API for: " + credential.CompanyCode, "PullVCountData", "MiscLogs");
                // The converter reads timestamps in "yyyy-MM-dd HH:mm:ss", which the hour filters
                // compare against.
                var result = JsonConvert.DeserializeObject<List<VCountCountingDataModel.Hour>>(responseString,
                    new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd HH:mm:ss" });
                return result; //return all data by credential
            }
            catch (Exception e)
            {
                Utility.WriteLog("Error while attempting to get Hour object: " + e + "Missing data logged for " +
                                 credential.CompanyCode, "PullVCountData", "MiscLogs");
                // null means this credential failed; callers log it as missing, and an empty list
                // would mean no data.
                return null;
            }
        }

        public void InsertValidData(List<VCountCountingDataModel.Hour> validHours, string missingDataLog)
        {
            /**
            * Upload hourly counting data per counter serial
            **/

            Utility.WriteLog("Inserting " + validHours.Count.ToString() + " data to database.", "PullVCountData", "MiscLogs");

            var task = Task.Run(async () =>
            {
                try
                {
                    // Each hour is posted separately, one record per request, keyed by the padded
                    // counter serial.
                    foreach (var data in validHours)
                    {
                        // 1) transform all the data from the json data into a list of CountingHourlyValue model
                        var hour = new VCountCountingDataModel.CountingHourlyValue
                        {
                            LocalTime = data.TimeFormatted,
                            invalue = data.In,
                            outvalue = data.Out,
                            IsActive = 0
                        };

                        var hourData = new List<VCountCountingDataModel.CountingHourlyValue>();
                        hourData.Add(hour);

                        // 2) Post to the hourly API 
                        var serial = data.Store.ToString();
                        var paddedSerial = PadSerial(serial);

                        Utility.WriteLog("Contacting with server to upload countingdata for serial : " + serial,
                            "PullVCountData", "MiscLogs");

                        HttpClientHandler HttpClientHandler = new HttpClientHandler()
                        {
                            Proxy = RCMService.GetProxyServer()
                        };
                        using var client = new HttpClient(HttpClientHandler);
                        client.Timeout = TimeSpan.FromMinutes(50);
                        var uploadHourlyURL =
                            Utility.RCCPUrl + "api/action/UploadCountingHourlyVCount?serial=" + paddedSerial;
                        var content = new StringContent(JsonConvert.SerializeObject(hourData), Encoding.UTF8,
                            "application/json");

                        using var response = await client.PostAsync(uploadHourlyURL, content);

                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            Utility.WriteLog("Successfully uploaded hourly data for " + data.Store.ToString(),
                                "PullVCountData", "MiscLogs");
                        }
                        else if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            Utility.WriteLog("VCount camera not found for " + data.Store.ToString() + ". Missing data logged for " + serial,
                                "PullVCountData", "MiscLogs");
                            // The row is keyed by serial with the hour's own log time (the current
                            // hour in the first pass), so a retry goes through the serial lookup branch.
                            Utility.WriteToFile(serial + "|" + (data.LogServerTime ?? DateTime.Now.ToString("yyyy-MM-dd HH:00:00")),
                                missingDataLog);
                        }
                        else
                        {
                            Utility.WriteLog("Failed to upload hourly data for: " + data.Store.ToString() + ", Status Code: " + response.StatusCode.ToString() + ". Missing data logged for " + serial,
                                "PullVCountData", "MiscLogs");
                            Utility.WriteToFile(serial + "|" + (data.LogServerTime ?? DateTime.Now.ToString("yyyy-MM-dd HH:00:00")),
                                missingDataLog);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception stops the remaining uploads in this batch and queues an "all"
                    // row for each hour of the batch instead (the current hour in the first pass).
                    foreach (var logServerTime in validHours.Select(s => s.LogServerTime ?? DateTime.Now.ToString("yyyy-MM-dd HH:00:00")).Distinct())
                    {
                        Utility.WriteToFile("all|" + logServerTime, missingDataLog);
                    }
                    Utility.WriteLog("Error is: " + e.Message + ". Missing data logged for all.", "PullVCountData",
                        "MiscLogs");
                    Utility.WriteLog("ErrorMessage: " + Utility.ProcessExceptionDetails(e), "PullVCountData",
                        "MiscLogs");
                }
            });

            // Blocks the job thread until every upload has been attempted, so the log files are
            // complete before they are read.
            task.Wait();
            Utility.WriteLog("All insertion attempts carried out.", "PullVCountData", "MiscLogs");

        }


        /// <summary>
        /// Pads serials shorter than 12 characters to 12 by adding "a" and then leading zeros. For
        /// example, "12345" becomes "a12345" and then "000000a12345". An 11-character serial only
        /// gets the "a", and serials of 12 or more characters are returned unchanged.
        /// </summary>
        public string PadSerial(string serial)
        {
            if (serial.Length < 12)
            {
                if (serial.Length + 1 == 12)
                {
                    serial = "a" + serial;
                }
                else
                {
                    serial = "a" + serial;
                    // The loop starts at the length after "a" was added, so exactly 12 minus that
                    // length zeros are prepended.
                    for (var i = serial.Length; i < 12; i++)
                    {
                        serial = "0" + serial;
                    }
                }
            }
            return serial;
        }

        public DateTime getLastRun()
        {
            // Uses the newest write time among matching log files as the time of the last run.
            IEnumerable<FileSystemInfo> files = new DirectoryInfo(Utility.LogDirectory + "MiscLogs").GetFileSystemInfos().Where(w => w.Name.Contains("PullVCountData"));
            files = files.OrderByDescending(w => w.LastWriteTime);
            var lastRun = files.FirstOrDefault()?.LastWriteTime ?? DateTime.Now;

            return lastRun;
        }
    }
}
