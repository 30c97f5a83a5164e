/*
 * Gives a scheduler process static helpers for paths, configuration, HTTP calls, logging and file
 * handling. It finds its own bin and root folders from the entry assembly, and finds a sibling web
 * application's root by cutting the base directory at "fensatix". It reads settings from that
 * application's Web.config, and RCCPUrl plus a system-settings call yield the data API URL that
 * the OData helpers query. File writers create every missing directory level before writing, and
 * both log writers prune old files after each write. Nested mappers turn IDataReader rows or JSON
 * files into objects or dictionaries.
 */
namespace Scheduler.Helper
{
    using NodaTime;
    using Newtonsoft.Json;
    using Scheduler.Model;
    using Scheduler.Service;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Holds only static members apart from the nested mapper classes. ServerGUID and ServerName
    /// are process-wide values that callers assign, and the static readonly paths below are
    /// computed during type initialization, so SchedulerRoot and RCCPRoot must succeed at that
    /// point.
    /// </summary>
    internal class Utility
    {
        /// <summary>
        /// Re-reads and re-parses Web.config on every access, and yields an empty string when the
        /// key is absent.
        /// </summary>
        public static string RCCPUrl
        {
            get { return GetRCCPConfig("IxroLinControlPanelURL"); }
        }
        /// <summary>
        /// Same lookup as RCCPUrl, for the CentralServerURL key.
        /// </summary>
        public static string CentralRCCPUrl
        {
            get { return GetRCCPConfig("CentralServerURL"); }
        }

        /// <summary>
        /// Null until a caller assigns it. AggregationServerUrl takes its last five characters to
        /// build a token.
        /// </summary>
        public static string ServerGUID { get; set; } = null;

        public static string ServerName { get; set; } = null;

        /// <summary>
        /// Plain ordinal string equality, so a GUID that differs from the constant only in letter
        /// case is not treated as the central server.
        /// </summary>
        public static bool IsCentralServer => ServerGUID == Constant.TORTELIOServerGUID;

        /// <summary>
        /// Returns the IxroLinModules folder that sits beside the RCCP root, or returns the RCCP
        /// root's parent itself when that parent is already named IxroLinModules.
        /// </summary>
        public static string IxroLinModuleRoot()
        {
            string ModuleRoot = "";
            try
            {
                // Resolving "..\" gives the parent of the root. For example, C:\Sites\Panel\
                // resolves to C:\Sites\, whose name "Sites" is not IxroLinModules, so the result
                // is C:\Sites\IxroLinModules\.
                string relativeFolder = System.IO.Path.GetFullPath(System.IO.Path.Combine(RCCPRoot(), "..\\"));
                string folderName = new DirectoryInfo(relativeFolder).Name;
                ModuleRoot = (folderName == "IxroLinModules") ? relativeFolder : relativeFolder + "IxroLinModules\\";
                // The directory helper swallows its own errors, so the catch below is reached only
                // when the path calls above throw.
                CreateMultipleDirectoryIfNotExists(ModuleRoot);
            }
            catch
            {
                string relativeFolder = System.IO.Path.GetFullPath(System.IO.Path.Combine(RCCPRoot(), "..\\"));
                string folderName = new DirectoryInfo(relativeFolder).Name;
                // The fallback works from the working directory with every occurrence of
                // IxroLinControlPanel\bin removed, and it creates no directory.
                ModuleRoot = (folderName == "IxroLinModules") ? System.Environment.CurrentDirectory.Replace("IxroLinControlPanel\\bin", "") : System.Environment.CurrentDirectory.Replace("IxroLinControlPanel\\bin", "") + "IxroLinModules\\";
            }
            return ModuleRoot;
        }

        /// <summary>
        /// Formats message, stack trace and the inner exception's full ToString into one block. ex
        /// must not be null, and a missing inner exception leaves that field empty.
        /// </summary>
        public static string ProcessExceptionDetails(Exception ex)
        {
            // The leading newline puts the block on its own line when it is appended to other
            // text.
            string details = "\n";
            string innerException = ex.InnerException != null ? ex.InnerException.ToString() : "";
            details += "| ExceptionMessage: " + ex.Message + "\n";
            details += "| StackTrace: " + ex.StackTrace + "\n";
            details += "| InnerException: " + innerException + "\n";
            return details;
        }

        /// <summary>
        /// TemporaryDownloadDirectory sits under the scheduler root, LogDirectory under the bin
        /// folder and RCCPGeneratedFileDirectory under the web root. Each keeps a trailing
        /// backslash, because callers concatenate file names directly onto them.
        /// </summary>
        public static readonly string TemporaryDownloadDirectory = SchedulerRoot() + "TemporaryDownloadFolder\\";
        public static readonly string LogDirectory = SchedulerBinDirectory() + "Log\\";
        public static readonly string RCCPGeneratedFileDirectory = RCCPRoot() + "GeneratedFile\\";

        /// <summary>
        /// Folder of the entry executable, with a trailing backslash appended.
        /// </summary>
        public static string SchedulerBinDirectory()
        {
            return System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\";
        }

        /// <summary>
        /// Cuts the bin path at the first occurrence of "bin", matched case-sensitively, so
        /// C:\Sched\bin\Debug\ gives C:\Sched\. The path must contain "bin" and its earliest
        /// occurrence must be the bin folder, because IndexOf returning -1 makes Substring throw.
        /// </summary>
        public static string SchedulerRoot()
        {
            var bindir = SchedulerBinDirectory();
            return bindir.Substring(0, bindir.IndexOf("bin"));
        }

