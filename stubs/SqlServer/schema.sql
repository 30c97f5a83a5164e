-- SQL Server stand-in: the tables of the scheduler's database, in SQLite. Applied on every start
-- (IF NOT EXISTS, so an existing file keeps its rows). Column types are SQL Server's names, which
-- the stand-in sends back as their TDS types: INTEGER PRIMARY KEY (SQLite's rowid) is a bigint
-- IDENTITY, bigint a long, int an int, bit a bool, datetime a DateTime ('yyyy-MM-dd HH:mm:ss.fff'
-- text), float a double, decimal(p,s) a decimal, nvarchar a string. Text compares case-insensitively,
-- as under SQL Server's default collation.

CREATE TABLE IF NOT EXISTS __procedures (name nvarchar PRIMARY KEY COLLATE NOCASE, definition nvarchar);

-- Settings and identity
CREATE TABLE IF NOT EXISTS serverIdentifications (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, GUID nvarchar COLLATE NOCASE, ServerName nvarchar COLLATE NOCASE,
    counterFirmwareReleaseConfig nvarchar, AggregationStatus nvarchar COLLATE NOCASE);

CREATE TABLE IF NOT EXISTS SystemSettings (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, SettingName nvarchar COLLATE NOCASE, SettingValue nvarchar);

CREATE TABLE IF NOT EXISTS CompanySettings (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, CompanyId bigint, SMTPUse bit, SMTPServer nvarchar, SMTPPort int,
    SMTPUseSSL int, SMTPRequiredAuthentication bit, SMTPUsername nvarchar, SMTPPassword nvarchar,
    SMTPFromDisplayName nvarchar, SMTPFrom nvarchar);

-- Extra jobs
CREATE TABLE IF NOT EXISTS AutoExportSettings (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, CompanyId bigint, FTPUserName nvarchar, FTPPassword nvarchar,
    FTPHost nvarchar, FTPPort int, FTPDirectory nvarchar, DataLevel nvarchar COLLATE NOCASE, LevelID nvarchar,
    Period int, DataType nvarchar COLLATE NOCASE, DateFormat nvarchar, TimeFormat nvarchar, Frequency int,
    LastExportStatus int, LastExport datetime, ExportType int, userGroupID bigint, SendTime datetime,
    exportDay nvarchar COLLATE NOCASE, exportFormatType nvarchar COLLATE NOCASE, Email nvarchar,
    encryptionMode nvarchar, dataConnectionType nvarchar COLLATE NOCASE, toggleFtp bit, UpdatedDateTime datetime);

CREATE TABLE IF NOT EXISTS AutoImportSettings (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, CompanyId bigint, FTPUserName nvarchar, FTPPassword nvarchar,
    FTPHost nvarchar, FTPPort int, FTPDirectory nvarchar, dataType nvarchar COLLATE NOCASE,
    frequency nvarchar COLLATE NOCASE, branchCodeIndex int, branchCode nvarchar, dateTimeIndex int,
    dateTime nvarchar, dateTimeFormat nvarchar, totalTransQtyIndex int, totalTransQty nvarchar,
    totalTransValueIndex int, totalTransValue nvarchar, fileName nvarchar, ImportedDateTime datetime,
    status nvarchar, ImportDateTime datetime, ImportDay nvarchar, Email nvarchar, encryptionMode nvarchar,
    dataConnectionType nvarchar COLLATE NOCASE, salesFileFormatType nvarchar, saleTimeIndex nvarchar,
    isSftp nvarchar, sftpUsername nvarchar, sftpPassword nvarchar, sftpDirectory nvarchar, sftpPort int,
    sftpServer nvarchar, ppkFilePath nvarchar, ppkFilePassword nvarchar);

CREATE TABLE IF NOT EXISTS ScheduledEmails (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, ReportID bigint, UserGroupID bigint, CompanyCode nvarchar COLLATE NOCASE,
    BranchID bigint, UserID bigint, SendTime datetime, Date_Changed datetime, Active int, htmlTable nvarchar,
    paramJSON nvarchar);

CREATE TABLE IF NOT EXISTS NotificationTriggers (
    Id INTEGER PRIMARY KEY AUTOINCREMENT, Output nvarchar, Threshold int, Name nvarchar, IsActive bit,
    Type nvarchar COLLATE NOCASE, CompanyId bigint, Level int, LevelId bigint, CreatedDateTime datetime,
    UpdatedDateTime datetime, NotificationSettingsId bigint);

-- Messages (SendStatus: 0 NotSent, 1 SendingNow, 2 Sent, 3 Resending, 4 Failed)
CREATE TABLE IF NOT EXISTS MessageQueues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, Content nvarchar, FromSender nvarchar, ToRecipient nvarchar,
    Source nvarchar, TimeToSend datetime, RetryCount bigint DEFAULT 0, SentDateTime datetime,
    SendStatus int DEFAULT 0, LastEncounteredError nvarchar, PathOfAttachments nvarchar, CompanyID bigint,
    Discriminator nvarchar COLLATE NOCASE, Subject nvarchar, Cc nvarchar, Bcc nvarchar, RecipientName nvarchar,
    SenderName nvarchar);

