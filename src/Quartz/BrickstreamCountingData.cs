/*
 * Imports people-counting .dat files from a configured folder, uploads hourly in and out totals
 * per device serial to a portal API, and then archives what it uploaded. Execute scans the folder.
 * Top-level files with a well-formed name are moved into a per-run pending folder under the backup
 * directory, while .dat files in subfolders are collected in place through
 * GetDirectoryInformation. processBrickstreamData groups the collected files by serial, parses and
 * uploads each group, and hands each uploaded file to moveFile, which moves it into a dated folder
 * under the backup directory. Execute then moves leftover pending files back to the source folder
 * for the next run and removes empty subfolders with processDirectory.
 */
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using Quartz;
using System.Collections.Generic;
using System.IO;
using static Scheduler.Model.BrickstreamCountingDataModel;
using System.Net.Http;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static Scheduler.Helper.Utility;

namespace Scheduler.Quartz
{
    /// <summary>
    /// Quartz does not run this job detail twice at once, so overlapping runs do not stage, upload
    /// or archive the same files.
    /// </summary>
    [DisallowConcurrentExecution]
    class BrickstreamCountingData : IJob
    {
        /// <summary>
        /// Runs one import pass; exceptions not handled further down are logged by the outer catch
        /// rather than passed on to Quartz.
        /// </summary>
        async System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context)
        {
            string jobName = this.GetType().Name;
            try
            {
                Utility.LogWriter(jobName, LogAction.PerformJob);

                var jobDataMap = context.JobDetail.JobDataMap;
                string BrickstreamFolderPath = jobDataMap.GetString("BrickstreamFolder");

                Utility.WriteLog("Starting to import Brickstream Counting Data", jobName, "MiscLogs");
                List<DirectoryItem> brickstreamFiles = new List<DirectoryItem>();

                // Only the direct subfolders of the source folder are listed here;
                // GetDirectoryInformation walks the deeper levels.
                DirectoryInfo di = new DirectoryInfo(BrickstreamFolderPath + @"\");
                DirectoryInfo[] folders = di.GetDirectories();
                // A path starting with a backslash is rooted at the current drive; pending and
                // dated paths are built by string concatenation onto this original path, which
                // relies on its trailing backslash.
                DirectoryInfo backupDirectory = new DirectoryInfo(@"\brickstream-processed-backup\");
                if (!backupDirectory.Exists)
                {
                    Utility.WriteLog("Backup directory does not exist.", jobName, "MiscLogs");
                    try
                    {
                        Directory.CreateDirectory(backupDirectory.ToString());
                        // A new instance is needed because the old one cached Exists as false;
                        // moveFile checks Exists and would refuse to archive anything. If creation
                        // fails, Exists stays false and every item gets status 2.
                        backupDirectory = new DirectoryInfo(@"\brickstream-processed-backup\");
                        Utility.WriteLog("Successful in creating a backup directory.", jobName, "MiscLogs");
                    }
                    catch
                    {
                        Utility.WriteLog("Failed to create backup directory.", jobName, "MiscLogs");
                    }
                }

                if (folders != null)
                {
                    foreach (var folder in folders)
                    {
                        var isDirectory = false;

                        // The attributes must equal Directory alone, so a folder with any further
                        // attribute, such as Hidden, is treated as a non-directory and its
                        // contents are not collected.
                        if (folder.Attributes == FileAttributes.Directory)
                        {
                            isDirectory = true;
                        }

                        DirectoryItem directoryItem = new DirectoryItem();
                        directoryItem.DateCreated = folder.CreationTime;
                        directoryItem.IsDirectory = isDirectory;
                        directoryItem.Name = folder.Name;
                        directoryItem.FullPath = folder.FullName;
                        // The recursive result is already a flat list of the accepted .dat entries
                        // at every depth below this folder.
                        directoryItem.Items = directoryItem.IsDirectory ? GetDirectoryInformation(folder.FullName) : null;

                        var ext = Path.GetExtension(directoryItem.Name);
                        // A subfolder whose own name ends in .dat is queued as if it were a file,
                        // with no serial set.
                        if (ext == ".dat" || ext == ".DAT")
                        {
                            brickstreamFiles.Add(directoryItem);
                        }

                        // Subfolder files are queued at their original paths rather than staged in
                        // the pending folder, so moveFile archives them straight from where they
                        // were found.
                        if (directoryItem.Items != null)
                        {
                            foreach (var item in directoryItem.Items)
                            {
                                var extInner = Path.GetExtension(item.Name);
                                if (extInner == ".dat" || extInner == ".DAT")
                                {
                                    brickstreamFiles.Add(item);
                                }
                            }
                        }
                    }
                }

                // Only files lying directly in the source folder are staged for this run.
                var files = di.GetFiles();
                string year = DateTime.Now.ToString("yyyy");
                string month = DateTime.Now.ToString("MM");
                string day = DateTime.Now.ToString("dd");
                string path = string.Join("-", "brickstream", year, month, day);
                // Each run stages into its own folder, brickstream-yyyy-MM-dd\Pending-<guid> under
                // the backup folder, so leftovers from different runs do not mix.
                string subPath = path + @"\" + "Pending-" + Guid.NewGuid().ToString();
                foreach (var file in files)
                {
                    DirectoryItem directoryItem = new DirectoryItem();
                    directoryItem.DateCreated = file.CreationTime;
                    directoryItem.IsDirectory = false;
                    directoryItem.Name = file.Name;
                    directoryItem.FullPath = file.FullName;
                    directoryItem.Items = null;

                    var ext = Path.GetExtension(file.Name);
                    if (ext == ".dat" || ext == ".DAT")
                    {
                        // Drops the four-character extension, e.g. "a.b.c.d.e.X.dat" becomes
                        // "a.b.c.d.e.X", which has 11 characters and is then skipped.
                        string nameoffile = directoryItem.Name.Substring(0, (directoryItem.Name.Length - 4));
                        // Names of 17 characters or fewer, or with fewer than six dot-separated
                        // fields, are skipped, and they are not moved or archived.
                        if (nameoffile.Length > 17 && nameoffile.Split('.').Length > 5)
                        {
                            DirectoryInfo pendingFilesDirectory = new DirectoryInfo(backupDirectory + subPath + @"\");
                            // FullPath now points at the staged file, so later steps read and move
                            // it from there. If the move throws, the pass ends in the outer catch.
                            directoryItem.FullPath = MovePendingFilesToSeparateFolder(directoryItem, pendingFilesDirectory);

                            // The serial is the sixth dot-separated field with its dashes removed,
                            // e.g. "AB-12-CD" becomes "AB12CD".
                            var nameFields = nameoffile.Split('.');
                            var serialParts = nameFields[5].Split('-');
                            var serial = string.Join("", serialParts);
                            directoryItem.BrickstreamSerial = serial;
                            brickstreamFiles.Add(directoryItem);
                        }
                    }
                }

                Utility.WriteLog("Retrieved all BrickstreamCountingData... Rename the files to processing...", jobName, "MiscLogs");

                // Archiving happens inside this call, and the status it returns is 2 when any file
                // was not uploaded or not moved.
                int status = processBrickstreamData(brickstreamFiles, backupDirectory);
                // Pending files that were not archived go back, so the next run reads them again.
                var pendingDirectory = new DirectoryInfo(backupDirectory + subPath + @"\");
                // Files that moveFile archived are already gone, so only unarchived ones remain,
                // and they go back under their original names.
                if (pendingDirectory.Exists)
                    foreach (var file in pendingDirectory.GetFiles())
                        file.MoveTo(Path.Combine(di.FullName, file.Name));

                if (status == 1)
                {
                    Utility.WriteLog("BrickstreamCountingData inserted to DB.", jobName, "MiscLogs");
                }
                else
                {
                    Utility.WriteLog("BrickstreamCountingData insert failed!", jobName, "MiscLogs");
                }


                try
                {
                    // Runs after the pending files are returned and removes subfolders emptied by
                    // archiving. Its own catch keeps a failure here from replacing the import
                    // result that was already logged.
                    processDirectory(di.FullName);
                }
                catch (Exception e)
                {
                    Utility.LogWriter(jobName, LogAction.Exception, e);
                    Utility.WriteLog("BrickstreamCountingData failed: Error Message " + Utility.ProcessExceptionDetails(e), jobName, "MiscLogs");
                }
            }
            catch (Exception ex)
            {
                Utility.LogWriter(jobName, LogAction.Exception, ex);
                Utility.WriteLog("BrickstreamCountingData failed: Error Message " + Utility.ProcessExceptionDetails(ex), jobName, "MiscLogs");
            }
        }
        /// <summary>
        /// Walks a folder tree and returns a flat list of its .dat entries: files whose name passes
        /// the same length and field-count check as in Execute, with their serial set, plus
        /// everything returned by recursing into each subfolder. Unlike Execute it moves nothing,
        /// so every entry keeps its on-disk path.
        /// </summary>
        private static List<DirectoryItem> GetDirectoryInformation(string directoryPath)
        {
            List<DirectoryItem> fileList = new List<DirectoryItem>();
            DirectoryInfo directory = new DirectoryInfo(directoryPath + @"\");
            DirectoryInfo[] directories = directory.GetDirectories();

            var files = directory.GetFiles();
            foreach (var folder in directories)
            {
                var isDirectory = false;

                if (folder.Attributes == FileAttributes.Directory)
                {
                    isDirectory = true;
                }
                DirectoryItem directoryItem = new DirectoryItem();

                directoryItem.DateCreated = folder.CreationTime;
                directoryItem.IsDirectory = isDirectory;
                directoryItem.Name = folder.Name;
                directoryItem.FullPath = folder.FullName;
                // Recursion ends at folders that have no subfolders; each level returns its own
                // flat list, which the caller merges into its own.
                directoryItem.Items = directoryItem.IsDirectory ? GetDirectoryInformation(folder.FullName) : null;

                var ext = Path.GetExtension(directoryItem.Name);
                if (ext == ".dat" || ext == ".DAT")
                {
                    fileList.Add(directoryItem);
                }

                if (directoryItem.Items != null)
                {
                    foreach (var item in directoryItem.Items)
                    {
                        var extInner = Path.GetExtension(item.Name);
                        if (extInner == ".dat" || extInner == ".DAT")
                        {
                            fileList.Add(item);
                        }
                    }
                }
            }

            foreach (var file in files)
            {
                DirectoryItem directoryItem = new DirectoryItem();
                directoryItem.DateCreated = file.CreationTime;
                directoryItem.IsDirectory = false;
                directoryItem.Name = file.Name;
                directoryItem.FullPath = file.FullName;
                directoryItem.Items = null;

                var ext = Path.GetExtension(file.Name);
                if (ext == ".dat" || ext == ".DAT")
                {
                    string nameoffile = directoryItem.Name.Substring(0, (directoryItem.Name.Length - 4));
                    // Files that fail this check are left out, so they are neither uploaded nor
                    // archived.
                    if (nameoffile.Length > 17 && nameoffile.Split('.').Length > 5)
                    {
                        var nameFields = nameoffile.Split('.');
                        var serialParts = nameFields[5].Split('-');
                        var serial = string.Join("", serialParts);
                        directoryItem.BrickstreamSerial = serial;
                        fileList.Add(directoryItem);
                    }
                }
            }

            return fileList;
        }

        /// <summary>
        /// Keeps only ASCII digits and letters in their original order, e.g. "AB-12_c!" becomes
        /// "AB12c"; non-ASCII letters are dropped as well. A null input throws when it is
        /// enumerated.
        /// </summary>
        public static string RemoveSpecialCharacters(string str)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in str)
            {
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns 1 when parsing finished and every file was uploaded and archived. It returns 2
        /// otherwise; on a parse-stage exception nothing is archived, and the files of a serial
        /// whose upload failed are not archived.
        /// </summary>
        public static int processBrickstreamData(List<DirectoryItem> items, DirectoryInfo backupDirectory)
        {
            // Stays 0 while parsing, becomes 1 when every group is done or 2 on an exception;
            // archiving can only raise it to 2.
            int status = 0;
            // Collects the items of every serial whose upload failed or threw, so that archiving
            // skips them.
            var notUploaded = new List<DirectoryItem>();
            try
            {
                // Makes one group per serial, in order of first appearance; entries without a
                // serial share a single group keyed by null.
                var cameraData = items.GroupBy(c => c.BrickstreamSerial).Select(c => c.ToList()).ToList();

                foreach (var camera in cameraData)
                {
                    FFCountingHourlyValueViewModel countingHourlyValue = new FFCountingHourlyValueViewModel();
                    List<CountingHourlyValue> lstDataPoints = new List<CountingHourlyValue>();
                    // Groups are never empty, so FirstOrDefault always finds an item; every upload
                    // is sent with an offset of 0.
                    CameraData cameraValue = new CameraData() { Serial = camera.FirstOrDefault().BrickstreamSerial, Offset = 0.0 };

                    countingHourlyValue.cameraData = cameraValue;

                    Utility.WriteLog("Processing countingdata for serial : " + countingHourlyValue.cameraData.Serial, "BrickstreamCountingData", "MiscLogs");

                    foreach (var cam in camera)
                    {
                        // A file that cannot be opened throws here, outside the per-file try, and
                        // ends parsing for all groups. The method then returns 2 and archives
                        // nothing, although earlier groups were already uploaded.
                        StreamReader fileReader = new StreamReader(File.OpenRead(cam.FullPath));
                        try
                        {
                            while (!fileReader.EndOfStream)
                            {
                                CountingHourlyValue dataPoint = new CountingHourlyValue();
                                var readLine = fileReader.ReadLine();
                                if (string.IsNullOrEmpty(readLine))
                                    continue;
                                // The expected layout has at least nine '|'-separated fields, with
                                // the timestamp in field 6 and the in and out counts in fields 7
                                // and 8, counting from zero.
                                var fields = readLine.Split('|');
                                if (readLine.Count() > 0)
                                {
                                    DateTime newDateTime;
                                    // A line without a timestamp in field 6, such as a header, is
                                    // skipped.
                                    if (fields.Length < 9 || !DateTime.TryParseExact(fields[6].Trim(), "MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out newDateTime))
                                        continue;
                                    // Only readings on the hour are kept; seconds are not checked,
                                    // so 10:00:30 counts as the 10:00 reading.
                                    if (newDateTime.Minute != 0)
                                        continue;
                                    // A non-numeric count throws and ends this file in the catch
                                    // below, but points already taken from the file stay in the
                                    // list.
                                    dataPoint.invalue = Convert.ToInt32(fields[7]);
                                    dataPoint.outvalue = Convert.ToInt32(fields[8]);
                                    dataPoint.LocalTime = newDateTime;
                                    // Because duplicates are merged below, there is at most one
                                    // point per timestamp, so SingleOrDefault never finds two
                                    // matches.
                                    var check = lstDataPoints.SingleOrDefault(p => p.LocalTime == newDateTime);
                                    if (check == null)
                                        lstDataPoints.Add(dataPoint);
                                    else
                                    {
                                        // A repeated hour, also across files of the same serial,
                                        // keeps the larger of each count; e.g. in-counts of 5 and
                                        // 8 at 10:00 give 8.
                                        check.invalue = (check.invalue > dataPoint.invalue ? check.invalue : dataPoint.invalue);
                                        check.outvalue = (check.outvalue > dataPoint.outvalue ? check.outvalue : dataPoint.outvalue);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Utility.WriteLog("error is: " + ex.Message, "BrickstreamCountingData", "MiscLogs");
                            Utility.WriteLog("ErrorMessage: " + Utility.ProcessExceptionDetails(ex), "BrickstreamCountingData", "MiscLogs");
                        }
                        // Disposing after the catch releases the file handle before moveFile tries
                        // to move the file.
                        fileReader.Dispose();
                    }

                    countingHourlyValue.data = lstDataPoints.ToList();

                    // The upload is awaited, and only the files of an uploaded serial are archived.
                    Task.Run(async () =>
                    {
                        try
                        {
                            Utility.WriteLog("Contacting with server to upload countingdata for serial : " + countingHourlyValue.cameraData.Serial, "BrickstreamCountingData", "MiscLogs");
                            var HttpClientHandler = new HttpClientHandler { Proxy = RCMService.GetProxyServer() };
                            using var client = new HttpClient(HttpClientHandler);
                            // A long timeout lets large uploads finish.
                            client.Timeout = TimeSpan.FromMinutes(50);

                            // The serial is sent both in the query string and in the JSON body's
                            // camera data.
                            var url = "http://portal.example/api/action/UploadCountingHourlyBrickstream?serial=" + countingHourlyValue.cameraData.Serial;

                            HttpContent content =
                                new StringContent(JsonConvert.SerializeObject(countingHourlyValue), Encoding.UTF8,
                                    "application/json");

                            using var response = await client.PostAsync(url, content);

                            // Only status 200 counts as success; any other code, including other
                            // 2xx codes, marks the group as not uploaded.
                            if (response.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                Utility.WriteLog("Upload Brickstream Data Successfully! Serial: " + countingHourlyValue.cameraData.Serial, "BrickstreamCountingData", "MiscLogs");
                            }
                            else
                            {
                                Utility.WriteLog("Upload Brickstream Data failed. Serial: " + countingHourlyValue.cameraData.Serial + ", Status Code: " + response.StatusCode.ToString(), "BrickstreamCountingData", "MiscLogs");
                                // notUploaded is written only inside this task, and Wait lets it
                                // finish before the next group starts, so writes never overlap.
                                notUploaded.AddRange(camera);
                            }
                        }
                        catch (Exception e)
                        {
                            Utility.WriteLog("error is: " + e.Message, "BrickstreamCountingData", "MiscLogs");
                            Utility.WriteLog("ErrorMessage: " + Utility.ProcessExceptionDetails(e), "BrickstreamCountingData", "MiscLogs");
                            notUploaded.AddRange(camera);
                        }
                    }).Wait();
                }

                // Status reaches 1 even if individual files failed to parse.
                status = 1;
            }
            catch (Exception ee)
            {
                status = 2;
                Utility.WriteLog("ErrorMessage: " + Utility.ProcessExceptionDetails(ee), "BrickstreamCountingData", "MiscLogs");
            }

            // Archiving starts only after every group was processed, so a parse-stage exception
            // leaves every file where it is.
            if (status == 1)
            {
                foreach (var item in items)
                {
                    // Any file not uploaded or not moved makes the result 2.
                    status = Math.Max(status, notUploaded.Contains(item) ? 2 : moveFile(item, backupDirectory));
                }
            }


            return status;
        }

        #region Handling Pending Files
        /// <summary>
        /// Moves one file into the run's pending folder, creating the folder if needed, and returns
        /// the new path for the caller to store in FullPath. Execute builds a new DirectoryInfo for
        /// each file, so Exists is read fresh and only the first file creates the folder. If
        /// creation fails, that is only logged, and File.Move then throws to the caller.
        /// </summary>
        private static string MovePendingFilesToSeparateFolder(DirectoryItem file, DirectoryInfo PendingDirectory)
        {
            if (!PendingDirectory.Exists)
            {
                Utility.WriteLog("Pending directory does not exist.", "BrickstreamCountingData", "MiscLogs");
                try
                {
                    Directory.CreateDirectory(PendingDirectory.ToString());
                    Utility.WriteLog("Successful in creating a pending directory.", "BrickstreamCountingData", "MiscLogs");
                }
                catch
                {
                    Utility.WriteLog("Failed to create pending directory.", "BrickstreamCountingData", "MiscLogs");
                }
            }

            string sourcePath = file.FullPath;
            // The folder's original path string ends in a backslash, so the file name is appended
            // to it directly.
            string pendingFilePath = PendingDirectory + file.Name;
            File.Move(sourcePath, pendingFilePath);

            return pendingFilePath;
        }

        #endregion
        /// <summary>
        /// Archives one file into a dated folder under the backup folder. It returns 1 on success,
        /// or 2 when the backup folder is missing, the dated folder cannot be created or the move
        /// fails. The item's Name is changed in place, e.g. "x.dat" becomes "x.dat-processed",
        /// while a name that already contains "processed" is kept.
        /// </summary>
        private static int moveFile(DirectoryItem file, DirectoryInfo backupDirectory)
        {
            if (!(file.Name.Contains("processed")))
            {
                file.Name = file.Name + "-processed";
            }

            // Exists was cached when Execute first read it, so a backup folder created during this
            // run is seen only because Execute replaced the instance.
            if (backupDirectory.Exists)
            {
                // The date is read on every call, so files archived on either side of midnight
                // land in different dated folders.
                string year = DateTime.Now.ToString("yyyy");
                string month = DateTime.Now.ToString("MM");
                string day = DateTime.Now.ToString("dd");
                string datedPath = string.Join("-", "brickstream", year, month, day);
                // Uses the same name as the date part of the run's pending path, so the pending
                // folders sit inside this dated folder.
                var datedDirectory = new DirectoryInfo(backupDirectory + datedPath + @"\");
                if (!datedDirectory.Exists)
                {
                    Utility.WriteLog("Dated directory in Backup Directory does not exist.", "BrickstreamCountingData", "MiscLogs");

                    try
                    {
                        Directory.CreateDirectory(datedDirectory.FullName);
                        Utility.WriteLog("Successful in creating a dated directory.", "BrickstreamCountingData", "MiscLogs");
                    }
                    catch (Exception ee)
                    {
                        Utility.WriteLog("Failed to create a dated directory: " + ee, "BrickstreamCountingData", "MiscLogs");
                        return 2;
                    }
                }

                try
                {
                    string sourcePath = file.FullPath;
                    string destinationPath = datedDirectory.FullName + file.Name;

                    // File.Move throws if a file with this name was already archived that day, and
                    // the item then counts as failed.
                    File.Move(sourcePath, destinationPath);
                    Utility.WriteLog(file.Name + " successfully moved.", "BrickstreamCountingData", "MiscLogs");
                    return 1;
                }
                catch (Exception ee)
                {
                    Utility.WriteLog("Error in moving to dated directory: " + ee, "BrickstreamCountingData", "MiscLogs");
                    return 2;
                }
            }
            else
            {
                Utility.WriteLog("Backup Brickstream Folder does not exist.", "BrickstreamCountingData", "MiscLogs");
                return 2;
            }
        }

        /// <summary>
        /// Deletes empty subfolders at every depth, children first, so a folder that held only
        /// empty folders goes too; e.g. with A\B where B is empty, B is deleted and then A. The
        /// folder passed in is never deleted.
        /// </summary>
        static void processDirectory(string directoryPath)
        {
            // Recursively process subdirectories
            foreach (string subDirectory in Directory.GetDirectories(directoryPath))
            {
                processDirectory(subDirectory);

                // Check if the subdirectory is empty
                if (Directory.GetFiles(subDirectory).Length == 0 &&
                    Directory.GetDirectories(subDirectory).Length == 0)
                {
                    // Delete empty subdirectory
                    Directory.Delete(subDirectory, false);
                }
            }
        }
    }
}