        /// <summary>
        /// Makes one HTTP request per call, with no caching, and returns the Data field as text.
        /// Each OData helper therefore costs an extra round-trip, and a null Data makes ToString
        /// throw.
        /// </summary>
        public static string DataManagerApiUrl()
        {
            return GetModelFromAPICall<APIResponseVM>(RCCPUrl + "Api/Action/GetSystemSettings?key=DataAPI").Data.ToString();
        }

        /// <summary>
        /// Any failure gives an empty string instead of an exception: ServerGUID null or shorter
        /// than five characters, a non-success HTTP status, or a null Data field.
        /// </summary>
        public static string AggregationServerUrl()
        {
            try
            {
                // The token is the GUID's last five characters followed by the eight-digit local
                // date, so a GUID ending in 9f3a1 gives 9f3a1 and then yyyyMMdd. Because
                // DateTime.Now is used, the token changes at local midnight.
                var token = ServerGUID.Substring(ServerGUID.Length - 5) + DateTime.Now.ToString("yyyyMMdd");

                    return GetModelFromAPICall<APIResponseVM>(RCCPUrl + "Api/Action/GetSystemSettings?key=AggregationServer&token=" + token).Data.ToString();
            }
            catch (Exception e)
            {
                return "";
            }
        }

        #region FileRelated

        /// <summary>
        /// Starts the executable directly without a console window and without capturing its
        /// output. When waitForExit is true, the calling thread blocks until the child process
        /// ends.
        /// </summary>
        public static void TriggerProcess(string filePath, bool waitForExit = true)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = filePath;
            psi.CreateNoWindow = true;
            psi.Verb = "runas";
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = false;
            psi.RedirectStandardOutput = false;

            Process process = Process.Start(psi);
            if (waitForExit)
                process.WaitForExit();
        }

        /// <summary>
        /// Replaces the file instead of appending, and defaults to Encoding.Unicode. WriteLine
        /// leaves a trailing newline after the text.
        /// </summary>
        public static void WriteToFileCreateNew(string filePath, string textToWrite, Encoding encoding = null)
        {
            // Deleting first is required, because FileMode.CreateNew throws when the file already
            // exists. Creating the directory chain first lets a path in a new folder succeed.
            DeleteFileIfExists(filePath);
            CreateMultipleDirectoryIfNotExists(Path.GetDirectoryName(filePath));
            encoding = encoding ?? Encoding.Unicode;
            using (StreamWriter file = new StreamWriter(new FileStream(filePath, FileMode.CreateNew, FileAccess.ReadWrite), encoding))
            {
                file.WriteLine(textToWrite);
            }
        }

        /// <summary>
        /// Joins the texts with CRLF and writes them through WriteToFile with StreamWriter's
        /// default encoding, not Unicode. A call with exactly one text binds to the Encoding
        /// overload instead, since C# prefers a normal-form match over an expanded params match.
        /// </summary>
        public static void WriteToFileCreateNew(string filePath, params string[] textsToWrite)
        {
            DeleteFileIfExists(filePath);
            WriteToFile(textsToWrite.GetJoinString("\r\n"), filePath);
        }

        public static void WriteLog(IEnumerable<string> lines, string filename, string folderName = "MiscLogs")
        {
            WriteLog(lines.GetJoinString("\r\n"), filename, folderName);
        }

        /// <summary>
        /// Writes to one file per name per UTC day, so "Sync.txt" becomes "Sync-dd-MM-yyyy.txt"
        /// under Log\MiscLogs\. Every exception is swallowed, so logging never throws to the
        /// caller.
        /// </summary>
        public static void WriteLog(string body, string filename, string folderName = "MiscLogs")
        {
            try
            {
                // Cuts from the first ".txt" onward, so "a.txt.old" becomes "a" before the date
                // suffix is added.
                if (filename.IndexOf(".txt") != -1)
                    filename = filename.Substring(0, filename.IndexOf(".txt"));

                filename = filename + "-" + DateTime.UtcNow.ToString("dd-MM-yyyy") + ".txt";

                string folderPath = LogDirectory + folderName + "\\";
                string filePath = folderPath + filename;

                CreateMultipleDirectoryIfNotExists(folderPath);
                CreateFileIfNotExists(filePath);

                // Each entry is a UTC timestamp line and then the body. The extra CRLF together
                // with WriteLine leaves a blank line between entries.
                body = "Datetime: " + DateTime.UtcNow.ToString("dd/MM/yyyy HH:mm:ss") + "\r\n" + body + "\r\n";

                using (StreamWriter file = new StreamWriter(filePath, true))
                {
                    file.WriteLine(body);
                }

                // Pruning runs after every write and removes any entry in this folder last written
                // over 14 days ago, whatever its log name.
                CleanUpOldFileByDays(folderPath, 14);
            }
            catch
            { }
        }

        /// <summary>
        /// Appends to the file, creating missing directories and an empty file first.
        /// </summary>
        public static void WriteToFile(string body, string filePath)
        {
            CreateMultipleDirectoryIfNotExists(Path.GetDirectoryName(filePath));
            CreateFileIfNotExists(filePath);
            using (StreamWriter file = new StreamWriter(filePath, true))
            {
                file.WriteLine(body);
            }
        }

