/*
 * Describes a backup zip; backupFilePath is plain concatenation, so backupDir must end in a
 * separator.
 */
namespace Scheduler.Model
{
	public class FFCCPBackupVM
	{
		public string backupFileName { get; set; }
		public string backupDir { get; set; }

		public string backupFilePath => backupDir + backupFileName;
		public string md5 { get; set; }
		public bool markedDeleteFile { get; set; }
	}
}
