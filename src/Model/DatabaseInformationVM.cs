/*
 * Groups the size in megabytes of each database's data and log files with the total and free space
 * of each volume, each stamped with its last update time.
 */
using System;
using System.Collections.Generic;

namespace Scheduler.Model
{
	/// <summary>
	/// Nothing here fills the two lists, so either stays null until a caller assigns it.
	/// </summary>
	public class DatabaseInformationVM
	{
		public List<DatabaseFileSizeVM> DatabaseFileSize { get; set; }
		public List<DatabaseServerSizeVM> DatabaseServerSize { get; set; }
	}
	public class DatabaseFileSizeVM
	{
		public string Database { get; set; }
		public long DataFileMB { get; set; }
		public long LogFileMB { get; set; }
		public long LogFileSpaceUsedMB { get; set; }
		public DateTime LastUpdatedDateTime { get; set; }
	}

	public class DatabaseServerSizeVM
	{
		public string volume_mount_point { get; set; }
		public long Size_in_MB { get; set; }
		public long Free_in_MB { get; set; }
		public decimal FreePercentage { get; set; }

		public DateTime LastUpdatedDateTime { get; set; }
	}
}