        /// <summary>
        /// Returns the trimmed contents of version.txt in the base directory, or an empty string
        /// when that file does not exist.
        /// </summary>
        public static string GetSchedulerVersion()
        {
            string versionStr = "";
            string basedir = AppDomain.CurrentDomain.BaseDirectory;
            string versionFilePath = basedir + "\\version.txt";
            if (File.Exists(versionFilePath))
            {
                versionStr = File.ReadAllText(versionFilePath);
            }
            return versionStr.Trim();
        }

        #endregion

        #region RCCPConfig

        /// <summary>
        /// Looks up the raw setting and parses it as JSON. Any failure, including a missing
        /// Web.config or invalid JSON, yields default(T) instead of an exception.
        /// </summary>
        public static T GetRCCPConfig<T>(string keyname)
        {
            T result = default(T);
            try
            {
                result = ReadJson<T>(GetRCCPConfig(keyname));
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Takes the base directory up to the last "fensatix", matched case-insensitively, and
        /// drops the separator before it. C:\Sites\Panel\fensatix\Sched\bin\ gives C:\Sites\Panel\.
        /// Without "fensatix", lastIndex is -1 and Substring throws.
        /// </summary>
        public static string RCCPRoot()
        {
            string basedir = AppDomain.CurrentDomain.BaseDirectory;
            int lastIndex = basedir.ToLower().LastIndexOf("fensatix");
            string rootPath = basedir.Substring(0, lastIndex - 1);
            return rootPath + "\\";
        }

        /// <summary>
        /// Scans every &lt;add&gt; element in document order and returns the first match. A match
        /// on key returns its value attribute, as in appSettings, and a match on name returns
        /// connectionString, as in connectionStrings. Matching is ordinal and case-sensitive, and
        /// no match returns an empty string.
        /// </summary>
        public static string GetRCCPConfig(String keyname)
        {
            string rootFilePath = RCCPRoot() + "Web.config";
            string value = string.Empty;
            string appConfigFile = System.IO.File.ReadAllText(rootFilePath);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(appConfigFile);
            XmlNodeList nodeList = doc.GetElementsByTagName("add");
            foreach (XmlNode node in nodeList)
            {
                // The matched element must carry the attribute read below. Break ends the whole
                // scan, so later duplicates of a key are ignored.
                if (node.Attributes["key"] != null)
                    if (node.Attributes["key"].Value == keyname)
                    {
                        value = node.Attributes["value"].Value;
                        break;
                    }
                if (node.Attributes["name"] != null)
                    if (node.Attributes["name"].Value == keyname)
                    {
                        value = node.Attributes["connectionString"].Value;
                        break;
                    }
            }
            return value;
        }

        #endregion

        #region DirectoryRelated

        /// <summary>
        /// Rebuilds the path one backslash segment at a time and creates each missing level, so
        /// C:\a\b gives C:\, then C:\a\, then C:\a\b\. Per-level results are not checked, so true
        /// means only that the loop finished; a null path throws inside the try and returns false.
        /// </summary>
        public static bool CreateMultipleDirectoryIfNotExists(string dirPath)
        {
            bool isSuccess = false;
            try
            {
                // Only backslashes split the path, so forward slashes stay inside a segment.
                var paths = dirPath.Split('\\').ToList();
                var filterPath = "";

                foreach (string path in paths)
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        filterPath = filterPath + path + "\\";
                        CreateDirectoryIfNotExists(filterPath);
                    }
                }
                isSuccess = true;
            }
            catch { }

            return isSuccess;
        }

        /// <summary>
        /// Returns false only when the existence check or the creation throws.
        /// </summary>
        public static bool CreateDirectoryIfNotExists(string dirPath)
        {
            bool isSuccess = false;
            try
            {
                if (!Directory.Exists(dirPath))
                    Directory.CreateDirectory(dirPath);
                isSuccess = true;
            }
            catch { }

            return isSuccess;
        }

        /// <summary>
        /// The destination directory must already exist. File.Copy throws when the target exists
        /// and overwrite is false, while a missing source returns false without copying.
        /// </summary>
        public static bool CopyFileToDirectoryIfExists(string source, string destinationDir, bool overwrite = false, string fileName = null)
        {
            if (File.Exists(source))
            {
                fileName = fileName ?? Path.GetFileName(source);
                File.Copy(source, destinationDir + "\\" + fileName, overwrite);
                return true;
            }

            return false;
        }

