/*
 * Backs up the RCCP database into a timestamped folder, zips it and uploads the zip to the central
 * server. Execute sets this run's timestamp and folder in two instance fields, which ServerBackup
 * and CleanUpThisDBBackupDir both read, and then passes both methods to
 * JobPerformService.PerformDBJob. ServerBackup writes schema scripts, routine definitions and bcp
 * exports of the tables listed in a selection file, adds config files, zips the folder and uploads
 * it. After the upload ResyncBackupFolder re-uploads any local zip whose name and MD5 the central
 * list lacks, then sends the local zip names back.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace Scheduler.Quartz.DBJob
{
	/// <summary>
	/// DisallowConcurrentExecution stops Quartz from running this job twice at once, so two runs
	/// never share the ZIP folder or the batch file path at the same moment.
	/// </summary>
	[PersistJobDataAfterExecution]
	[DisallowConcurrentExecution]
	internal class DatabaseBackupJob : IJob
	{
		private static readonly string dbBackupDir = Utility.RCCPRoot() + @"RccpBackup\DBBackup\";
		private static readonly string backupZIPFileDir = dbBackupDir + @"ZIP\";
		private string thisDBBackupDir;
		private string todayDateTimeString;
		/// <summary>
		/// Both fields must be set here before PerformDBJob calls either method, because both
		/// methods build their paths from them.
		/// </summary>
		public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
		{
			// A 24-hour UTC time to the second, so each run of a day gets its own folder.
			todayDateTimeString = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
			thisDBBackupDir = dbBackupDir + todayDateTimeString + @"\";
			Utility.CreateMultipleDirectoryIfNotExists(backupZIPFileDir);
			Utility.CreateMultipleDirectoryIfNotExists(thisDBBackupDir);

			JobPerformService.PerformDBJob(ServerBackup, CleanUpThisDBBackupDir);
		}

		/// <summary>
		/// Returns the helper's result, or hands back any exception as a return value instead of
		/// throwing it.
		/// </summary>
		public object CleanUpThisDBBackupDir()
		{
			try
			{
				return Utility.DeleteDirectoryIfExists(thisDBBackupDir);
			}
			catch (Exception ex)
			{
				return ex;
			}
		}
		public int ServerBackup()
		{
			// Each row in column tableList is itself a query. They are joined with semicolons and
			// run as one batch, and each resulting queryString becomes one piece of the restore
			// script.
			var tableList = SQLService.GetListOfObjectFromRCCPQuery<string>("exec GetAllTablesScriptor;", "tableList");

			var dbCreationQuery = SQLService.GetListOfObjectFromMultipleQuery<string>(tableList.GetJoinString(";"), "queryString");

			var dbCreationScript = SQLScriptService.GetDBCreationScript();

			string dbCreationFile = thisDBBackupDir + "ServerDBBackup_" + todayDateTimeString + ".txt";

			// The pieces are joined with no separator, in the order the queries returned them.
			string restoreScript = dbCreationQuery.GetJoinString("");
			Utility.WriteToFileCreateNew(dbCreationFile, new[] { dbCreationScript, restoreScript });

			string ordinanceQuery = "exec AllTableOrdinanceGetter";
			// This list sets the order of the bcp lines and restore commands below, so a table
			// named in the selection file but missing from it is skipped.
			List<string> tableOrdinance = SQLService.GetListOfObjectFromRCCPQuery<string>(ordinanceQuery, "TableName");

			var StoredProcCreationScript = SQLScriptService.GetStoredProcCreationScript();
			var StoredProcList = SQLService.GetListFromRCCPQuery<DBStoredProcModel>(StoredProcCreationScript);

			// Each routine definition goes to StoredProcAndTableFunction under the run folder, in
			// a file named after the routine.
			StoredProcList.ForEach(StoredProcQuery =>
			{
				var storedProcFile = thisDBBackupDir + @"StoredProcAndTableFunction\" + StoredProcQuery.Name + ".txt";
				Utility.WriteToFileCreateNew(storedProcFile, StoredProcQuery.Definition);
			});


			var selectiveTableFile = Utility.RCCPRoot() + @"RccpBackup\Tools\SelectiveTableBackup.txt";
			if (File.Exists(selectiveTableFile))
			{
				var selectiveTableText = File.ReadAllText(selectiveTableFile);
				// Entries are split on commas and line breaks are removed, so "A,\r\n B" gives "A"
				// and " B", and the trim below then matches B.
				var selectiveTableList = selectiveTableText.Split(',').Select(s => s.Replace("\r\n", string.Empty)).ToList();

				var ServiceBackupScript = SQLScriptService.GetTORTELIOServiceBackupCreationScript();
				// 3600 is passed as the timeout for this script.
				SQLService.ExecuteRCCPNonQuery(ServiceBackupScript, 3600);
				// The header leaves a placeholder for @ExtractLocation, which must be replaced
				// with the folder holding the .dat files before the restore script is run.
				var InsertBackupScript = "DECLARE @cmd VARCHAR(512)" + "\n"
										+ "DECLARE @ExtractLocation VARCHAR(max)" + "\n"
										+ "SET @ExtractLocation='[ReplaceThisWithExtractionLocationIncludingSquareBracket]'" + "\n\n";

				var tableBatchExtraction = "";
				foreach (var thisTable in tableOrdinance)
				{
					// A whole-name match, spaces around an entry aside.
					if (selectiveTableList.Any(s => s.Trim() == thisTable))
					{
						// Each line exports one table with bcp queryout to <table>_<timestamp>.dat
						// in the run folder. The -w switch writes Unicode character data, which
						// matches the -w on the import line, so the restore reads the same format.
						tableBatchExtraction += @"bcp ""select * from dbo." + thisTable + @""" queryout """ + thisDBBackupDir + thisTable + "_" + todayDateTimeString + @".dat"" -w -S " + SQLService.GetRCCPDBServer() + @" -E -d IxroLinControlPanel -U tortelioServiceBackup -P YOUR_BACKUP_PASSWORD" + "\n";
						// The restore side runs bcp in through xp_cmdshell with a trusted
						// connection (-T), reading each file from @ExtractLocation.
						InsertBackupScript += "SET \t @cmd =\t'bcp dbo." + thisTable + " in ' + @ExtractLocation + '\\" + thisTable + "_" + todayDateTimeString + ".dat -w -T -E -d IxroLinControlPanel'" + "\n" +
											   "select '" + thisTable + "'" + "\n" +
											   "EXEC master..xp_cmdshell @cmd" + "\n\n";
					}
				}


				var bcpTableFilePath = Utility.RCCPRoot() + @"RccpBackup\Tools\dbBackupTable.bat";
				Utility.WriteToFileCreateNew(bcpTableFilePath, tableBatchExtraction,Encoding.ASCII);
				Utility.TriggerProcess(bcpTableFilePath, true);

				string dbTableInserterScript = thisDBBackupDir + "ServerDBRestoreScript_" + todayDateTimeString + ".txt";
				// The restore script repeats the creation script and the schema pieces, then adds
				// the per-table import commands.
				Utility.WriteToFileCreateNew(dbTableInserterScript, new[] { dbCreationScript, restoreScript, InsertBackupScript });

				Utility.CopyFileToDirectoryIfExists(bcpTableFilePath, thisDBBackupDir);

				// Get files in directory
				var dirPath = thisDBBackupDir;
				var searchPattern = "*.dat";
				var dirInfo = Utility.GetFilesInDirectory(dirPath, searchPattern);

				Utility.CopyFileToDirectoryIfExists(Utility.RCCPRoot() + "web.config", thisDBBackupDir);
				Utility.CopyFileToDirectoryIfExists(Utility.RCCPRoot() + @"\FootfallCam\Superbug\TORTELIO_WinSvc.exe.config", thisDBBackupDir);

				// Zip
				var zipFileName = (Utility.ServerName + "_backup_" + todayDateTimeString) + ".ZIP";
				// The zip goes to backupZIPFileDir, outside the folder being zipped, so the
				// archive never includes itself.
				string zipFileFullPath = backupZIPFileDir + zipFileName;
				// ZipFile.CreateFromDirectory throws if the destination file exists, so any
				// earlier zip with the same name is removed first.
				Utility.DeleteFileIfExists(zipFileFullPath);
				System.IO.Compression.ZipFile.CreateFromDirectory(thisDBBackupDir, zipFileFullPath);

				if (File.Exists(zipFileFullPath))
				{
					// The working folder is deleted once the zip exists, so from here the zip
					// holds the only copy of this run.
					Utility.DeleteDirectoryIfExists(thisDBBackupDir);

					var backupFileInfo = new FFCCPBackupVM
					{
						md5 = Utility.GenerateMD5(zipFileFullPath),
						backupDir = backupZIPFileDir,
						backupFileName = zipFileName,
					};

					var uploaded = UploadBackupFile(backupFileInfo);

					// Resync runs before an upload failure is thrown. This zip is then missing
					// from the central list, so resync tries to upload it again.
					ResyncBackupFolder();
					if (!uploaded)
					{
						throw new Exception("Upload Failed");
					}
				}
				else
				{
					throw new Exception("ZIP File was not created");
				}
			}
			else
			{
				throw new Exception("SelectiveTableBackup File does not exist");
			}

			// Reached only after the zip was created and uploaded, since every failure above
			// throws first; old zips are not pruned after a failed run.
			Utility.CleanUpOldFileByAmount(backupZIPFileDir, 7);
			return 1;

		}

		/// <summary>
		/// If the ZIP folder does not exist, nothing is uploaded and the central cleanup is
		/// skipped.
		/// </summary>
		public void ResyncBackupFolder()
		{
			//Get from Central Server
			string backupFileListUrl = Utility.CentralRCCPUrl + "/Api/Action/GetCentralServerBackupFileList?sUID=" + Utility.ServerGUID + "&trigger=superbug";

			List<FFCCPBackupVM> CentralServerBackupFileObjectList = Utility.GetModelFromAPICall<List<FFCCPBackupVM>>(backupFileListUrl);

			List<FFCCPBackupVM> filesMissingOnCentralServer = new List<FFCCPBackupVM>();
			if (Directory.Exists(backupZIPFileDir))
			{
				var zipFolder = new DirectoryInfo(backupZIPFileDir);
				
				var zipFiles = zipFolder.GetFiles("*.ZIP");
				
				if (zipFiles.Length > 0)
				{
					// A local zip counts as present only if the central list has the same name and
					// the same MD5. For example, a.ZIP with a local MD5 that differs from the
					// central one is uploaded again. The MD5 of every local zip is computed on
					// each call.
					filesMissingOnCentralServer = zipFiles.Select(f => new FFCCPBackupVM
					{
						backupFileName = f.Name,
						backupDir = backupZIPFileDir,
						md5 = Utility.GenerateMD5(f.FullName),
					}).Where(x => !CentralServerBackupFileObjectList.Any(y => y.backupFileName == x.backupFileName && y.md5 == x.md5)).ToList();
				}

				// The upload results are ignored here.
				filesMissingOnCentralServer.ForEach(reuploadZip =>
				{
					UploadBackupFile(reuploadZip);
				});

				CleanUpCentralServerBackupFolder();
			}
		}
		/// <summary>
		/// Returns true once one attempt succeeds.
		/// </summary>
		public bool UploadBackupFile(FFCCPBackupVM backupFile)
		{
			string uploadUrl = Utility.CentralRCCPUrl + @"/Api/Action/UploadDBBackup?sID=" + Utility.ServerGUID
				+ "&companyCode=" + Utility.ServerName + "&md5=" + backupFile.md5
				+ "&fileName=" + backupFile.backupFileName
				+ "&trigger=superbug";
			
			bool uploaded = false;
			using (WebClient client = new WebClientWithTimeouts
			{
				Timeout = TimeSpan.FromHours(3)
			})
			{
				if (RCMService.GetProxyServerDetails().ProxyEnabled)
					client.Proxy = RCMService.GetProxyServer();
				// ServicePointManager is static, so this sets the allowed protocols for the whole
				// process, not just this client.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
				const string userAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
				client.Headers.Add(HttpRequestHeader.UserAgent, userAgent);
				client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
				client.Encoding = Encoding.UTF8;
				int retry = 0;
				// Up to 20 attempts with no pause between them. Any exception counts as a failed
				// attempt, and false is returned once all 20 fail.
				while (!uploaded && retry < 20)
				{
					try {
						client.UploadFile(uploadUrl, backupFile.backupFilePath);
						uploaded = true;
						retry = 20; //exit loop
					}
					catch (Exception) {
						retry++;
						continue;
					}
				}
			}
			return uploaded;
		}
		public void CleanUpCentralServerBackupFolder()
		{
			//Clean up Central Server
			if (Directory.Exists(backupZIPFileDir))
			{
				var zipFolder = new DirectoryInfo(backupZIPFileDir);
				var zipFiles = zipFolder.GetFiles("*.ZIP");
				if (zipFiles.Length > 0)
				{

					// Only file names are sent, not MD5s.
					var myRccpServerBackupList = zipFiles.Select(f => new FFCCPBackupVM
					{
						backupFileName = f.Name
					});

					string url = Utility.CentralRCCPUrl + "/Api/Action/PushClientBackupFileList?sUID=" + Utility.ServerGUID + "&trigger=superbug";

					Utility.PostUsingAPICall<Boolean>(url, myRccpServerBackupList);
				}
			}

		}

	}
}
