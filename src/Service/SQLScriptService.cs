/*
 * Supplies T-SQL text as static strings: a setup script for the IxroLinControlPanel database and
 * its server login, a script that adds a login and user with read access to the dbo schema, and a
 * catalog query that lists user-defined stored procedures and table-valued functions.
 */
namespace Scheduler.Service
{
    public class SQLScriptService
    {
        public static string GetDBCreationScript()
        {
            // The database is created only when it is absent. The GO lines are batch separators
            // understood by SQL client tools rather than by the server, so the text has to be
            // split on them before each part is run.
            return
@"use master
IF EXISTS (SELECT * FROM dbo.sysdatabases where name = 'IxroLinControlPanel')
SELECT 'Database ''IxroLinControlPanel'' existed, generate tables'
ELSE
CREATE DATABASE IxroLinControlPanel;

--To allow advanced options to be changed.
EXEC sp_configure 'show advanced options', 1
GO
-- To update the currently configured value for advanced options.
RECONFIGURE
GO
-- To enable the feature.
EXEC sp_configure 'xp_cmdshell', 1
GO
-- To update the currently configured value for this feature.
RECONFIGURE
GO

USE [master]
GO

CREATE LOGIN [tortelio_user] WITH PASSWORD='<password>', DEFAULT_DATABASE=[IxroLinControlPanel], DEFAULT_LANGUAGE=[us_english], CHECK_EXPIRATION=OFF, CHECK_POLICY=ON
GO

ALTER LOGIN [tortelio_user] ENABLE
GO

SP_ADDSRVROLEMEMBER [tortelio_user] , [sysadmin]
GO

USE IxroLinControlPanel


";

        }

        /// <summary>
        /// The server login and the database user are each created only if no principal of that
        /// name exists, so the script can run more than once. The final GRANT covers every object
        /// in the dbo schema.
        /// </summary>
        public static string GetTORTELIOServiceBackupCreationScript()
        {
            return
        @"USE IxroLinControlPanel
IF NOT EXISTS(SELECT principal_id FROM sys.server_principals WHERE name = 'tortelioServiceBackup') 
BEGIN
/* Syntax for SQL server login.  See BOL for domain logins, etc. */
CREATE LOGIN tortelioServiceBackup 
WITH PASSWORD = '<password>'
END
IF NOT EXISTS(SELECT principal_id FROM sys.database_principals WHERE name = 'tortelioServiceBackup') 
BEGIN
CREATE USER tortelioServiceBackup FOR LOGIN tortelioServiceBackup
END
GRANT SELECT ON SCHEMA :: [dbo] TO [tortelioServiceBackup]
";
        }

        public static string GetStoredProcCreationScript()
        {
            // Names starting with sp_, xp_ or ms_ are excluded. For example, usp_Report is kept
            // because LEFT gives 'usp', while sp_Report is dropped. Only the two listed type_desc
            // values match, so inline table-valued functions are not returned.
            return @"Select distinct o.name as Name, m.definition as Definition, o.type_desc as Type from sys.sql_modules m INNER JOIN sys.objects o ON m.object_id = o.object_id WHERE Left(o.name, 3) NOT IN('sp_', 'xp_', 'ms_') and (type_desc = 'SQL_STORED_PROCEDURE' OR type_desc = 'SQL_TABLE_VALUED_FUNCTION')";
        }
    }
}