        /// <summary>
        /// fileName is used as a search pattern, so wildcards such as *.zip match. Only the top
        /// level of the directory is searched.
        /// </summary>
        public static bool ContainsFileInDirectory(string directory, string fileName)
        {

            if (Directory.Exists(directory))
            {
                DirectoryInfo d = new DirectoryInfo(directory);
                FileInfo[] Files = d.GetFiles(fileName);

                if (Files.Length != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null, not an empty array, both when the directory is missing and when nothing
        /// matches, so callers must check for null.
        /// </summary>
        public static FileInfo[] GetFilesInDirectory(string directory, string fileName)
        {
            if (Directory.Exists(directory))
            {
                DirectoryInfo d = new DirectoryInfo(directory);
                FileInfo[] Files = d.GetFiles(fileName);

                if (Files.Length != 0)
                {
                    return Files;
                }
            }
            return null;
        }
        #endregion

        #region Logger

        /// <summary>
        /// Wraps a non-blank message in a new Exception, which has no stack trace because it is
        /// never thrown, and forwards it to the main overload.
        /// </summary>
        public static void LogWriter(string method, int logAction, string exceptionMessage, string directory = null, bool append = true)
        {
            Exception ex = null;
            if (exceptionMessage.IsNotNullOrWhiteSpace())
                ex = new Exception(exceptionMessage);

            LogWriter(method, logAction, ex, directory);
        }

        /// <summary>
        /// Keeps one status file per method, named method-success, method-failed or
        /// method-processing .txt, under bin\&lt;directory&gt;\ with FunctionLog as the default
        /// folder. All three are deleted before writing, so at most one remains and it holds only
        /// the latest entry. Any other logAction leaves the path empty, the append throws and is
        /// swallowed, and all three files end up gone.
        /// </summary>
        public static void LogWriter(string method, int logAction = LogAction.PerformJob, Exception exception = null, string directory = null, object exceptionObj = null, bool append = true)
        {
            directory = directory.DefaultStringIfNullOrEmpty("FunctionLog");
            string FolderPath = SchedulerBinDirectory() + directory + "\\";
            try
            {
                ExceptionVM exc = ExceptionVM.Create(exception);

                CreateMultipleDirectoryIfNotExists(FolderPath);

                string successFilePath = FolderPath + method + "-success.txt";
                string failedFilePath = FolderPath + method + "-failed.txt";
                string processingFilePath = FolderPath + method + "-processing.txt";
                string finalFilePath = "";
                switch (logAction)
                {
                    case LogAction.PerformJobCompleted:
                        finalFilePath = successFilePath;
                        break;
                    case LogAction.Exception:
                        finalFilePath = failedFilePath;
                        break;
                    case LogAction.PerformJob:
                        finalFilePath = processingFilePath;
                        break;
                }

                // Deleting every status file first makes the append below act as a fresh write, so
                // a method's state moves between files instead of accumulating.
                if (File.Exists(successFilePath))
                    File.Delete(successFilePath);
                if (File.Exists(failedFilePath))
                    File.Delete(failedFilePath);
                if (File.Exists(processingFilePath))
                    File.Delete(processingFilePath);

                // Writes the local timestamp, then exceptionObj and the exception as indented
                // JSON, with null properties omitted.
                using (StreamWriter sw = File.AppendText(finalFilePath))
                {
                    sw.WriteLine(DateTime.Now.ToString());
                    sw.WriteLine();
                    sw.WriteLine(ToJsonString(exceptionObj));
                    sw.WriteLine();
                    sw.WriteLine(ToJsonString(exc));
                    sw.WriteLine();
                }
                // Pruning here keeps 30 days of status files, longer than the 14 days that
                // WriteLog keeps.
                CleanUpOldFileByDays(FolderPath, 30);
            }
            catch { }
        }

        /// <summary>
        /// The LogWriter logAction value for a log that is always written once the work is done.
        /// </summary>
        public const int AlwaysWriteLogByCategory = LogAction.PerformJobCompleted;

        /// <summary>
        /// Checks the marker file on every call, so creating or deleting it takes effect without a
        /// restart.
        /// </summary>
        public static bool IsDebug()
        {
            return File.Exists(SchedulerRoot() + "isDebug-DONOTDELETEINLOCAL");
        }
        #endregion

        #region Datetime

        /// <summary>
        /// DateTime subtraction ignores Kind, so a local value is counted as if it were UTC. The
        /// cast truncates, so 00:01:30.9 past the epoch gives 90.
        /// </summary>
        public static long ConvertToTimestamp(DateTime value)
        {
            TimeSpan span = (value - new DateTime(1970, 1, 1, 0, 0, 0, 0));
            return (long)span.TotalSeconds;
        }

        /// <summary>
        /// Reads the value as seconds first. If AddSeconds leaves DateTime's range and throws, the
        /// value is read as milliseconds, so 1700000000000 fails as seconds and succeeds as
        /// milliseconds. Millisecond values small enough to fit as seconds are misread as seconds.
        /// </summary>
        public static DateTime ConvertToDateTime(long timestamp)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            try
            {
                return epoch.AddSeconds(Convert.ToDouble(timestamp));
            }
            catch
            {
                return epoch.AddMilliseconds(Convert.ToDouble(timestamp));
            }
        }

        /// <summary>
        /// Uses the input's wall-clock time, truncated to the minute, as local time in the TZDB
        /// zone, then adds that zone's offset. For a +08:00 zone an input of 10:00 gives 18:00,
        /// with seconds zeroed. An unknown zone id, or a local time skipped or doubled by a DST
        /// change, makes the catch return the input unchanged.
        /// </summary>
        public static DateTime GetLocalDateTime(DateTime dateTime, string timezone)
        {
            try
            {

                var myTimeZone = DateTimeZoneProviders.Tzdb[timezone];

                var localDateTime = new LocalDateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute);
                // AtStrictly throws on a skipped or ambiguous local time instead of picking an
                // offset.
                var result = myTimeZone.AtStrictly(localDateTime);

                // Offset.Seconds is the whole offset in seconds, so +08:00 adds 28800 seconds.
                result = result.PlusSeconds(result.Offset.Seconds);
                dateTime = new DateTime(result.Year, result.Month, result.Day, result.Hour, result.Minute, result.Second);
            }
            catch (Exception e)
            { }

            return dateTime;
        }
        #endregion

        #region APICall

        /// <summary>
        /// Sets the process-wide ServicePointManager protocol on every call, which also affects
        /// other connections. It builds a new client and proxy handler each time and blocks on
        /// Result, so failures surface wrapped in AggregateException. A non-2xx status throws, and
        /// getResult false skips the body and returns default(T).
        /// </summary>
        public static T GetModelFromAPICall<T>(string url, bool getResult = true)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            T retData = default(T);
            var handler = new HttpClientHandler
            {
                Proxy = RCMService.GetProxyServer()
            };
            using (HttpClient client = new HttpClient(handler))
            {
                HttpResponseMessage response = client.GetAsync(url, HttpCompletionOption.ResponseContentRead).Result;

                response.EnsureSuccessStatusCode();
                if (getResult)
                {
                    string result = response.Content.ReadAsStringAsync().Result;
                    retData = JsonConvert.DeserializeObject<T>(result);
                }
            }

            return retData;
        }
        
