// SQL Server stand-in: runs one connection's T-SQL on SQLite. A batch is cut into statements at
// ';', each rewritten from the T-SQL forms that the scheduler sends into SQLite's dialect (string
// literals are set aside first so that no rewrite looks inside them). A few whole batches have
// their own handling: ExecuteClearUpByBatch's WHILE loop, DatabaseBackupJob's login script and the
// sys.sql_modules query. Stored procedures are rows of __procedures (from procedures.sql). Result
// columns get the SQL Server type that their table declares, or one inferred from their values.
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

enum ColType { BigInt, Int, SmallInt, TinyInt, Bit, Float, DateTime, Decimal, NVarChar, VarBinary }

sealed class Column
{
    public string Name;
    public ColType Type;
    public byte Precision = 18;
    public byte Scale;
}

// One statement's outcome: its DONE token (0xFD in a batch, 0xFF inside a procedure or
// sp_executesql, 0xFE ending a procedure), current command, row count (-1: none), and rows if any.
sealed class Result
{
    public byte Token = 0xFD;
    public int Cmd;
    public long Count = -1;
    public List<Column> Columns;
    public List<object[]> Rows;
}

sealed class SqlError : Exception
{
    public readonly int Number;

    public SqlError(int number, string message) : base(message)
    {
        Number = number;
    }
}

sealed class Engine : IDisposable
{
    const RegexOptions Ci = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    // An expression with at most two levels of balanced parentheses.
    const string Arg = @"((?:[^()]|\((?:[^()]|\([^()]*\))*\))+?)";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Regex DateLike = new Regex(@"^\d{4}-\d{2}-\d{2}([ T]\d{2}:\d{2}(:\d{2}(\.\d+)?)?)?$");

    readonly SqliteConnection db;
    bool noCount;

    public Engine(string connectionString)
    {
        db = new SqliteConnection(connectionString);
        db.Open();
        using (var cmd = Command("PRAGMA busy_timeout = 30000", null))
            cmd.ExecuteNonQuery();
        db.CreateFunction("GETUTCDATE", () => DateText(DateTime.UtcNow));
        db.CreateFunction("GETDATE", () => DateText(DateTime.Now));
        db.CreateFunction<string, double, string, string>("DATEADD", (unit, n, d) => d == null ? null : DateText(DateAdd(unit, n, ParseDate(d))));
        db.CreateFunction<string, string, long?>("CHARINDEX", (find, s) => find == null || s == null ? null : s.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1);
        db.CreateFunction<string, int, string>("TSQL_LEFT", (s, n) => s?.Substring(0, Math.Clamp(n, 0, s.Length)));
        db.CreateFunction<string, object, object>("TSQL_CONVERT", ConvertTo);
        // The style argument is ignored here; SQL Server uses it to pick the date or number format
        // of the result.
        db.CreateFunction<string, object, object, object>("TSQL_CONVERT", (type, value, style) => ConvertTo(type, value));
        // DISK('root' | 'total' | 'free'): the volume holding the database file, sizes in MB.
        db.CreateFunction<string, object>("DISK", kind =>
        {
            var drive = new DriveInfo(Path.GetPathRoot(db.DataSource));
            return kind == "root" ? drive.Name : (object)((kind == "free" ? drive.AvailableFreeSpace : drive.TotalSize) / 1048576);
        });
    }

    public void Dispose() => db.Dispose();

    public static string DateText(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);

    static DateTime ParseDate(string text) => DateTime.Parse(text, Inv, DateTimeStyles.AllowWhiteSpaces);

    static byte Token(bool inProc) => (byte)(inProc ? 0xFF : 0xFD);