CREATE TABLE IF NOT EXISTS EmailQueues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, Subject nvarchar, EmailContent nvarchar, FromEmail nvarchar,
    ToEmail nvarchar, CcEmail nvarchar, BccEmail nvarchar, TimeToSend datetime, SenderName nvarchar,
    RecipientName nvarchar, RetryCount bigint DEFAULT 0, SentDateTime datetime, SendStatus int DEFAULT 0,
    LastEncounteredError nvarchar, PathOfAttachments nvarchar, CompanyID bigint);

-- Logs (CleanUpLogsJob)
CREATE TABLE IF NOT EXISTS ExceptionLogs (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, OccuredDateTime datetime, Method nvarchar COLLATE NOCASE,
    ExceptionType nvarchar COLLATE NOCASE, Message nvarchar, StackTrace nvarchar);

CREATE TABLE IF NOT EXISTS AllServerExceptionLogs (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, ServerGUID nvarchar COLLATE NOCASE, Method nvarchar COLLATE NOCASE,
    ExceptionType nvarchar COLLATE NOCASE, OccuredDateTime datetime, LastOccuredDateTime datetime, ErrorCount int);

CREATE TABLE IF NOT EXISTS DatabaseJobLogs (
    Id INTEGER PRIMARY KEY AUTOINCREMENT, CompletedDateTime datetime, ServerGuid nvarchar COLLATE NOCASE,
    JobName nvarchar COLLATE NOCASE, IsSuccessful bit, Message nvarchar, TimeTaken bigint);

CREATE TABLE IF NOT EXISTS IncidentLogs (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, LogLevel nvarchar COLLATE NOCASE, Message nvarchar, LogUploadedDateTime datetime);

CREATE TABLE IF NOT EXISTS sendEmailLogs (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, EmailTo nvarchar, Subject nvarchar, sendStatus nvarchar, sendStatusDateTime datetime);

CREATE TABLE IF NOT EXISTS generateEmailLogs (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, ReportID bigint, generateStatus nvarchar, generateStatusDateTime datetime);

-- One row per session seen by a snapshot (InsertTempDBActivityLog); TempDBDataFileMB is the size of
-- tempdb's data file at that time, which CheckDBInformation reports.
CREATE TABLE IF NOT EXISTS TempDBActivityLogs (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, SnapShotTimestamp datetime, SessionId int, LoginName nvarchar,
    HostName nvarchar, ProgramName nvarchar, TempDBDataFileMB bigint, QueryText nvarchar);

-- Counting: cameras count people in and out per minute; the aggregations (procedures.sql) sum the
-- minute rows into the per-minute branch rows and the hourly camera, area, outside and staff rows.
CREATE TABLE IF NOT EXISTS FFCameras (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, BranchId bigint, AreaId bigint, CameraName nvarchar, Serial nvarchar,
    IsOutside bit DEFAULT 0, IsStaff bit DEFAULT 0);