        /// <summary>
        /// Returns true on success and throws otherwise; it never returns false.
        /// </summary>
        public static bool GetFromAPICall(string url)
        {
            GetModelFromAPICall<Object>(url, false);
            return true;
        }

        /// <summary>
        /// Sends a PUT with no body and captures any exception in ErrorMessage instead of throwing.
        /// IsSuccessful is not assigned here, so success shows only as ErrorMessage staying unset.
        /// </summary>
        public static ResponseVM PutUsingAPICall(string url)
        {
            ResponseVM retData = new ResponseVM();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            try
            {
                var handler = new HttpClientHandler
                {
                    Proxy = RCMService.GetProxyServer()
                };

                using (HttpClient client = new HttpClient(handler))
                {
                    HttpResponseMessage response = client.PutAsync(url, null).Result;

                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception e)
            {
                retData.ErrorMessage = e.ProcessExceptionDetails();
            }
            return retData;
        }

        /// <summary>
        /// A null item sends no body at all, rather than JSON null. The timeout is whole minutes,
        /// so the default of 10 gives TimeSpan(0, 10, 0); exceeding it surfaces as a cancellation
        /// wrapped in AggregateException.
        /// </summary>
        public static T PostUsingAPICall<T>(string url, object item = null, bool getResult = true, int timeoutMinute = 10)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            T retData = default(T);
            var handler = new HttpClientHandler
            {
                Proxy = RCMService.GetProxyServer()
            };

            using (HttpClient client = new HttpClient(handler) { Timeout = new TimeSpan(0, timeoutMinute, 0) })
            {
                string JsonString = JsonConvert.SerializeObject(item);
                StringContent content = item != null ? new StringContent(JsonString, System.Text.Encoding.UTF8, "application/json") : null;
                HttpResponseMessage response = client.PostAsync(url, content).Result;
                response.EnsureSuccessStatusCode();
                if (getResult)
                {
                    string result = response.Content.ReadAsStringAsync().Result;
                    retData = JsonConvert.DeserializeObject<T>(result);
                }
            }

            return retData;
        }

        /// <summary>
        /// Resolves the data API base URL first, which also sets the process-wide security protocol
        /// through GetModelFromAPICall. It then GETs url/odata/query; the metadata=none Accept
        /// header asks for results without OData annotations.
        /// </summary>
        public static T GetOdataResultData<T>(string OdataQuery)
        {
            var url = DataManagerApiUrl();
            T retData = default(T);
            var handler = new HttpClientHandler
            {
                Proxy = RCMService.GetProxyServer()
            };

            using (HttpClient client = new HttpClient(handler))
            {
                client.DefaultRequestHeaders.Add("Accept", "application/json;odata.metadata=none");

                HttpResponseMessage response = client.GetAsync(url + "/odata/" + OdataQuery, HttpCompletionOption.ResponseContentRead).Result;
                response.EnsureSuccessStatusCode();
                string result = response.Content.ReadAsStringAsync().Result;
                retData = JsonConvert.DeserializeObject<T>(result);
            }
            return retData;
        }

        /// <summary>
        /// Sends all queries as one JSON batch POST to url/api/$batch and reads the reply straight
        /// into List&lt;T&gt;. Unlike the single-query helper, no "/odata/" is inserted, so each
        /// query must carry its own path.
        /// </summary>
        public static List<T> GetOdataResultBatchData<T>(List<string> OdataQuery)
        {
            int runningNumber = 0;
            List<T> retData = new List<T>();
            var url = DataManagerApiUrl();
            List<OdataBatchApiObj> requests = OdataQuery.Select(s =>
            {
                OdataBatchApiObj q = new OdataBatchApiObj();
                // The counter is captured by the lambda and advances as ToList enumerates, so
                // three queries get ids "1", "2" and "3" in list order.
                q.id = (++runningNumber).ToString();
                q.method = "GET";
                q.url = url + s;
                return q;
            }).ToList<OdataBatchApiObj>();

            string baseUrl = url + "/api/$batch";

            var handler = new HttpClientHandler
            {
                Proxy = RCMService.GetProxyServer()
            };

            using (HttpClient client = new HttpClient(handler))
            {
                OdataRequestObj r = new OdataRequestObj();
                r.requests = requests;
                string JsonString = JsonConvert.SerializeObject(r);

                client.DefaultRequestHeaders.Add("Accept", "application/json;odata.metadata=none");
                StringContent content = String.IsNullOrEmpty(JsonString) ? null : new StringContent(JsonString, System.Text.Encoding.UTF8, "application/json");

                HttpResponseMessage response = client.PostAsync(baseUrl, content).Result;
                response.EnsureSuccessStatusCode();
                string result = response.Content.ReadAsStringAsync().Result;
                retData = JsonConvert.DeserializeObject<List<T>>(result);
            }

            return retData;
        }

