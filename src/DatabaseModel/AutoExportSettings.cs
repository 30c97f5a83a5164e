/*
 * Holds one row of automatic-export configuration for a company: FTP connection details, which
 * data to export, at what level and over what period, date and time formats, frequency and
 * schedule fields, recipients, and the status and time of the last export. TableName returns the
 * table name through IDatabaseModelInterface, so code that works against that interface can
 * address this row's table without knowing the concrete class.
 */
using System;

namespace Scheduler.DatabaseModel
{
    public class AutoExportSettings: IDatabaseModelInterface
    {
        /// <summary>
        /// Expression-bodied with no setter, so every instance reports the same fixed name.
        /// </summary>
        public string TableName => "AutoExportSettings";
        public long ID { get; set; }
        public long CompanyId { get; set; }
        public string FTPUserName { get; set; }
        public string FTPPassword { get; set; }
        public string FTPHost { get; set; }
        public int FTPPort { get; set; }
        public string FTPDirectory { get; set; }
        public string DataLevel { get; set; }
        public string LevelID { get; set; }
        public int Period { get; set; }
        public string DataType { get; set; }
        public string DateFormat { get; set; }
        public string TimeFormat { get; set; }
        public int Frequency { get; set; }
        public int LastExportStatus { get; set; }
        public DateTime LastExport { get; set; }
        public int ExportType { get; set; }
        public long userGroupID { get; set; }
        public DateTime SendTime { get; set; }
        public string exportDay { get; set; }
        public string exportFormatType { get; set; }
        public string Email { get; set; }
        public string encryptionMode { get; set; }
        public string dataConnectionType { get; set; }
        public bool toggleFtp { get; set; }
        public DateTime UpdatedDateTime { get; set; }
    }
}
