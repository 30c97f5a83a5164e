/*
 * Holds one company's automatic-import configuration. It covers where a file is fetched from, by
 * FTP fields or by a parallel set of SFTP fields with a key file path and its password. It records
 * which file columns hold the branch code, the date and time, and the total transaction quantity
 * and value. It also holds the name, status and timing of the last import and the recipients. Each
 * of those columns appears as an int property ending in Index next to a string property with the
 * same stem.
 */
using System;

namespace Scheduler.DatabaseModel
{
    public class AutoImportSettings : IDatabaseModelInterface
    {
        public string TableName => "AutoImportSettings";
        public long ID { get; set; }
        public long CompanyId { get; set; }
        public string FTPUserName { get; set; }
        public string FTPPassword { get; set; }
        public string FTPHost { get; set; }
        public int FTPPort { get; set; }
        public string FTPDirectory { get; set; }
        public string dataType { get; set; }
        public string frequency { get; set; }
        public int branchCodeIndex { get; set; }
        public string branchCode { get; set; }
        public int dateTimeIndex { get; set; }
        public string dateTime { get; set; }
        public string dateTimeFormat { get; set; }
        public int totalTransQtyIndex { get; set; }
        public string totalTransQty { get; set; }
        public int totalTransValueIndex { get; set; }
        public string totalTransValue { get; set; }
        public string fileName { get; set; }
        /// <summary>
        /// ImportedDateTime and ImportDateTime are two separate properties, so setting one leaves
        /// the other unchanged.
        /// </summary>
        public DateTime ImportedDateTime { get; set; }
        public string status { get; set; }
        public DateTime ImportDateTime { get; set; }
        public string ImportDay { get; set; }
        public string Email { get; set; }
        public string encryptionMode { get; set; }
        
        public string dataConnectionType { get; set; }
        
        public string salesFileFormatType { get; set; }
        
        /// <summary>
        /// Unlike the other Index properties, saleTimeIndex is typed as string, not int.
        /// </summary>
        public string saleTimeIndex { get; set; }
        
        /// <summary>
        /// isSftp is a string rather than a bool, so whichever value selects SFTP is held as text.
        /// </summary>
        public string isSftp { get; set; }

        public string sftpUsername { get; set; }

        public string sftpPassword { get; set; }

        public string sftpDirectory { get; set; }

        public int sftpPort { get; set; }

        public string sftpServer { get; set; }

        public string ppkFilePath { get; set; }

        public string ppkFilePassword { get; set; }
    }
}