        /// <summary>
        /// Splits raw multipart text on "--" and, from each chunk, deserializes the span from its
        /// first '{' to its last '}'. For "--b ... {\"v\":1} --b--" the chunks "", "b ...
        /// {\"v\":1}" and "b--" yield one object. A JSON body must not itself contain "--".
        /// </summary>
        public static List<T> processBatchOdata<T>(string response)
        {
            List<T> retData = new List<T>();

            List<string> lines = response.Split(new string[] { "--" }, StringSplitOptions.None).ToList<string>();
            foreach (string line in lines)
            {
                var start = line.IndexOf('{');
                var end = line.LastIndexOf('}');

                if (start < 0 || end < 0)
                    continue;

                string substring = line.Substring(start, end - start + 1); ;
                T tmp = JsonConvert.DeserializeObject<T>(substring);
                retData.Add(tmp);
            }

            return retData;
        }
        #endregion

        #region Json

        /// <summary>
        /// A null string returns default(T) without parsing.
        /// </summary>
        public static T ReadJson<T>(string json)
        {
            return json != null ? JsonConvert.DeserializeObject<T>(json) : default(T);
        }

        /// <summary>
        /// As a side effect, creates the missing directories and an empty file. A nonexistent path
        /// therefore leaves an empty file behind and returns default(T).
        /// </summary>
        public static T ReadJsonFromFile<T>(string filePath)
        {
            CreateMultipleDirectoryIfNotExists(Path.GetDirectoryName(filePath));
            CreateFileIfNotExists(filePath);
            string json = File.ReadAllText(filePath);
            return !json.IsNullOrEmpty() ? ReadJson<T>(json) : default(T);
        }

        /// <summary>
        /// Overwrites the whole file with indented JSON and returns false on any exception instead
        /// of throwing.
        /// </summary>
        public static bool WriteJson(string path, object value)
        {
            try
            {
                CreateMultipleDirectoryIfNotExists(Path.GetDirectoryName(path));
                var content = ToJsonString(value);
                File.WriteAllText(path, content);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// obj must serialize to a JSON array of flat objects, so that it converts to a DataTable.
        /// [{A:1,B:"x"}] gives "A;B\n1;x". Cells are written without quoting, so a value containing
        /// the delimiter shifts later columns.
        /// </summary>
        public static string JsonToCSVString(object obj, string delimiter = ";")
        {
            string json = ToJsonString(obj);
            List<string> rows = new List<string>();
            using (DataTable dt = JsonStringToTable(json))
            {
                List<string> cells = new List<string>();

                foreach (DataColumn col in dt.Columns)
                {
                    cells.Add(col.ColumnName);
                }
                rows.Add(cells.GetJoinString(delimiter));
                cells.Clear();

                foreach (DataRow row in dt.Rows)
                {
                    for (int i = 0; i < dt.Columns.Count; i++)
                    {
                        cells.Add(row[i].ToString());
                    }
                    rows.Add(cells.GetJoinString(delimiter));
                    cells.Clear();
                }
            }

            return rows.GetJoinString("\n");
        }

        public static DataTable JsonStringToTable(string jsonContent)
        {
            return (DataTable)JsonConvert.DeserializeObject(jsonContent, (typeof(DataTable)));
        }

        /// <summary>
        /// Indented output that keeps default values but drops null properties, so a null member is
        /// absent instead of written as null.
        /// </summary>
        public static string ToJsonString(object value)
        {
            return JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.Indented,
                new JsonSerializerSettings
                {
                    DefaultValueHandling = DefaultValueHandling.Include,
                    NullValueHandling = NullValueHandling.Ignore
                });
        }
        #endregion

        #region Object Mapper
        /// <summary>
        /// Using Datareader to map to a generic class properties
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public class DataObjectMapper<T> where T : new()
        {
            /// <summary>
            /// Maps every remaining row and closes the reader, so the caller's reader is unusable
            /// afterwards.
            /// </summary>
            public List<T> MapResultsToObjectList(IDataReader reader)
            {
                var result = new List<T>();

                while (reader.Read())
                {
                    result.Add(MapRow(reader));
                }

                reader.Close();
                return result;
            }

            /// <summary>
            /// Keeps only the last row read. Zero rows return a freshly constructed T with default
            /// values.
            /// </summary>
            public T MapResultsToObject(IDataReader reader)
            {
                var result = new T();

                while (reader.Read())
                {
                    result = MapRow(reader);
                }

                reader.Close();
                return result;
            }

            /// <summary>
            /// Fills each public property of T whose name matches a column, case-insensitively, and
            /// leaves properties alone when the column is absent or DBNull. Non-Boolean values are
            /// assigned raw, so the column's type must match the property type or SetValue throws.
            /// </summary>
            private T MapRow(IDataReader reader)
            {
                var item = new T();
                foreach (PropertyInfo propInfo in typeof(T).GetProperties())
                {
                    if (ColumnExists(reader, propInfo.Name))
                    {
                        int ordinal = reader.GetOrdinal(propInfo.Name);
                        if (!reader.IsDBNull(ordinal))
                        {
                            // Only a plain bool matches this name, since bool? reports Nullable`1.
                            // So an int column holding 1 becomes true for a bool property, but a
                            // bool? property receives the raw value.
                            if (propInfo.PropertyType.Name == "Boolean")
                            {
                                bool? boolValue = Convert.ToBoolean(reader[ordinal]);
                                propInfo.SetValue(item, boolValue, null);
                            }
                            else
                            {
                                propInfo.SetValue(item, reader[ordinal], null);
                            }
                        }
                    }
                }
                return item;
            }
        }

        public class DataObjectMapper
        {
            public List<Dictionary<string, object>> MapResultsToDictionaryList(IDataReader reader)
            {
                var result = new List<Dictionary<string, object>>();

                while (reader.Read())
                {
                    result.Add(MapRow(reader));
                }

                reader.Close();
                return result;
            }

            public Dictionary<string, object> MapResultsToDictionary(IDataReader reader)
            {
                var result = new Dictionary<string, object>();

                while (reader.Read())
                {
                    result = MapRow(reader);
                }

                reader.Close();
                return result;
            }

            /// <summary>
            /// Keys each value by column name and keeps DBNull.Value as it is. Unnamed columns are
            /// keyed through DefaultStringIfNullOrEmpty with "Column" plus their index. Two columns
            /// with the same name make Add throw.
            /// </summary>
            private Dictionary<string, object> MapRow(IDataReader reader)
            {
                var row = new Dictionary<string, object>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string key = reader.GetName(i);
                    key = key.DefaultStringIfNullOrEmpty("Column" + i);
                    row.Add(key, reader[i]);
                }
                return row;
            }
        }