    public void RunBatch(string sql, Dictionary<string, object> args, List<Result> output, bool inProc)
    {
        var literals = new List<string>();
        string masked = Mask(sql, literals);

        // SQLService.ExecuteClearUpByBatch: the command runs again until a pass affects no rows;
        // the total is reported as one count.
        var loop = Regex.Match(masked, @"^\s*BEGIN\s+DECLARE\s+(@\w+)\s+INT\s*;?\s*SET\s+\1\s*=\s*1\s*;?\s*SET\s+NOCOUNT\s+OFF\s*;?\s*"
            + @"WHILE\s*\(\s*\1\s*>\s*0\s*\)\s*BEGIN\s+(.*?)\s*SET\s+\1\s*=\s*@@ROWCOUNT\s*;?\s*END\s+END\s*;?\s*$", Ci);
        if (loop.Success)
        {
            noCount = false;
            long total = 0;
            long affected;
            do
            {
                var pass = new List<Result>();
                foreach (string statement in Split(loop.Groups[2].Value))
                    RunStatement(statement, literals, args, pass, inProc);
                affected = pass.Sum(r => Math.Max(r.Count, 0));
                total += affected;
            }
            while (affected > 0);
            output.Add(new Result { Token = Token(inProc), Cmd = 0xC4, Count = total });
            return;
        }

        // DatabaseBackupJob's login, user and grant script: SQLite has no logins, so it is done.
        if (Regex.IsMatch(masked, @"\bCREATE\s+LOGIN\b|\bsys\s*\.\s*(server|database)_principals\b", Ci))
        {
            output.Add(new Result { Token = Token(inProc), Count = 0 });
            return;
        }

        // CREATE [OR ALTER] PROCEDURE Name ... AS body: kept as a row of __procedures.
        var create = Regex.Match(masked, @"^\s*CREATE\s+(OR\s+ALTER\s+)?PROC(EDURE)?\s+([\w\[\]\.]+)", Ci);
        if (create.Success)
        {
            var row = new Dictionary<string, object> { ["@name"] = ProcedureName(create.Groups[3].Value), ["@definition"] = sql.Trim() };
            Scalar("INSERT OR REPLACE INTO __procedures (name, definition) VALUES (@name, @definition)", row);
            output.Add(new Result { Token = Token(inProc) });
            return;
        }

        // SQLScriptService.GetStoredProcCreationScript: the stand-in's own procedures.
        if (Regex.IsMatch(masked, @"\bsys\s*\.\s*sql_modules\b", Ci))
            masked = "SELECT name AS Name, definition AS Definition, 'SQL_STORED_PROCEDURE' AS Type FROM __procedures ORDER BY name";

        foreach (string statement in Split(masked))
            RunStatement(statement, literals, args, output, inProc);
    }

    public void RunProcedure(string name, Dictionary<string, object> args, List<Result> output)
    {
        var lookup = new Dictionary<string, object> { ["@name"] = name };
        if (Scalar("SELECT definition FROM __procedures WHERE name = @name COLLATE NOCASE", lookup) is not string definition)
            throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        RunBatch(Regex.Replace(definition, @"^\s*CREATE\s+(OR\s+ALTER\s+)?PROC(EDURE)?\s+\S+.*?\bAS\b", "", Ci), args, output, true);
        output.Add(new Result { Token = 0xFE, Cmd = 0xE0 });
    }

    void RunStatement(string statement, List<string> literals, Dictionary<string, object> args, List<Result> output, bool inProc)
    {
        string word = Regex.Match(statement, @"^\w+").Value.ToUpperInvariant();
        switch (word)
        {
            case "EXEC":
            case "EXECUTE":
                Exec(statement, literals, args, output);
                return;
            // SET options other than NOCOUNT are dropped without effect, unlike SQL Server.
            case "SET":
                var setting = Regex.Match(statement, @"^SET\s+NOCOUNT\s+(ON|OFF)\b", Ci);
                if (setting.Success)
                    noCount = setting.Groups[1].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
                return;
            // These are dropped without effect: a DECLAREd variable gets no value here, USE stays
            // on the one database, and GRANT, REVOKE and DENY change no permission.
            case "DECLARE":
            case "USE":
            case "PRINT":
            case "GRANT":
            case "REVOKE":
            case "DENY":
                return;
            case "BEGIN":
            case "COMMIT":
            case "ROLLBACK":
                statement = word;
                break;
            case "TRUNCATE":
                statement = Regex.Replace(statement, @"^TRUNCATE\s+TABLE\b", "DELETE FROM", Ci);
                break;
        }
        output.Add(Execute(Restore(Rewrite(statement), literals), args, Token(inProc)));
    }

