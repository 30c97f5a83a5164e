-- SQL Server stand-in: the stored procedures that the scheduler execs, with bodies in SQLite's SQL
-- (the stand-in's T-SQL rewrites and functions such as GETUTCDATE also apply). Each block from
-- CREATE PROCEDURE to GO becomes a row of __procedures on start; "exec Name" runs the body after AS,
-- and the sys.sql_modules query lists these definitions. Aggregations rebuild every period from the
-- minute rows (INSERT OR REPLACE on the period's unique key), so their count is the rows written.

CREATE PROCEDURE CountingMinuteAggregation AS
-- Shop cameras' minute counts, summed per branch and minute.
INSERT OR REPLACE INTO FFBranchMinuteValues (BranchId, ValueDateTime, ValueIn, ValueOut)
SELECT c.BranchId, strftime('%Y-%m-%d %H:%M:00.000', m.ValueTimestamp), SUM(m.ValueIn), SUM(m.ValueOut)
FROM FFCameraMinuteValues m JOIN FFCameras c ON c.ID = m.CameraId
WHERE c.IsOutside = 0 AND c.IsStaff = 0
GROUP BY 1, 2;
GO

CREATE PROCEDURE AreaAggregation AS
-- Minute counts of the cameras of each area, summed per area and hour.
INSERT OR REPLACE INTO FFAreaHourlyValues (AreaId, ValueDateTime, ValueIn, ValueOut)
SELECT c.AreaId, strftime('%Y-%m-%d %H:00:00.000', m.ValueTimestamp), SUM(m.ValueIn), SUM(m.ValueOut)
FROM FFCameraMinuteValues m JOIN FFCameras c ON c.ID = m.CameraId
WHERE c.AreaId IS NOT NULL
GROUP BY 1, 2;
GO

CREATE PROCEDURE OutsideTrafficAggregation AS
-- Outside (passer-by) cameras, summed per branch and hour.
INSERT OR REPLACE INTO FFOutsideTrafficHourlyValues (BranchId, ValueDateTime, ValueIn, ValueOut)
SELECT c.BranchId, strftime('%Y-%m-%d %H:00:00.000', m.ValueTimestamp), SUM(m.ValueIn), SUM(m.ValueOut)
FROM FFCameraMinuteValues m JOIN FFCameras c ON c.ID = m.CameraId
WHERE c.IsOutside = 1
GROUP BY 1, 2;
GO

CREATE PROCEDURE CountingHourlyAggregation AS
-- Every camera's minute counts, summed per camera and hour.
INSERT OR REPLACE INTO FFCameraHourlyValues (CameraId, ValueDateTime, ValueTimestamp, ValueIn, ValueOut)
SELECT CameraId, strftime('%Y-%m-%d %H:00:00.000', ValueTimestamp), GETUTCDATE(), SUM(ValueIn), SUM(ValueOut)
FROM FFCameraMinuteValues
GROUP BY 1, 2;
GO

CREATE PROCEDURE StaffHourlyOccupancyAggregation AS
-- Staff cameras per branch and hour: staff in, staff out, and the staff present at the hour's end.
INSERT OR REPLACE INTO FFStaffHourlyOccupancyValues (BranchId, ValueDateTime, StaffIn, StaffOut, Occupancy)
SELECT h.BranchId, h.Hour, h.StaffIn, h.StaffOut,
    (SELECT SUM(m.ValueIn - m.ValueOut) FROM FFCameraMinuteValues m JOIN FFCameras c ON c.ID = m.CameraId
     WHERE c.IsStaff = 1 AND c.BranchId = h.BranchId AND date(m.ValueTimestamp) = date(h.Hour)
       AND strftime('%Y-%m-%d %H:00:00.000', m.ValueTimestamp) <= h.Hour)
FROM (SELECT c.BranchId, strftime('%Y-%m-%d %H:00:00.000', m.ValueTimestamp) AS Hour, SUM(m.ValueIn) AS StaffIn, SUM(m.ValueOut) AS StaffOut
      FROM FFCameraMinuteValues m JOIN FFCameras c ON c.ID = m.CameraId
      WHERE c.IsStaff = 1
      GROUP BY 1, 2) h;
GO

CREATE PROCEDURE WifiAggregation AS
-- Distinct devices per branch and hour.
INSERT OR REPLACE INTO FFShopperHourlyValues (BranchId, ValueDateTime, ShopperCount)
SELECT BranchId, strftime('%Y-%m-%d %H:00:00.000', ValueDateTime), COUNT(DISTINCT MacAddress)
FROM FFShopperMinuteValues
GROUP BY 1, 2;
GO

CREATE PROCEDURE ZoneAggregation AS
-- Distinct devices per zone and hour.
INSERT OR REPLACE INTO FFZoneShopperHourlyValues (ZoneId, ValueDateTime, ShopperCount)
SELECT ZoneId, strftime('%Y-%m-%d %H:00:00.000', ValueDateTime), COUNT(DISTINCT MacAddress)
FROM FFShopperMinuteValues
WHERE ZoneId IS NOT NULL
GROUP BY 1, 2;
GO

CREATE PROCEDURE CrossShopAggregation AS
-- Each device once per branch and day, then per branch and day: the devices, and those of them
-- also seen in another branch that day.
INSERT OR IGNORE INTO FFBranchSummaryShopperValueRecords (BranchId, ValueDateTime, MacAddress)
SELECT DISTINCT BranchId, date(ValueDateTime) || ' 00:00:00.000', MacAddress
FROM FFShopperMinuteValues;
INSERT OR REPLACE INTO FFBranchSummaryShopperValues (BranchId, ValueDateTime, ShopperCount, CrossShopperCount)
SELECT r.BranchId, r.ValueDateTime, COUNT(*),
    SUM(EXISTS (SELECT 1 FROM FFBranchSummaryShopperValueRecords o
                WHERE o.ValueDateTime = r.ValueDateTime AND o.MacAddress = r.MacAddress AND o.BranchId <> r.BranchId))
FROM FFBranchSummaryShopperValueRecords r
GROUP BY r.BranchId, r.ValueDateTime;
GO

CREATE PROCEDURE AreaWifiAggregation AS
-- Distinct devices per area and hour.
INSERT OR REPLACE INTO FFAreaShopperHourlyValues (AreaId, ValueDateTime, ShopperCount)
SELECT AreaId, strftime('%Y-%m-%d %H:00:00.000', ValueDateTime), COUNT(DISTINCT MacAddress)
FROM FFShopperMinuteValues
WHERE AreaId IS NOT NULL
GROUP BY 1, 2;
GO

CREATE PROCEDURE InsertTempDBActivityLog AS
-- A snapshot of the one session the stand-in shows; tempdb's size carries over from the last one.
INSERT INTO TempDBActivityLogs (SnapShotTimestamp, SessionId, LoginName, HostName, ProgramName, TempDBDataFileMB, QueryText)
SELECT GETDATE(), 51, 'sa', 'localhost', 'Scheduler',
    COALESCE((SELECT TempDBDataFileMB FROM TempDBActivityLogs ORDER BY SnapShotTimestamp DESC, ID DESC LIMIT 1), 8),
    'exec InsertTempDBActivityLog';
GO

CREATE PROCEDURE GetTempDBActivityLog AS
-- The rows of the latest snapshot.
SELECT * FROM TempDBActivityLogs
WHERE SnapShotTimestamp = (SELECT MAX(SnapShotTimestamp) FROM TempDBActivityLogs)
ORDER BY ID;
GO

CREATE PROCEDURE CheckDBInformation AS
-- DatabaseFileSizeVM rows: this database's file, and tempdb as the last snapshot saw it.
CREATE TEMP TABLE IF NOT EXISTS DatabaseFileSize (
    [Database] nvarchar, DataFileMB bigint, LogFileMB bigint, LogFileSpaceUsedMB bigint, LastUpdatedDateTime datetime);
DELETE FROM temp.DatabaseFileSize;
INSERT INTO temp.DatabaseFileSize
SELECT 'IxroLinControlPanel', page_count * page_size / 1048576, 0, 0, GETUTCDATE() FROM pragma_page_count(), pragma_page_size();
INSERT INTO temp.DatabaseFileSize
SELECT 'tempdb', COALESCE((SELECT TempDBDataFileMB FROM TempDBActivityLogs ORDER BY SnapShotTimestamp DESC, ID DESC LIMIT 1), 8), 0, 0, GETUTCDATE();
SELECT * FROM temp.DatabaseFileSize;
GO

CREATE PROCEDURE CheckDBServerInformation AS
-- DatabaseServerSizeVM rows: the volume holding the database file (DISK is the stand-in's).
CREATE TEMP TABLE IF NOT EXISTS DatabaseServerSize (
    volume_mount_point nvarchar, Size_in_MB bigint, Free_in_MB bigint, FreePercentage decimal(5,2), LastUpdatedDateTime datetime);
DELETE FROM temp.DatabaseServerSize;
INSERT INTO temp.DatabaseServerSize
SELECT DISK('root'), DISK('total'), DISK('free'), ROUND(100.0 * DISK('free') / DISK('total'), 2), GETUTCDATE();
SELECT * FROM temp.DatabaseServerSize;
GO

CREATE PROCEDURE GetAllTablesScriptor AS
-- One query per table, each giving that table's creation script as queryString.
SELECT 'SELECT sql || '';'' || char(10) AS queryString FROM sqlite_master WHERE type = ''table'' AND name = ''' || name || '''' AS tableList
FROM sqlite_master
WHERE type = 'table' AND substr(name, 1, 2) <> '__' AND substr(name, 1, 7) <> 'sqlite_'
ORDER BY name;
GO

CREATE PROCEDURE AllTableOrdinanceGetter AS
-- The tables in the order a restore fills them (no foreign keys here, so by name).
SELECT name AS TableName
FROM sqlite_master
WHERE type = 'table' AND substr(name, 1, 2) <> '__' AND substr(name, 1, 7) <> 'sqlite_'
ORDER BY name;
GO