        /// <summary>
        /// Linear, case-insensitive scan, so MapRow costs properties × columns comparisons for
        /// every row.
        /// </summary>
        public static bool ColumnExists(IDataReader reader, string columnName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region File Download
        /// <summary>
        /// Checks the URL with a HEAD request, then downloads it to the folder plus the text after
        /// the last "/", so a URL ending in /files/pkg.zip saves as pkg.zip. The folder is
        /// concatenated directly, so a caller-supplied folder needs a trailing backslash.
        /// </summary>
        public static ResponseVM DownloadFileIfExists(string urlString, string savedFolderPath = null)
        {
            if (URLExists(urlString))
            {
                savedFolderPath = savedFolderPath.DefaultStringIfNullOrEmpty(Utility.TemporaryDownloadDirectory);

                var filename = urlString.Substring(urlString.LastIndexOf("/") + 1);
                var filePath = savedFolderPath + filename;
                CreateMultipleDirectoryIfNotExists(savedFolderPath);
                using (WebClient webClient = new WebClient())
                {
                    // The proxy is applied only when proxy details report ProxyEnabled, unlike the
                    // HttpClient helpers, which always assign it.
                    if (RCMService.GetProxyServerDetails().ProxyEnabled)
                    {
                        webClient.Proxy = RCMService.GetProxyServer();
                    }

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    try
                    {
                        webClient.DownloadFile(urlString, filePath);
                    }
                    catch
                    {
                        return ResponseVM.CreateFail("Could Not Download File to path");
                    }
                }
                return ResponseVM.CreateSuccess(filePath);
            }
            else
            {
                return ResponseVM.CreateFail("File Could not be found");
            }
        }
        #endregion

        #region Validation
        /// <summary>
        /// Any exception, including an error status or a server that rejects HEAD, yields false.
        /// 300000 ms lets the check wait up to five minutes.
        /// </summary>
        public static bool URLExists(string url)
        {
            bool exists = true;
            WebRequest req = WebRequest.Create(url);
            req.Timeout = 300000;
            req.Method = "HEAD";
            try
            {
                req.GetResponse().Close();
            }
            catch
            {
                exists = false;
            }
            return exists;
        }

        #endregion

        #region File and Directory Cleaning
        /// <summary>
        /// Deletes top-level entries last written more than daysKept days ago, oldest first,
        /// optionally only those whose name contains fileName. A minFileKept of 1 or more sets a
        /// floor: with 10 entries, 8 of them old, and a floor of 5, only the 5 oldest are deleted.
        /// Directories are skipped, because DeleteFileIfExists checks File.Exists.
        /// </summary>
        public static void CleanUpOldFileByDays(string dir, int daysKept = 30, int minFileKept = 0, string fileName = null)
        {
            CreateDirectoryIfNotExists(dir);
            DirectoryInfo info = new DirectoryInfo(dir);
            FileSystemInfo[] files = info.GetFileSystemInfos();

            var ignoreMinFileKept = minFileKept < 1;

            if (ignoreMinFileKept || files.Count() > minFileKept)
            {
                IEnumerable<FileSystemInfo> fileToBeDeleted = files.Where(x => x.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-daysKept)).OrderBy(x => x.LastWriteTimeUtc);
                if (fileName.IsNotNullOrWhiteSpace())
                    fileToBeDeleted = fileToBeDeleted.Where(x => x.Name.Contains(fileName));

                int amountKeep = files.Count() - fileToBeDeleted.Count();

                int amountToDelete;
                if (!ignoreMinFileKept && amountKeep < minFileKept)
                    amountToDelete = files.Count() - minFileKept;
                else
                    amountToDelete = fileToBeDeleted.Count();

                var files2Delete = fileToBeDeleted.Take(amountToDelete).Select(x => x.FullName);
                foreach (var fileToDelete in files2Delete)
                    DeleteFileIfExists(fileToDelete);
            }
        }