CREATE TABLE IF NOT EXISTS FFCameraSettings (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, CameraId bigint, Recording bit DEFAULT 0, Softether bit DEFAULT 0);

CREATE TABLE IF NOT EXISTS FFCameraMinuteValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, CameraId bigint, ValueTimestamp datetime, ValueIn int, ValueOut int);

CREATE TABLE IF NOT EXISTS FFBranchMinuteValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, BranchId bigint, ValueDateTime datetime, ValueIn int, ValueOut int,
    UNIQUE (BranchId, ValueDateTime));

CREATE TABLE IF NOT EXISTS FFCameraHourlyValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, CameraId bigint, ValueDateTime datetime, ValueTimestamp datetime,
    ValueIn int, ValueOut int, UNIQUE (CameraId, ValueDateTime));

CREATE TABLE IF NOT EXISTS FFAreaHourlyValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, AreaId bigint, ValueDateTime datetime, ValueIn int, ValueOut int,
    UNIQUE (AreaId, ValueDateTime));

CREATE TABLE IF NOT EXISTS FFOutsideTrafficHourlyValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, BranchId bigint, ValueDateTime datetime, ValueIn int, ValueOut int,
    UNIQUE (BranchId, ValueDateTime));

CREATE TABLE IF NOT EXISTS FFStaffHourlyOccupancyValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, BranchId bigint, ValueDateTime datetime, StaffIn int, StaffOut int,
    Occupancy int, UNIQUE (BranchId, ValueDateTime));

CREATE TABLE IF NOT EXISTS FFBranchMinuteOccupancyValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, BranchId bigint, ValueDateTime datetime, ValueTimestamp datetime,
    OperateStatus nvarchar, Occupancy int, PreCountOccupancy int, PLCountOccupancy int, IsAggregated bit);

CREATE TABLE IF NOT EXISTS FFCameraCustomerValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, CameraId bigint, ValueDateTime datetime, CustomerCount int);

CREATE TABLE IF NOT EXISTS FFCameraCustomerValueArchives (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, CameraId bigint, ValueTimestamp datetime, CustomerCount int);

CREATE TABLE IF NOT EXISTS FFCounterCameraHCs (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, CameraId bigint, DateTime datetime, Status nvarchar);

CREATE TABLE IF NOT EXISTS FFBranchOperatingHourArchives (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, BranchId bigint, Day int, StartTime datetime, EndTime datetime, isDayOff bit);

-- Wifi: one row per device (MacAddress) seen in a minute; the aggregations count distinct devices
-- per branch, zone and area and hour, and per branch and day the devices also seen in another branch.
CREATE TABLE IF NOT EXISTS FFShopperMinuteValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, BranchId bigint, ZoneId bigint, AreaId bigint, ValueDateTime datetime,
    MacAddress nvarchar COLLATE NOCASE);

CREATE TABLE IF NOT EXISTS FFShopperHourlyValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, BranchId bigint, ValueDateTime datetime, ShopperCount int,
    UNIQUE (BranchId, ValueDateTime));

CREATE TABLE IF NOT EXISTS FFZoneShopperHourlyValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, ZoneId bigint, ValueDateTime datetime, ShopperCount int,
    UNIQUE (ZoneId, ValueDateTime));

CREATE TABLE IF NOT EXISTS FFAreaShopperHourlyValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, AreaId bigint, ValueDateTime datetime, ShopperCount int,
    UNIQUE (AreaId, ValueDateTime));

CREATE TABLE IF NOT EXISTS FFBranchSummaryShopperValueRecords (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, BranchId bigint, ValueDateTime datetime, MacAddress nvarchar COLLATE NOCASE,
    UNIQUE (BranchId, ValueDateTime, MacAddress));

CREATE TABLE IF NOT EXISTS FFBranchSummaryShopperValues (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, BranchId bigint, ValueDateTime datetime, ShopperCount int,
    CrossShopperCount int, UNIQUE (BranchId, ValueDateTime));