    // exec Name [@p = value, ...]: each value is evaluated by SQLite, then the body runs with them.
    void Exec(string statement, List<string> literals, Dictionary<string, object> args, List<Result> output)
    {
        var call = Regex.Match(statement, @"^EXEC(?:UTE)?\s+(?:@\w+\s*=\s*)?([\w\[\]\.]+)\s*(.*)$", Ci);
        string name = ProcedureName(call.Groups[1].Value);
        var procArgs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in SplitArguments(call.Groups[2].Value))
        {
            var arg = Regex.Match(part, @"^\s*(@\w+)\s*=\s*(.*?)\s*(\bOUT(PUT)?)?\s*$", Ci);
            if (!arg.Success)
                throw new SqlError(201, $"Procedure '{name}': the stand-in takes named arguments only (@name = value).");
            procArgs[arg.Groups[1].Value] = Scalar("SELECT " + Restore(Rewrite(arg.Groups[2].Value), literals), args);
        }
        RunProcedure(name, procArgs, output);
    }

    // [dbo].[Name] or dbo.Name gives Name.
    static string ProcedureName(string text)
    {
        text = text.Replace("[", "").Replace("]", "");
        return text.Substring(text.LastIndexOf('.') + 1);
    }

    // The T-SQL forms that the scheduler sends, in SQLite's words; the functions SQLite lacks
    // (GETUTCDATE, DATEADD, CHARINDEX, ...) are registered in the constructor.
    static string Rewrite(string s)
    {
        s = Regex.Replace(s, @"(\[dbo\]|\bdbo)\s*\.\s*", "", Ci);
        s = Regex.Replace(s, @"\(\s*MAX\s*\)", "", Ci);
        s = Regex.Replace(s, @"\bDATEADD\s*\(\s*(\w+)\s*,", "DATEADD('$1',", Ci);
        s = Regex.Replace(s, @"\bCAST\s*\(" + Arg + @"\s+AS\s+DATE\s*\)", "date($1)", Ci);
        s = Regex.Replace(s, @"\bCAST\s*\(" + Arg + @"\s+AS\s+(SMALL)?DATETIME2?\s*(\(\s*\d+\s*\))?\s*\)", "TSQL_CONVERT('datetime', $1)", Ci);
        s = Regex.Replace(s, @"\bCONVERT\s*\(\s*(\w+)\s*(\([\s\d,]*\))?\s*,", "TSQL_CONVERT('$1',", Ci);
        s = Regex.Replace(s, @"\bLEFT\s*\(", "TSQL_LEFT(", Ci);
        s = Regex.Replace(s, @"\bISNULL\s*\(", "ifnull(", Ci);
        s = Regex.Replace(s, @"@@ROWCOUNT", "changes()", Ci);
        s = Regex.Replace(s, @"@@IDENTITY|\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", Ci);

        var top = Regex.Match(s, @"^SELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+)\s*\)?", Ci);
        if (top.Success)
            s = "SELECT " + top.Groups[1].Value + s.Substring(top.Length) + " LIMIT " + top.Groups[2].Value;

        var delete = Regex.Match(s, @"^DELETE\s+TOP\s*\(\s*(\d+)\s*\)\s*(?:FROM\s+)?(\S+)(.*)$", Ci);
        if (delete.Success)
        {
            string table = delete.Groups[2].Value;
            s = $"DELETE FROM {table} WHERE rowid IN (SELECT rowid FROM {table}{delete.Groups[3].Value} LIMIT {delete.Groups[1].Value})";
        }
        else
        {
            s = Regex.Replace(s, @"^DELETE\s+(?!FROM\b)", "DELETE FROM ", Ci);
        }

        var inserted = Regex.Match(s, @"\s+OUTPUT\s+INSERTED\.(\w+|\*)", Ci);
        if (inserted.Success)
            s = s.Remove(inserted.Index, inserted.Length) + " RETURNING " + inserted.Groups[1].Value;
        return s;
    }

    Result Execute(string sql, Dictionary<string, object> args, byte token)
    {
        using var cmd = Command(sql, args);
        using var reader = cmd.ExecuteReader();
        string word = Regex.Match(sql, @"^\w+").Value.ToUpperInvariant();
        var result = new Result { Token = token, Cmd = word == "INSERT" ? 0xC3 : word == "DELETE" ? 0xC4 : word == "UPDATE" ? 0xC5 : word == "SELECT" || word == "WITH" ? 0xC1 : 0 };
        if (reader.FieldCount == 0)
        {
            result.Count = noCount || word is "BEGIN" or "COMMIT" or "ROLLBACK" || reader.RecordsAffected < 0 ? -1 : reader.RecordsAffected;
            return result;
        }

        DataTable schema = reader.GetSchemaTable();
        var raw = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            raw.Add(row);
        }
        result.Columns = new List<Column>();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            string declared = DeclaredType(schema.Rows[i]["BaseTableName"] as string, schema.Rows[i]["BaseColumnName"] as string);
            // SQL Server leaves an expression without an alias unnamed; SQLite names it by its text.
            string name = declared == null && Regex.IsMatch(reader.GetName(i), @"^\d|[()'*+\-/]") ? "" : reader.GetName(i);
            result.Columns.Add(ColumnOf(name, declared, raw.Select(r => r[i]).Where(v => v is not DBNull).ToList()));
        }
        result.Rows = raw.Select(r => r.Select((value, i) => ToClr(value, result.Columns[i])).ToArray()).ToList();
        result.Count = noCount ? -1 : raw.Count;
        return result;
    }

    SqliteCommand Command(string sql, Dictionary<string, object> args)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (Match name in Regex.Matches(sql, @"@\w+"))
        {
            if (args != null && !cmd.Parameters.Contains(name.Value) && args.TryGetValue(name.Value, out object value))
                cmd.Parameters.AddWithValue(name.Value, value ?? DBNull.Value);
        }
        return cmd;
    }

    object Scalar(string sql, Dictionary<string, object> args)
    {
        using var cmd = Command(sql, args);
        object value = cmd.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    // The full declared type of a table column, e.g. "decimal(18,2)"; null for an expression.
    string DeclaredType(string table, string column)
    {
        if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(column))
            return null;
        var args = new Dictionary<string, object> { ["@table"] = table, ["@column"] = column };
        return Scalar("SELECT type FROM pragma_table_info(@table) WHERE name = @column COLLATE NOCASE", args) as string;
    }

    // The SQL Server type of a declared column (INTEGER, SQLite's rowid key, standing for bigint
    // IDENTITY); for an expression, the type its values suggest: whole numbers an int (a bigint
    // past int's range), other numbers a float, 'yyyy-MM-dd[ HH:mm:ss.fff]' text a datetime.
    static Column ColumnOf(string name, string declared, List<object> values)
    {
        var column = new Column { Name = name };
        string type = (declared ?? "").ToLowerInvariant();
        var size = Regex.Match(type, @"\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\)");
        if (type.Length == 0)
        {
            column.Type = values.Count == 0 ? ColType.NVarChar
                : values.All(v => v is long) ? (values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? ColType.Int : ColType.BigInt)
                : values.All(v => v is long || v is double) ? ColType.Float
                : values.All(v => v is byte[]) ? ColType.VarBinary
                : values.All(v => v is string s && DateLike.IsMatch(s)) ? ColType.DateTime
                : ColType.NVarChar;
        }
        else if (type == "integer" || type.Contains("bigint"))
            column.Type = ColType.BigInt;
        else if (type.Contains("smallint"))
            column.Type = ColType.SmallInt;
        else if (type.Contains("tinyint"))
            column.Type = ColType.TinyInt;
        else if (type.Contains("int"))
            column.Type = ColType.Int;
        else if (type.Contains("bit") || type.Contains("bool"))
            column.Type = ColType.Bit;
        else if (type.Contains("date"))
            column.Type = ColType.DateTime;
        else if (type.Contains("float") || type.Contains("real") || type.Contains("double"))
            column.Type = ColType.Float;
        else if (type.Contains("dec") || type.Contains("numeric") || type.Contains("money"))
        {
            column.Type = ColType.Decimal;
            column.Precision = (byte)(size.Success ? int.Parse(size.Groups[1].Value) : type.Contains("money") ? 19 : 18);
            column.Scale = (byte)(size.Groups[2].Success ? int.Parse(size.Groups[2].Value) : type.Contains("money") ? 4 : 0);
        }
        else if (type.Contains("bin") || type.Contains("blob") || type.Contains("image"))
            column.Type = ColType.VarBinary;
        else
            column.Type = ColType.NVarChar;
        return column;
    }

    // A SQLite value as the CLR type that SqlClient hands out for the column's type.
    static object ToClr(object value, Column column)
    {
        if (value == null || value is DBNull)
            return null;
        try
        {
            switch (column.Type)
            {
                case ColType.BigInt: return Convert.ToInt64(value, Inv);
                case ColType.Int: return Convert.ToInt32(value, Inv);
                case ColType.SmallInt: return Convert.ToInt16(value, Inv);
                case ColType.TinyInt: return Convert.ToByte(value, Inv);
                case ColType.Bit: return value is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(value, Inv) != 0;
                case ColType.Float: return Convert.ToDouble(value, Inv);
                case ColType.Decimal: return Convert.ToDecimal(value, Inv);
                case ColType.DateTime: return ParseDate((string)value);
                case ColType.VarBinary: return value as byte[] ?? Encoding.UTF8.GetBytes(Text(value));
                default: return Text(value);
            }
        }
        catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
        {
            throw new SqlError(245, $"Conversion failed when converting the value '{value}' of column '{column.Name}' to {column.Type}.");
        }
    }

    static string Text(object value) => value is double d ? d.ToString("R", Inv) : Convert.ToString(value, Inv);

    // CONVERT(type, value[, style]) and CAST(value AS datetime).
    static object ConvertTo(string type, object value)
    {
        if (value == null)
            return null;
        type = type.ToLowerInvariant();
        if (type == "date")
            return ParseDate(Text(value)).ToString("yyyy-MM-dd", Inv);
        if (type.Contains("date"))
            return DateText(ParseDate(Text(value)));
        if (type.Contains("int") || type == "bit")
            return Convert.ToInt64(value, Inv);
        // Decimal, numeric and money come out as double here, so they lose SQL Server's exact
        // decimal value.
        if (type == "float" || type == "real" || type == "decimal" || type == "numeric" || type == "money")
            return Convert.ToDouble(value, Inv);
        return Text(value);
    }

    static DateTime DateAdd(string unit, double n, DateTime d)
    {
        switch (unit.ToLowerInvariant())
        {
            // Here a fractional count is truncated only for years, quarters and months; SQL Server
            // truncates it for every unit.
            case "year": case "yy": case "yyyy": return d.AddYears((int)n);
            case "quarter": case "qq": case "q": return d.AddMonths(3 * (int)n);
            case "month": case "mm": case "m": return d.AddMonths((int)n);
            case "week": case "wk": case "ww": return d.AddDays(7 * n);
            case "hour": case "hh": return d.AddHours(n);
            case "minute": case "mi": case "n": return d.AddMinutes(n);
            case "second": case "ss": case "s": return d.AddSeconds(n);
            case "millisecond": case "ms": return d.AddMilliseconds(n);
            // Any other unit, a misspelt one included, adds days; SQL Server rejects an unknown
            // datepart.
            default: return d.AddDays(n);
        }
    }

    /// <summary>
    /// Statements are cut only at ';'; SQL Server also runs statements that follow each other
    /// without one, which here go on as a single statement.
    /// </summary>
    static IEnumerable<string> Split(string masked) => masked.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0);

    // The arguments of an exec, split at the commas outside parentheses.
    static IEnumerable<string> SplitArguments(string text)
    {
        int depth = 0;
        int start = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || (text[i] == ',' && depth == 0))
            {
                if (text.Substring(start, i - start).Trim().Length > 0)
                    yield return text.Substring(start, i - start);
                start = i + 1;
            }
            else if (text[i] == '(')
                depth++;
            else if (text[i] == ')')
                depth--;
        }
    }

    // Sets each string literal aside as \u0001index\u0002, drops comments and the N of N'...';
    // bracketed identifiers are copied whole.
    static string Mask(string sql, List<string> literals)
    {
        var text = new StringBuilder();
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            if (c == '\'')
            {
                int end = i + 1;
                while (end < sql.Length)
                {
                    if (sql[end] == '\'' && end + 1 < sql.Length && sql[end + 1] == '\'')
                        end += 2;
                    else if (sql[end] == '\'')
                        break;
                    else
                        end++;
                }
                end = Math.Min(end, sql.Length - 1);
                literals.Add(sql.Substring(i, end - i + 1));
                text.Append('\u0001').Append(literals.Count - 1).Append('\u0002');
                i = end;
            }
            else if (c == '-' && next == '-')
            {
                while (i + 1 < sql.Length && sql[i + 1] != '\n')
                    i++;
            }
            else if (c == '/' && next == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 1;
                text.Append(' ');
            }
            else if ((c == 'N' || c == 'n') && next == '\'' && (i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_' || sql[i - 1] == '@')))
            {
                continue;
            }
            else if (c == '[')
            {
                int end = sql.IndexOf(']', i);
                end = end < 0 ? sql.Length - 1 : end;
                text.Append(sql, i, end - i + 1);
                i = end;
            }
            else
            {
                text.Append(c);
            }
        }
        return text.ToString();
    }

    static string Restore(string masked, List<string> literals) =>
        Regex.Replace(masked, "\u0001(\\d+)\u0002", m => literals[int.Parse(m.Groups[1].Value)]);
}