        /// <summary>
        /// Keeps the newest amountKept entries by last write time, so 35 entries with 30 kept
        /// deletes the 5 oldest. Unlike the by-days cleanup, the directory must already exist.
        /// </summary>
        public static void CleanUpOldFileByAmount(string dir, int amountKept = 30)
        {
            IEnumerable<string> paths = new DirectoryInfo(dir).GetFileSystemInfos().OrderBy(fi => fi.LastWriteTimeUtc).Select(x => x.FullName);
            if (paths.Count() > amountKept)
            {
                var files2Delete = paths.Take(paths.Count() - amountKept);
                foreach (var fileToDelete in files2Delete)
                    DeleteFileIfExists(fileToDelete);
            }
        }

        /// <summary>
        /// A missing file sets ErrorMessage and leaves IsSuccessful unassigned. Errors from
        /// File.Delete itself propagate to the caller.
        /// </summary>
        public static ResponseVM DeleteFileIfExists(string path)
        {
            ResponseVM response = new ResponseVM();
            if (File.Exists(path))
            {
                File.Delete(path);
                response.IsSuccessful = true;
            }
            else
            {
                response.ErrorMessage = "File not found";
            }
            return response;
        }

        public static bool DeleteDirectoryIfExists(string dirPath)
        {
            if (Directory.Exists(dirPath))
            {
                // Recursive, so the whole tree under dirPath is removed.
                Directory.Delete(dirPath, true);
                return true;
            }

            return false;
        }

        public static void CreateFileIfNotExists(string filePath)
        {
            // File.Create returns an open stream. Closing it at once releases the file so that
            // later writers can open it.
            if (!File.Exists(filePath))
                File.Create(filePath).Close();
        }

        #endregion

        #region Method Name
        /// <summary>
        /// Frame 0 is this method, so level 1 is its caller and level 2 the caller's caller.
        /// NoInlining keeps this frame on the stack so the indexes hold.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentMethodName(int level = 1)
        {
            StackTrace stackTrace = new StackTrace();           // get call stack
            StackFrame stackFrame = stackTrace.GetFrame(level);  // get calling method

            return stackFrame.GetMethod().Name;
        }


        /// <summary>
        /// Same frame numbering as GetCurrentMethodName, but returns the declaring type's name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCallerClassName(int level = 1)
        {
            StackTrace stackTrace = new StackTrace();
            MethodBase callingMethod = stackTrace.GetFrame(level).GetMethod();

            return (callingMethod.DeclaringType.Name);
        }
        #endregion

        /// <summary>
        /// Repeatedly removes the first startClause…endClause span and every other copy of that
        /// exact text. A span whose inner text contains "/" becomes a newline, so
        /// "&lt;p&gt;Hi&lt;br/&gt;there&lt;/p&gt;" gives "Hi\nthere\n". The loop stops once no
        /// endClause follows a startClause, and null or whitespace input is returned as is.
        /// </summary>
        public static string RemoveAllClause(string value, string startClause = "<", string endClause = ">")
        {
            if (value.IsNotNullOrWhiteSpace())
            {
                bool continueFlag = true;
                do
                {
                    int startIndex = value.IndexOf(startClause);
                    // Math.Max keeps the search start valid when no startClause was found, and the
                    // continue check then ends the loop.
                    int endIndex = value.IndexOf(endClause, Math.Max(startIndex, 0));
                    int count = endIndex - startIndex + endClause.Length;

                    continueFlag = startIndex != -1 && endIndex != -1;
                    if (continueFlag)
                    {
                        var clause = value.Substring(startIndex, count);
                        var innerText = clause.Substring(startClause.Length, clause.Length - startClause.Length - endClause.Length);
                        var replacement = "";
                        if (innerText.Contains("/"))
                            replacement = "\n";
                        value = value.Replace(clause, replacement);
                    }
                } while (continueFlag);
            }
            return value;
        }

        /// <summary>
        /// Reads the whole file into memory and returns 32 lowercase hex characters.
        /// </summary>
        public static string GenerateMD5(string filePath)
        {
            using (var md5 = new MD5CryptoServiceProvider())
            {
                var hash = md5.ComputeHash(File.ReadAllBytes(filePath));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Streams the file through a 16 MiB buffer, so large files are not loaded whole.
        /// FileShare.ReadWrite lets it hash a file another process still has open for writing.
        /// </summary>
        public static string GenerateSHA256(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 24))
            {
                var sha = new SHA256Managed();
                byte[] checksum = sha.ComputeHash(stream);
                // Yields 64 uppercase hex characters, unlike the lowercase MD5 output, so hash
                // comparisons need to ignore case.
                return BitConverter.ToString(checksum).Replace("-", String.Empty);
            }
        }

        public class ConvertFileContentToObjects<T> where T : new()
        {
            /// <summary>
            /// Reads the whole file and parses it as a JSON array of T.
            /// </summary>
            public List<T> MapContentToObjects(string FilePath)
            {
                var result = new List<T>();

                using (StreamReader re = new StreamReader(FilePath))
                {
                    var jsonString = re.ReadToEnd();
                    result = JsonConvert.DeserializeObject<List<T>>(jsonString);
                }

                return result;
            }

            /// <summary>
            /// The constructed T is replaced by the parsed value, so a file containing JSON null
            /// returns null, not an empty object.
            /// </summary>
            public T MapContentToObject(string FilePath)
            {
                var result = new T();

                using (StreamReader re = new StreamReader(FilePath))
                {
                    var jsonString = re.ReadToEnd();
                    result = JsonConvert.DeserializeObject<T>(jsonString);
                }

                return result;
            }
        }
    }

}
