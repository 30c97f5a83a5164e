/*
 * Runs SQL Server reads and writes for the scheduler through one connection string. Each public
 * method opens its own SqlConnection, runs a command and closes it again when its using block
 * ends. The only exception is the ExecuteRCCPNonQuery overload that takes a connection from the
 * caller. Reads either hand the open SqlDataReader to a mapping function or to a
 * Utility.DataObjectMapper that turns rows into dictionaries or typed objects. Typed selects and
 * updates go through the nested SQLCommandGenerator, which builds SQL text from the model's public
 * properties by reflection and binds each included property as a parameter named after it.
 */
using Scheduler.DatabaseModel;
using Scheduler.Helper;
using Scheduler.Model;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;   


namespace Scheduler.Service
{    
    /// <summary>
    /// Stateless static facade; the only shared state is the connection string, so calls can run
    /// independently and each one pays for its own connection open.
    /// </summary>
    public class SQLService
    {
        /// <summary>
        /// Read once when the type is first used; if Utility.GetRCCPConfig throws here, every later
        /// use of SQLService fails with a TypeInitializationException.
        /// </summary>
        private static readonly string connectionString = Utility.GetRCCPConfig("DefaultConnection");

        #region Database Migration

        /// <summary>
        /// Reads every row of serverIdentifications and parses its counterFirmwareReleaseConfig
        /// column as a JSON list. Each non-empty value replaces the list, so the last non-empty row
        /// wins. Rows with an empty value only log, and with no rows the result is an empty list,
        /// never null.
        /// </summary>
        public static List<upgradeFirmwareViewModel> GetUpgradeFirmwareConfigFromServerIdentification()
        {
            List<upgradeFirmwareViewModel> counterFirmwareReleaseConfig = new List<upgradeFirmwareViewModel>();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                Utility.WriteLog("Firmware Upgrade getting sqlconnection", "UpgradeFirmware", "MiscLogs");
                OpenDBConnection(conn);
                using (SqlCommand cmd = new SqlCommand("select * from serverIdentifications;", conn))
                {
                    SqlDataReader rdr = cmd.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            string counterFirmwareReleaseConfigString = rdr["counterFirmwareReleaseConfig"].ToString();

                            if (string.IsNullOrEmpty(counterFirmwareReleaseConfigString))
                            {
                                Utility.WriteLog("Config file is empty. Upgrade Firmware time set to default", "UpgradeFirmware", "MiscLogs");
                            }
                            else
                            {
                                // JsonConvert can return null for the JSON literal null, so the
                                // method returns a list only when no row held that text.
                                counterFirmwareReleaseConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<List<upgradeFirmwareViewModel>>(counterFirmwareReleaseConfigString);
                            }
                        }
                    }
                }
                
            }
            return counterFirmwareReleaseConfig;
        }
        #endregion


        /// <summary>
        /// Opens nothing: DataSource is parsed from the connection string, so this works even when
        /// the server is unreachable.
        /// </summary>
        public static string GetRCCPDBServer()
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                return conn.DataSource;
            }
        }

        /// <summary>
        /// Returns T-SQL text for string building, not a value. For example, days = -30 gives
        /// midnight 30 days before the server's current UTC date.
        /// </summary>
        public static string GetSQLDateFromUTCDate(int days)
        {
            return $"DATEADD(DAY, {days}, CAST( GETUTCDATE() AS DATE))";
        }

        /// <summary>
        /// Same as the UTC variant but based on GETDATE(), the server's local clock, so the two
        /// differ by the server's UTC offset.
        /// </summary>
        public static string GetSQLDateFromLocalDate(int days)
        {
            return $"DATEADD(DAY, {days}, CAST( GETDATE() AS DATE))";
        }

        #region Run Command

        public static int ExecuteClearUpByBatch(string command)
        {
            string batchCommand = " BEGIN "
                                + " DECLARE @Deleted_Rows INT; "
                                + " SET @Deleted_Rows = 1; "
                                + " SET NOCOUNT OFF; "
                                + " WHILE (@Deleted_Rows > 0) "
                                + " BEGIN "
                                + command
                                + " SET @Deleted_Rows = @@ROWCOUNT; "
                                + " END "
                                + " END ";

            // The returned count is what ExecuteNonQuery reports for the whole batch, not a count
            // of loop passes.
            return ExecuteRCCPNonQuery(batchCommand, (5 * 60 * 60));
        }

        public static int ExecuteRCCPNonQuery(string command, int CommandTimeOut = (60 * 60), Dictionary<string, object> sqlParameters = null)
        {
            int result = 0;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                OpenDBConnection(conn);
                using (SqlCommand cmd = new SqlCommand(command, conn)
                {
                    CommandTimeout = CommandTimeOut
                })
                {
                    // A null or empty dictionary simply sends the command without parameters.
                    if (sqlParameters != null && sqlParameters.Count > 0)
                        cmd.Parameters.AddRange(sqlParameters.Select(x => new SqlParameter(x.Key, x.Value)).ToArray());
                    result = cmd.ExecuteNonQuery();
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the caller's connection and neither opens nor closes it, so the caller must open it
        /// first and keeps ownership. This lets several commands share one session.
        /// </summary>
        public static int ExecuteRCCPNonQuery(string command, SqlConnection sqlConn, int CommandTimeOut = (60 * 60), Dictionary<string, object> sqlParameters = null)
        {
            int result = 0;
            
            using (SqlCommand cmd = new SqlCommand(command, sqlConn)
            {
                CommandTimeout = CommandTimeOut
            })
            {
                if (sqlParameters != null && sqlParameters.Count > 0)
                    cmd.Parameters.AddRange(sqlParameters.Select(x => new SqlParameter(x.Key, x.Value)).ToArray());
                result = cmd.ExecuteNonQuery();
            }
            return result;
        }
        #endregion

        #region GetList
        /// <summary>
        /// Each row becomes a dictionary keyed by column, built by Utility.DataObjectMapper; no
        /// parameters and the one-hour timeout of the generic reader overload.
        /// </summary>
        public static List<Dictionary<string, object>> GetListFromRCCPQuery(string command)
        {
            return GetItemFromRCCPQueryByFunction(command, MapToDictionaryList);
        }

        internal static List<Dictionary<string, object>> MapToDictionaryList(SqlDataReader reader)
        {
            Utility.DataObjectMapper mapper = new Utility.DataObjectMapper();
            return mapper.MapResultsToDictionaryList(reader);
        }

        /// <summary>
        /// Still reads and maps every row before taking the first; returns null when the query
        /// yields no rows.
        /// </summary>
        public static Dictionary<string, object> GetFromRCCPQuery(string command)
        {
            return GetListFromRCCPQuery(command).FirstOrDefault();
        }

        public static List<T> GetListFromRCCPQuery<T>(string command, Dictionary<string, object> sqlParameters = null) where T : new()
        {
            return GetItemFromRCCPQueryByFunction(command, MapToObjectList<T>, sqlParameters);
        }

        internal static List<T> MapToObjectList<T>(SqlDataReader reader) where T : new()
        {
            Utility.DataObjectMapper<T> mapper = new Utility.DataObjectMapper<T>();
            return mapper.MapResultsToObjectList(reader);
        }

        /// <summary>
        /// Opens a connection, executes the reader and hands it to the function. Whatever the
        /// function returns is the result. The reader and connection are disposed as soon as the
        /// function returns, so it must finish reading inside the call and must not return anything
        /// that reads lazily. The new T() starting value is always overwritten unless an exception
        /// escapes.
        /// </summary>
        public static T GetItemFromRCCPQueryByFunction<T>(string command, Func<SqlDataReader, T> function, Dictionary<string, object> sqlParameters = null) where T : new()
        {
            T results = new T();

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                OpenDBConnection(conn);
                using (SqlCommand cmd = new SqlCommand(command, conn)
                {
                    CommandTimeout = (60 * 60)
                })
                {
                    if (sqlParameters != null && sqlParameters.Count > 0)
                        cmd.Parameters.AddRange(sqlParameters.Select(x => new SqlParameter(x.Key, x.Value)).ToArray());

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        results = function(reader);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// A separate string overload is needed because string has no parameterless constructor and
        /// cannot meet the new() constraint of the generic version. It returns null only if the
        /// function does.
        /// </summary>
        public static string GetItemFromRCCPQueryByFunction(string command, Func<SqlDataReader, string> function, Dictionary<string, object> sqlParameters = null)
        {
            string results = null;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                OpenDBConnection(conn);
                using (SqlCommand cmd = new SqlCommand(command, conn)
                {
                    CommandTimeout = (60 * 60)
                })
                {
                    if (sqlParameters != null && sqlParameters.Count > 0)
                        cmd.Parameters.AddRange(sqlParameters.Select(x => new SqlParameter(x.Key, x.Value)).ToArray());

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        results = function(reader);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Selects from a named table into T, optionally with a projected column list. Each
        /// ExportViewModel is emitted as "DBColumnName AS DisplayColumnName", so the mapper sees
        /// the display names, which must then match T's members. The generator opens the connection
        /// while building the command.
        /// </summary>
        public static List<T> GetModelsFromRCCP<T>(string TableName, List<ExportViewModel> columnsToGet = null, string whereClause = null, string orderClause = null, Dictionary<string, object> sqlParameters = null) where T : new()
        {
            List<T> results = new List<T>();

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                var cmdGenerator = new SQLCommandGenerator<T>(TableName, conn);
                using (SqlCommand cmd = cmdGenerator.GenerateSelectCommand(columnsToGet, whereClause, orderClause))
                {
                    // Parameters are added after the command is generated, so names used in
                    // whereClause or orderClause must match these keys.
                    if (sqlParameters != null && sqlParameters.Count > 0)
                        cmd.Parameters.AddRange(sqlParameters.Select(x => new SqlParameter(x.Key, x.Value)).ToArray());
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        Utility.DataObjectMapper<T> mapper = new Utility.DataObjectMapper<T>();
                        results = mapper.MapResultsToObjectList(reader);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Table name comes from a throwaway new T() instance's TableName, so that property must
        /// not depend on instance data. All columns are selected.
        /// </summary>
        public static List<T> GetModelsFromRCCP<T>(string whereClause = null, string orderClause = null, Dictionary<string, object> sqlParameters = null) where T : IDatabaseModelInterface, new()
        {
            List<T> results = new List<T>();

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                var cmdGenerator = new SQLCommandGenerator<T>(new T().TableName, conn);
                using (SqlCommand cmd = cmdGenerator.GenerateSelectCommand(whereClause: whereClause, orderClause: orderClause))
                {
                    if (sqlParameters != null && sqlParameters.Count > 0)
                        cmd.Parameters.AddRange(sqlParameters.Select(x => new SqlParameter(x.Key, x.Value)).ToArray());
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        Utility.DataObjectMapper<T> mapper = new Utility.DataObjectMapper<T>();
                        results = mapper.MapResultsToObjectList(reader);
                    }
                }
            }

            return results;
        }
        #endregion

        #region Update
        /// <summary>
        /// Updates every row matching whereClause with each non-null, non-List property of model;
        /// value-type properties are never null and so are always written, e.g. an int at 0. An
        /// empty whereClause throws ArgumentNullException from the generator. The affected-row
        /// count is discarded.
        /// </summary>
        public static void UpdateModelInRCCP<T>(T model, string whereClause, List<string> filters = null) where T : IDatabaseModelInterface, new()
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                var cmdGenerator = new SQLCommandGenerator<T>(model.TableName, conn);
                using (SqlCommand cmd = cmdGenerator.GenerateUpdateCommand(model, whereClause, filters))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sends one batch holding an UPDATE per model, each matched by IDName = IDValue(model).
        /// Properties that are null on a given model are left unchanged for that row only.
        /// </summary>
        public static void UpdateModelsInRCCP<T>(List<T> models, Func<T, string> IDValue, string IDName = "ID", List<string> filters = null) where T : IDatabaseModelInterface, new()
        {
            // An empty list gives an empty query, so there is nothing to run.
            if (models.Count == 0) return;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                var cmdGenerator = new SQLCommandGenerator<T>(new T().TableName, conn);
                using (SqlCommand cmd = cmdGenerator.GenerateUpdateCommand(models, IDValue, IDName, filters))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion

        #region Other Function
        /// <summary>
        /// Returns the first mapped row or default(T), which is null for reference types, when
        /// nothing matches.
        /// </summary>
        public static T GetModelFromRCCP<T>(string whereClause = null) where T : IDatabaseModelInterface, new()
        {
            return GetModelsFromRCCP<T>(whereClause, null, null).FirstOrDefault();
        }
        public static T GetModelFromRCCP<T>(string TableName, List<ExportViewModel> columnsToGet = null, string whereClause = null) where T : new()
        {
            return GetModelsFromRCCP<T>(TableName, columnsToGet, whereClause).FirstOrDefault();
        }

        /// <summary>
        /// Rows from the CheckDBInformation stored procedure mapped to DatabaseFileSizeVM; its
        /// result columns must match that type's members.
        /// </summary>
        public static List<DatabaseFileSizeVM> GetDBFileSize()
        {
            return GetListFromRCCPQuery<DatabaseFileSizeVM>("exec CheckDBInformation");
        }

        public static List<DatabaseServerSizeVM> GetDBServerSize()
        {
            return GetListFromRCCPQuery<DatabaseServerSizeVM>("exec CheckDBServerInformation");
        }

        /// <summary>
        /// Loads SystemSetting rows and keys them by SettingName; a duplicate name in the result
        /// makes ToDictionary throw ArgumentException, as does a null name.
        /// </summary>
        public static Dictionary<string, string> GetSystemSettings(string whereClause = null, Dictionary<string, object> sqlParameters = null)
        {
            var _settings = GetModelsFromRCCP<SystemSetting>(whereClause, null, sqlParameters);
            return _settings.ToDictionary(x => x.SettingName, x => x.SettingValue);
        }

        /// <summary>
        /// Uses a bound parameter rather than string building for the name, and returns null when
        /// no row matches.
        /// </summary>
        public static string GetSystemSetting(string SettingName)
        {
            var whereClause = $"SettingName = @SettingName";
            var _sqlParameters = new Dictionary<string, object>
            {
                { "@SettingName", SettingName }
            };
            var _settings = GetSystemSettings(whereClause, _sqlParameters);
            return _settings.ContainsKey(SettingName) ? _settings[SettingName] : null;
        }

        /// <summary>
        /// The raw value, which may be null when the setting is absent, is passed straight to
        /// Utility.ReadJson for conversion to T.
        /// </summary>
        public static T GetSystemSetting<T>(string SettingName)
        {
            var _settingValue = GetSystemSetting(SettingName);
            return Utility.ReadJson<T>(_settingValue);
        }

        /// <summary>
        /// TOP 1 without ORDER BY lets the server pick which row is returned when there are
        /// several. No row gives null, and a NULL column gives an empty string because
        /// DBNull.ToString returns "".
        /// </summary>
        public static string GetServerGUID()
        {
            string results = null;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                OpenDBConnection(conn);
                using (SqlCommand cmd = new SqlCommand("select top 1 GUID from serverIdentifications;", conn))
                {
                    SqlDataReader rdr = cmd.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            results = rdr["GUID"].ToString();
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Same pattern as GetServerGUID for the ServerName column: null with no rows, empty string
        /// for a NULL value.
        /// </summary>
        public static string GetServerName()
        {
            string results = null;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                OpenDBConnection(conn);
                using (SqlCommand cmd = new SqlCommand("select top 1 ServerName from serverIdentifications;", conn))
                {
                    SqlDataReader rdr = cmd.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            results = rdr["ServerName"].ToString();
                        }
                    }
                }
            }

            return results;
        }
        #endregion

        #region Get RCCP Data
        /// <summary>
        /// Collects one column from every row of the first result set. The (T) cast is an unboxing
        /// cast, so T must match the column's CLR type exactly (an int column read as long throws
        /// InvalidCastException), and a NULL value throws unless T is object.
        /// </summary>
        public static List<T> GetListOfObjectFromRCCPQuery<T>(string command, string columnName, Dictionary<string, object> sqlParameters = null)
        {
            return GetItemFromRCCPQueryByFunction(command, delegate (SqlDataReader reader)
            {
                var results = new List<T>();
                while (reader.Read())
                {
                    results.Add((T)reader[columnName]);
                }
                return results;
            }, sqlParameters);
        }

        /// <summary>
        /// Reads every row and keeps the last row's value. With no rows it returns new T(), e.g. 0
        /// for int, so an empty result cannot be told apart from a stored default. The same
        /// exact-type cast rule applies.
        /// </summary>
        public static T GetObjectFromRCCPQuery<T>(string command, string columnName, Dictionary<string, object> sqlParameters = null) where T: new()
        {
            return GetItemFromRCCPQueryByFunction(command, delegate (SqlDataReader reader)
            {
                var result= new T();
                while (reader.Read())
                {
                    result = (T)reader[columnName];
                }
                return result;
            }, sqlParameters);
        }

        /// <summary>
        /// Like GetListOfObjectFromRCCPQuery but walks every result set the command returns via
        /// NextResult, appending in order. Each set must contain a column with this name.
        /// </summary>
        public static List<T> GetListOfObjectFromMultipleQuery<T>(string command, string columnName, Dictionary<string, object> sqlParameters = null)
        {
            return GetItemFromRCCPQueryByFunction(command, delegate (SqlDataReader reader)
            {
                var results = new List<T>();
                // do/while is needed because the reader starts on the first result set; NextResult
                // only advances to the second and later ones.
                do
                {
                    while (reader.Read())
                    {
                        results.Add((T)reader[columnName]);
                    }
                } while (reader.NextResult());
               
                return results;
            }, sqlParameters);
        }

        /// <summary>
        /// Binds to the non-generic string overload; returns the last row's value as text, null
        /// with no rows, and an empty string for a NULL value.
        /// </summary>
        public static string GetStringFromRCCPQuery(string command, string columnName, Dictionary<string, object> sqlParameters = null)
        {
            return GetItemFromRCCPQueryByFunction(command, delegate (SqlDataReader reader)
            {
                string results = null;
                while (reader.Read())
                {
                    results = reader[columnName].ToString();
                }
                return results;
            }, sqlParameters);
        }
        #endregion

        /// <summary>
        /// Opens only a Closed connection; any other state, including one already open, is left as
        /// is. This lets the helpers call it repeatedly on the same connection.
        /// </summary>
        public static void OpenDBConnection(SqlConnection DBConnection)
        {
            if (DBConnection.State == System.Data.ConnectionState.Closed)
            {
                DBConnection.Open();
            }
        }


        /// <summary>
        /// Builds INSERT, UPDATE and SELECT commands for table tableName from T's public
        /// properties, bound to the connection it is given. The caller owns and disposes that
        /// connection; GetSQLCommand opens it before returning the command. Placeholders are always
        /// "@" plus the property name, so columns must be named exactly like the properties.
        /// </summary>
        public class SQLCommandGenerator<T> where T : new()
        {
            private string tableName;
            private SqlConnection dbConnection;

            public SQLCommandGenerator(string tableName, SqlConnection dbConnection)
            {
                this.tableName = tableName;
                this.dbConnection = dbConnection;
            }

            public SqlCommand GenerateCreateCommand(T Model, List<string> filters = null, string columnToOutput = null)
            {
                var query = $"Insert Into {tableName} (";
                var outputQuery = !columnToOutput.IsNullOrEmpty() ? $" OUTPUT Inserted.{columnToOutput} " : "";
                var insertQuery = "values (";

                var properties = typeof(T).GetProperties().ToList();
                if (filters != null)
                {
                    // filters restricts by exact, case-sensitive property name; null means all
                    // properties and an empty list means none.
                    properties = properties.Where(property => filters.Contains(property.Name)).ToList();
                }


                List<string> cols = new List<string>();
                List<string> vals = new List<string>();
                foreach (var property in properties)
                {

                    var nameCheck = property.Name.ToUpper().Equals("ID") ? false : true;
                    if (nameCheck)
                    {
                        var modelProperty = Model.GetType().GetProperty(property.Name);
                        if (checkIncludeProperty(modelProperty, Model))
                        {
                            cols.Add(property.Name);
                            vals.Add(GetBindData(property.Name));
                        }
                    }
                }

                // The OUTPUT clause must sit between the column list and VALUES for SQL Server to
                // return the inserted column as a result set.
                query = query + string.Join(",", cols) + ") " + outputQuery + insertQuery + string.Join(",", vals) + ")";

                ValidateQuery(query);

                return GetSQLCommand(query, Model, filters);
            }

            /// <summary>
            /// Sets each included property, including ID if it has a value, on all rows matching
            /// whereClause. The clause is required so a call cannot update the whole table by
            /// accident.
            /// </summary>
            public SqlCommand GenerateUpdateCommand(T Model, string whereClause, List<string> filters = null)
            {
                var query = $"Update {tableName} set ";
                var setClauses = new List<string>();

                if (string.IsNullOrWhiteSpace(whereClause))
                {
                    throw new ArgumentNullException("whereClause", "WhereClause Is Empty");
                }

                // get properties
                var properties = typeof(T).GetProperties().ToList();
                if (filters != null)
                    properties = properties.Where(property => filters.Contains(property.Name)).ToList();


                foreach (var property in properties)
                {
                    var modelProperty = Model.GetType().GetProperty(property.Name);
                    if (checkIncludeProperty(modelProperty, Model))
                    {
                        setClauses.Add(property.Name + " = " + GetBindData(property.Name));
                    }
                }
                // whereClause is appended verbatim, so any @names it uses must be added to the
                // returned command by the caller.
                query = query + setClauses.GetJoinString(",") + " where " + whereClause;

                ValidateQuery(query);

                return GetSQLCommand(query, Model, filters);
            }

            public SqlCommand GenerateUpdateCommand(List<T> Models, Func<T, string> IDValue, string IDName = "ID", List<string> filters = null)
            {

                var query = $"Update {tableName} set ";
                var statements = new List<string>();


                // get properties
                var properties = typeof(T).GetProperties().ToList();
                if (filters != null)
                    properties = properties.Where(property => filters.Contains(property.Name)).ToList();

                string fullquery;

                //for each model
                for (int i = 0; i < Models.Count; i++)
                {
                    //build one query 
                    List<string> setClauses = new List<string>();


                    var tempModel = Models[i];
                    foreach (var property in properties)
                    {
                        var modelProperty = tempModel.GetType().GetProperty(property.Name);
                        if (checkIncludeProperty(modelProperty, tempModel))
                        {
                            setClauses.Add(property.Name + " = " + GetBindData(property.Name) + i.ToString());
                        }

                    }

                    // IDValue's result is pasted into the SQL text as is, so any quoting the ID
                    // column needs must be part of the returned string.
                    var modelQuery = query + setClauses.GetJoinString(",") + " where " + IDName + " = " + IDValue(tempModel) + ";";
                    statements.Add(modelQuery);
                }

                fullquery = statements.GetJoinString("");

                ValidateQuery(fullquery);

                return GetSQLCommand(fullquery, Models, filters);

            }

            /// <summary>
            /// Builds "Select cols from table [where ...] [order by ...]", with "*" when no columns
            /// are given. The clauses are inserted verbatim and the caller adds their parameters
            /// after this returns.
            /// </summary>
            public SqlCommand GenerateSelectCommand(List<ExportViewModel> columnsToGet = null, string whereClause = "", string orderClause = "")
            {
                string columns = $"*";
                if (columnsToGet != null && columnsToGet.Count > 0)
                {
                    columns = string.Join(",",columnsToGet.Select(x => $"{x.DBColumnName} AS {x.DisplayColumnName}"));
                }
                whereClause = string.IsNullOrWhiteSpace(whereClause) ? "" : "where " + whereClause;
                orderClause = string.IsNullOrWhiteSpace(orderClause) ? "" : "order by " + orderClause;

                var query = $"Select {columns} from {tableName} {whereClause} {orderClause}";

                ValidateQuery(query);
                // default(T) is passed only to fit the signature; with IsSelect true the model is
                // never read.
                return GetSQLCommand(query, default(T), null, true);
            }


            /// <summary>
            /// Upper-cases the whole text and looks for DROP, DELETE and ALTER as substrings
            /// anywhere, including inside identifiers, values or the caller's where clause. It
            /// either returns true or throws ArgumentException, never false.
            /// </summary>
            public bool ValidateQuery(string query)
            {
                if (query.ToUpper().Contains("DROP") || query.ToUpper().Contains("DELETE") || query.ToUpper().Contains("ALTER"))
                {
                    throw new ArgumentException("Query May Contains Delete or Drop Function", "query");
                }

                return true;
            }
            private string GetBindData(string propertyName)
            {
                return $"@{propertyName}";
            }

            /// <summary>
            /// A property is bound only when it exists, its current value is non-null and it is not
            /// a List&lt;&gt;; other collection types such as arrays pass. The builders and
            /// GetSQLCommand both call this, which keeps placeholders and parameters in step.
            /// </summary>
            private bool checkIncludeProperty(PropertyInfo property, T Model)
            {
                bool _validation = false;
                if (property != null)
                {
                    var _value = property.GetValue(Model, null);
                    if (_value != null)
                    {
                        bool isList = _value.GetType().IsGenericType && (_value.GetType().GetGenericTypeDefinition() == typeof(List<>));
                        if (!isList)
                        {
                            _validation = true;
                        }

                    }
                }
                return _validation;
            }


            /// <summary>
            /// Re-runs the builders' property filtering and inclusion test to add one parameter per
            /// placeholder; any change to that logic must be made in both places or the SQL will
            /// reference missing parameters. AddWithValue infers the SQL type from each value's
            /// runtime type. Opening the connection last means the returned command is ready to
            /// execute.
            /// </summary>
            private SqlCommand GetSQLCommand(string query, T Model, List<string> filters = null, bool IsSelect = false)
            {

                var command = new SqlCommand(query, dbConnection);

                if (!IsSelect)
                {
                    // get properties
                    var properties = typeof(T).GetProperties().ToList();
                    if (filters != null)
                        properties = properties.Where(property => filters.Contains(property.Name)).ToList();


                    foreach (var property in properties)
                    {
                        var modelProperty = Model.GetType().GetProperty(property.Name);
                        if (checkIncludeProperty(modelProperty, Model))
                        {

                            var value = Model.GetType().GetProperty(property.Name).GetValue(Model, null);
                            try
                            {
                                // An exception while adding a parameter is swallowed, leaving that
                                // placeholder without a value.
                                command.Parameters.AddWithValue(GetBindData(property.Name), value);
                            }
                            catch { }
                        }

                    }
                }

                OpenDBConnection(dbConnection);
                return command;
            }

            private SqlCommand GetSQLCommand(string query, List<T> Models, List<string> filters = null, bool IsSelect = false)
            {

                var command = new SqlCommand(query, dbConnection);

                if (!IsSelect)
                {
                    // get properties
                    var properties = typeof(T).GetProperties().ToList();
                    if (filters != null)
                        properties = properties.Where(property => filters.Contains(property.Name)).ToList();

                    //for each model
                    for (int i = 0; i < Models.Count; i++)
                    {
                        var tempModel = Models[i];
                        foreach (var property in properties)
                        {                            
                            var modelProperty = tempModel.GetType().GetProperty(property.Name);
                            if (checkIncludeProperty(modelProperty, tempModel))
                            {
                                var value = tempModel.GetType().GetProperty(property.Name).GetValue(tempModel, null);
                                try
                                {
                                    command.Parameters.AddWithValue(GetBindData(property.Name)+i.ToString(), value);
                                }
                                catch { }
                            }                            
                        }

                    }
                }

                OpenDBConnection(dbConnection);
                return command;
            }
        }
    }
}
