/*
 * Flat record of one branch's settings: location and timezone, FTP and proxy credentials, network
 * addressing, link speeds, the video upload window, and thresholds for data prediction and dwell
 * time.
 */
using System;

namespace Scheduler.Model
{
	public class FFBranch
	{
		public Int64 ID { get; set; }
		public string BranchCode { get; set; }
		public string BranchName { get; set; }
		public string Region { get; set; }
		public string RegionAbbr { get; set; }
		public string City { get; set; }
		public string CityAbbr { get; set; }
		public string Country { get; set; }
		public string CountryAbbr { get; set; }
		public string Timezone { get; set; }
		public string StoreType { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public double FloorSize { get; set; }
		public Int64 CompanyId { get; set; }
		public DateTime UpdatedDateTime { get; set; }
		public Int64 UserId { get; set; }
		public string FTPServer { get; set; }
		public string FTPDirectory { get; set; }
		public string FTPUsername { get; set; }
		public string FTPPassword { get; set; }
		public string Comment { get; set; }
		/// <summary>
		/// RegionId and CurrentDateTime are the only nullable members, so only they can read as
		/// missing; every other value-typed field defaults to zero, false or DateTime.MinValue.
		/// </summary>
		public Int64? RegionId { get; set; }
		/// <summary>
		/// Offset is held as a string here, unlike the numeric Offset on CameraData.
		/// </summary>
		public string Offset { get; set; }
		public Boolean IsDeleted { get; set; }
		public DateTime deleteDate { get; set; }
		public Boolean isLocalTimeServer { get; set; }
		public string timeServerAddress { get; set; }
		public string KeyCode { get; set; }
		public int DownloadSpeed { get; set; }
		public int UploadSpeed { get; set; }
		/// <summary>
		/// The start and end of the upload window are kept as strings, not DateTime values.
		/// </summary>
		public string VideoUploadStartTime { get; set; }
		public string VideoUploadEndTime { get; set; }
		public string DNS1 { get; set; }
		public string DNS2 { get; set; }
		public Boolean isProxy { get; set; }
		public string ProxyAddress { get; set; }
		public int ProxyPort { get; set; }
		public string ProxyUsername { get; set; }
		public string ProxyPassword { get; set; }
		public string Subnet { get; set; }
		public string Gateway { get; set; }
		public Int64 MTU { get; set; }
		public DateTime BranchInstallationDatetime { get; set; }
		public int WindowSize { get; set; }
		public double SMAPEThreshold { get; set; }
		public double RMSEThreshold { get; set; }
		public string DataPredictionStatus { get; set; }
		public DateTime LastPredictionDateTime { get; set; }
		public int MinDwellThreshold { get; set; }
		public int MaxDwellThreshold { get; set; }
		public Int64 PulsarServerId { get; set; }
		public DateTime? CurrentDateTime { get; set; }
	}
}
