// SQL Server stand-in: one client connection speaking TDS 7.4 (MS-TDS) as System.Data.SqlClient
// does: PRELOGIN (no encryption), LOGIN7 (any user), SQL batches, RPC (sp_executesql or a procedure
// by name), transaction manager requests and attention. Each request's answer is a token stream
// (COLMETADATA, ROW, DONE..., ERROR) cut into packets of the negotiated size.
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Serves one client connection until it closes or fails. Run reads each message, dispatches it on
/// its packet type, and every handler answers with a TokenWriter stream that Send cuts into packets
/// numbered by the shared packetId. The Engine is created at LOGIN7, and the negotiated packetSize
/// applies only to replies after the login answer.
/// </summary>
sealed class TdsSession
{
    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case/kana/width insensitive, sort id 52.
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly string connectionString;
    Engine engine;
    int packetSize = 4096;
    byte packetId;
    long transactionId;

    public TdsSession(TcpClient client, string connectionString)
    {
        this.client = client;
        this.connectionString = connectionString;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte[] data))
            {
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(data); break;
                    case 0x01: Batch(data); break;
                    case 0x03: Rpc(data); break;
                    case 0x0E: TransactionManager(data); break;
                    case 0x06: Attention(); break;
                    default: Console.Error.WriteLine($"SqlServer stand-in: packet type 0x{type:X2} ignored"); break;
                }
            }
        }
        catch (IOException)
        {
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
        }
        finally
        {
            engine?.Dispose();
            client.Dispose();
        }
    }

    // A message is one or more packets; the last one has the EOM bit (0x01) in its status.
    bool ReadMessage(out byte type, out byte[] data)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        type = 0;
        data = null;
        while (true)
        {
            if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8)
                return false;
            type = header[0];
            var payload = new byte[((header[2] << 8) | header[3]) - 8];
            stream.ReadExactly(payload);
            body.Write(payload);
            if ((header[1] & 0x01) != 0)
                break;
        }
        data = body.ToArray();
        return true;
    }

    void Send(TokenWriter writer)
    {
        byte[] payload = writer.ToArray();
        int offset = 0;
        do
        {
            int length = Math.Min(packetSize - 8, payload.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + length == payload.Length ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[5] = 51;
            packet[6] = ++packetId;
            Buffer.BlockCopy(payload, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        }
        while (offset < payload.Length);
    }

    void PreLogin()
    {
        // VERSION 12.0.4096, ENCRYPTION NOT_SUP, INSTOPT matched, THREADID empty, MARS off.
        var options = new (byte Token, byte[] Data)[]
        {
            (0, new byte[] { 12, 0, 0x10, 0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[0]), (4, new byte[] { 0 }),
        };
        var w = new TokenWriter();
        int offset = options.Length * 5 + 1;
        foreach (var option in options)
        {
            w.Byte(option.Token);
            w.UShortBigEndian(offset);
            w.UShortBigEndian(option.Data.Length);
            offset += option.Data.Length;
        }
        w.Byte(0xFF);
        foreach (var option in options)
            w.Bytes(option.Data);
        Send(w);
    }

    void Login(byte[] data)
    {
        int requested = BitConverter.ToInt32(data, 8);
        string database = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
        engine = new Engine(connectionString);

        var w = new TokenWriter();
        // The requested database is echoed back without any check, whereas SQL Server refuses a
        // login to a database that does not exist or cannot be opened.
        w.EnvChange(1, database.Length > 0 ? database : "master", "master");
        w.EnvChange(7, Collation, new byte[0]);
        w.EnvChange(2, "us_english", "");
        w.LoginAck("Microsoft SQL Server");
        int size = requested >= 512 && requested <= 32767 ? requested : 4096;
        w.EnvChange(4, size.ToString(), "4096");
        w.Done(0xFD, 0, 0, -1);
        Send(w);
        packetSize = size;
    }

    // ALL_HEADERS (TDS 7.2+) leads batch, RPC and transaction requests; its first DWORD is its length.
    static int HeadersLength(byte[] data)
    {
        int length = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;
        return length >= 4 && length <= data.Length ? length : 0;
    }

    void Batch(byte[] data)
    {
        int skip = HeadersLength(data);
        string sql = Encoding.Unicode.GetString(data, skip, data.Length - skip);
        Respond(new TokenWriter(), results => engine.RunBatch(sql, null, results, false), false);
    }

    // RPCReqBatch: name (or 0xFFFF and a proc id, 10 being sp_executesql), option flags, then the
    // parameters; several calls may follow each other, separated by 0x80 or 0xFF.
    void Rpc(byte[] data)
    {
        Respond(new TokenWriter(), results =>
        {
            var r = new TdsReader(data, HeadersLength(data));
            while (r.More)
            {
                int nameLength = r.UShort();
                // Only proc id 10 is recognised here. Any other well-known procedure id becomes a
                // call to a procedure named unknown, where SQL Server would run that system
                // procedure.
                string name = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "unknown") : r.Chars(nameLength);
                // The option flags are read and ignored, so a flag such as NoMetaData changes
                // nothing here, unlike on SQL Server.
                r.UShort();
                var parameters = new List<KeyValuePair<string, object>>();
                while (r.More && r.Peek != 0x80 && r.Peek != 0xFF)
                {
                    string parameterName = r.Chars(r.Byte());
                    // The status byte is skipped, so an output parameter is read as an input and
                    // no RETURNVALUE token comes back, whereas SQL Server returns the values of
                    // output parameters.
                    r.Byte();
                    parameters.Add(new KeyValuePair<string, object>(parameterName, r.Value()));
                }
                if (r.More)
                    r.Byte();

                bool executeSql = name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
                var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var parameter in parameters.Skip(executeSql ? 2 : 0))
                    args[parameter.Key.StartsWith('@') ? parameter.Key : "@" + parameter.Key] = parameter.Value;
                if (executeSql)
                {
                    engine.RunBatch((string)parameters[0].Value, args, results, true);
                    results.Add(new Result { Token = 0xFE, Cmd = 0xE0 });
                }
                else
                {
                    engine.RunProcedure(name, args, results);
                }
            }
        }, true);
    }

    // Transaction manager: begin (5), commit (7), rollback (8), each answered by an ENVCHANGE
    // carrying the 8-byte transaction descriptor.
    void TransactionManager(byte[] data)
    {
        var w = new TokenWriter();
        Respond(w, results =>
        {
            var r = new TdsReader(data, HeadersLength(data));
            int request = r.UShort();
            byte[] descriptor = BitConverter.GetBytes(transactionId);
            // A request other than 5, 7 or 8, such as a save point, gets only the DONE that
            // Respond writes and has no effect, while SQL Server carries it out.
            if (request == 5)
            {
                engine.RunBatch("BEGIN TRANSACTION", null, new List<Result>(), false);
                w.EnvChange(8, BitConverter.GetBytes(++transactionId), new byte[0]);
            }
            else if (request == 7 || request == 8)
            {
                engine.RunBatch(request == 7 ? "COMMIT" : "ROLLBACK", null, new List<Result>(), false);
                w.EnvChange(request == 7 ? 9 : 10, new byte[0], descriptor);
            }
        }, false);
    }

    // Requests run to the end before the next packet is read, so an attention only needs its
    // acknowledgement: a DONE with the ATTN bit.
    void Attention()
    {
        var w = new TokenWriter();
        w.Done(0xFD, 0x20, 0, -1);
        Send(w);
    }

    // Writes the results of one request; an exception becomes an ERROR token and a final DONE
    // with the error bit, which the client raises as a SqlException.
    void Respond(TokenWriter w, Action<List<Result>> work, bool rpc)
    {
        var results = new List<Result>();
        Exception error = null;
        try
        {
            work(results);
        }
        catch (Exception e)
        {
            error = e;
        }

        for (int i = 0; i < results.Count; i++)
        {
            Result result = results[i];
            bool last = i == results.Count - 1 && error == null;
            if (result.Columns != null)
            {
                w.ColMetadata(result.Columns);
                foreach (object[] row in result.Rows)
                    w.Row(result.Columns, row);
            }
            // Every RPC call reports return status 0, where SQL Server reports the value the
            // procedure returned.
            if (result.Token == 0xFE)
                w.ReturnStatus(0);
            w.Done(result.Token, (last ? 0 : 0x01) | (result.Count >= 0 ? 0x10 : 0), result.Cmd, result.Count);
        }
        if (error != null)
        {
            var (number, message) = ErrorOf(error);
            w.Error(number, message);
            w.Done(rpc ? 0xFE : 0xFD, 0x02, 0, -1);
        }
        else if (results.Count == 0)
        {
            w.Done(0xFD, 0, 0, -1);
        }
        Send(w);
    }

    // SQL Server's error numbers for the SQLite failures that have one; 50000 otherwise.
    static (int, string) ErrorOf(Exception e)
    {
        if (e is SqlError sqlError)
            return (sqlError.Number, sqlError.Message);
        string message = e is SqliteException sqlite ? sqlite.Message.Replace("SQLite Error " + sqlite.SqliteErrorCode + ": ", "").Trim('\'', '.', ' ') : e.Message;
        int number = message.Contains("no such table") ? 208
            : message.Contains("no such column") ? 207
            : message.Contains("UNIQUE constraint") ? 2627
            : message.Contains("NOT NULL constraint") ? 515
            : message.Contains("syntax error") ? 102
            : 50000;
        return (number, message);
    }
}

// A token stream being built: little-endian numbers, UCS-2 strings.
sealed class TokenWriter
{
    readonly MemoryStream buffer = new MemoryStream();
    readonly BinaryWriter w;

    public TokenWriter()
    {
        w = new BinaryWriter(buffer);
    }

    public byte[] ToArray()
    {
        w.Flush();
        return buffer.ToArray();
    }

    public void Byte(int value) => w.Write((byte)value);

    public void UShort(int value) => w.Write((ushort)value);

    public void UShortBigEndian(int value)
    {
        w.Write((byte)(value >> 8));
        w.Write((byte)value);
    }

    public void Bytes(byte[] value) => w.Write(value);

    public void BVarChar(string value)
    {
        Byte(value.Length);
        w.Write(Encoding.Unicode.GetBytes(value));
    }

    public void EnvChange(int type, string newValue, string oldValue)
    {
        Byte(0xE3);
        UShort(3 + 2 * (newValue.Length + oldValue.Length));
        Byte(type);
        BVarChar(newValue);
        BVarChar(oldValue);
    }

    public void EnvChange(int type, byte[] newValue, byte[] oldValue)
    {
        Byte(0xE3);
        UShort(3 + newValue.Length + oldValue.Length);
        Byte(type);
        Byte(newValue.Length);
        Bytes(newValue);
        Byte(oldValue.Length);
        Bytes(oldValue);
    }

    // Interface SQL_TSQL, TDS 7.4, program name, version 12.0.4096.
    public void LoginAck(string program)
    {
        Byte(0xAD);
        UShort(1 + 4 + 1 + 2 * program.Length + 4);
        Byte(1);
        Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(program);
        Bytes(new byte[] { 12, 0, 0x10, 0x00 });
    }

    public void Done(int token, int status, int command, long count)
    {
        Byte(token);
        UShort(status);
        UShort(command);
        w.Write(Math.Max(count, 0));
    }

    public void ReturnStatus(int value)
    {
        Byte(0x79);
        w.Write(value);
    }

    // Class 16 (a user error), state 1, line 1.
    public void Error(int number, string message)
    {
        const string server = "SqlServerStandIn";
        if (message.Length > 4000)
            message = message.Substring(0, 4000);
        Byte(0xAA);
        UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4);
        w.Write(number);
        Byte(1);
        Byte(16);
        UShort(message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(server);
        BVarChar("");
        w.Write(1);
    }

    public void ColMetadata(List<Column> columns)
    {
        Byte(0x81);
        UShort(columns.Count);
        foreach (Column column in columns)
        {
            w.Write(0u);
            // Every column is flagged nullable with user type 0, whatever the data allows, unlike
            // SQL Server, which reports each column's own nullability.
            UShort(0x0001);
            switch (column.Type)
            {
                case ColType.BigInt: Byte(0x26); Byte(8); break;
                case ColType.Int: Byte(0x26); Byte(4); break;
                case ColType.SmallInt: Byte(0x26); Byte(2); break;
                case ColType.TinyInt: Byte(0x26); Byte(1); break;
                case ColType.Bit: Byte(0x68); Byte(1); break;
                case ColType.Float: Byte(0x6D); Byte(8); break;
                case ColType.DateTime: Byte(0x6F); Byte(8); break;
                case ColType.Decimal: Byte(0x6A); Byte(17); Byte(column.Precision); Byte(column.Scale); break;
                // String and binary columns always go out as max types in PLP form, so SqlClient
                // never sees a declared length as it would from SQL Server for a non-max column.
                case ColType.NVarChar: Byte(0xE7); UShort(0xFFFF); Bytes(TdsSession.Collation); break;
                case ColType.VarBinary: Byte(0xA5); UShort(0xFFFF); break;
            }
            BVarChar(column.Name.Length > 128 ? column.Name.Substring(0, 128) : column.Name);
        }
    }

    // Values are already of the column's CLR type (Engine.ToClr), or null.
    public void Row(List<Column> columns, object[] values)
    {
        Byte(0xD1);
        for (int i = 0; i < columns.Count; i++)
        {
            object value = values[i];
            ColType type = columns[i].Type;
            if (value == null && type != ColType.NVarChar && type != ColType.VarBinary)
            {
                Byte(0);
                continue;
            }
            switch (type)
            {
                case ColType.BigInt: Byte(8); w.Write((long)value); break;
                case ColType.Int: Byte(4); w.Write((int)value); break;
                case ColType.SmallInt: Byte(2); w.Write((short)value); break;
                case ColType.TinyInt: Byte(1); w.Write((byte)value); break;
                case ColType.Bit: Byte(1); Byte((bool)value ? 1 : 0); break;
                case ColType.Float: Byte(8); w.Write((double)value); break;
                case ColType.DateTime: DateTime((DateTime)value); break;
                case ColType.Decimal: Decimal((decimal)value, columns[i].Scale); break;
                case ColType.NVarChar: Plp(value == null ? null : Encoding.Unicode.GetBytes((string)value)); break;
                case ColType.VarBinary: Plp((byte[])value); break;
            }
        }
    }

    // datetime: days since 1900-01-01, then 1/300 seconds since midnight.
    void DateTime(DateTime value)
    {
        long ticks = (long)Math.Round(value.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
        Byte(8);
        w.Write((int)(value.Date - new DateTime(1900, 1, 1)).TotalDays);
        w.Write((uint)Math.Min(ticks, 300L * 86400 - 1));
    }

    // decimal: sign byte (1 = positive), then the value times 10^scale as a 16-byte integer.
    void Decimal(decimal value, int scale)
    {
        var magnitude = new BigInteger(Math.Round(Math.Abs(value), scale) * (decimal)Math.Pow(10, scale));
        var bytes = new byte[16];
        magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
        Byte(17);
        Byte(value < 0 ? 0 : 1);
        Bytes(bytes);
    }

    // Partially length-prefixed (the max types): total length, one chunk, a zero terminator.
    void Plp(byte[] value)
    {
        if (value == null)
        {
            w.Write(ulong.MaxValue);
            return;
        }
        w.Write((ulong)value.Length);
        if (value.Length > 0)
        {
            w.Write(value.Length);
            w.Write(value);
        }
        w.Write(0);
    }
}

// Reads an RPC request: numbers, UCS-2 names, and parameter values with their TYPE_INFO.
sealed class TdsReader
{
    readonly byte[] data;
    int position;

    public TdsReader(byte[] data, int position)
    {
        this.data = data;
        this.position = position;
    }

    public bool More => position < data.Length;

    public byte Peek => data[position];

    public byte Byte() => data[position++];

    public int UShort() => Byte() | (Byte() << 8);

    public int Int() => UShort() | (UShort() << 16);

    public byte[] Bytes(int count)
    {
        byte[] value = data.AsSpan(position, count).ToArray();
        position += count;
        return value;
    }

    public string Chars(int count) => Encoding.Unicode.GetString(Bytes(count * 2));

    // A parameter's TYPE_INFO and value, as a SQLite value: null, long, double, string or byte[];
    // dates become text 'yyyy-MM-dd HH:mm:ss.fff'. SqlClient sends the nullable types (INTN, BITN,
    // FLTN, DATETIMN, NUMERICN for decimals, NVARCHAR, ...), never the fixed-length ones.
    public object Value()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
            {
                Byte();
                int length = Byte();
                return length == 0 ? null : Number(type, Bytes(length));
            }
            case 0x6A: case 0x6C:
            {
                Byte();
                Byte();
                int scale = Byte();
                int length = Byte();
                if (length == 0)
                    return null;
                bool positive = Byte() == 1;
                // A decimal or numeric parameter becomes a double, so digits beyond a double's
                // precision are lost, whereas SQL Server keeps the exact decimal value.
                double value = (double)new BigInteger(Bytes(length - 1), isUnsigned: true) / Math.Pow(10, scale);
                return positive ? value : -value;
            }
            case 0x28:
            {
                if (Byte() == 0)
                    return null;
                byte[] d = Bytes(3);
                return new DateTime(1, 1, 1).AddDays(d[0] | d[1] << 8 | d[2] << 16).ToString("yyyy-MM-dd");
            }
            case 0x29: case 0x2A: case 0x2B:
                return Time(type, Byte());
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
            {
                int maxLength = UShort();
                bool binary = type == 0xA5 || type == 0xAD;
                if (!binary)
                    Bytes(5);
                byte[] bytes;
                if (maxLength == 0xFFFF)
                    bytes = Plp();
                else
                {
                    int length = UShort();
                    bytes = length == 0xFFFF ? null : Bytes(length);
                }
                return bytes == null || binary ? bytes : type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
            }
            case 0x63: case 0x23: case 0x22:
            {
                Int();
                if (type != 0x22)
                    Bytes(5);
                int length = Int();
                if (length == -1)
                    return null;
                byte[] bytes = Bytes(length);
                return type == 0x22 ? bytes : type == 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
            }
        }
        throw new SqlError(8016, $"The stand-in does not read parameters of TDS type 0x{type:X2}.");
    }

    static object Number(byte type, byte[] b)
    {
        switch (type)
        {
            case 0x26: return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b) : b.Length == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
            case 0x68: return b[0] != 0 ? 1L : 0L;
            case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
            case 0x6E: return (b.Length == 4 ? BitConverter.ToInt32(b) : ((long)BitConverter.ToInt32(b) << 32) | BitConverter.ToUInt32(b, 4)) / 10000.0;
            case 0x24: return new Guid(b).ToString().ToUpperInvariant();
        }
        var start = new DateTime(1900, 1, 1);
        return Engine.DateText(b.Length == 4
            ? start.AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
            : start.AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3)));
    }

    // time, datetime2, datetimeoffset: time in 10^-scale seconds (3 to 5 bytes), then days since
    // 0001-01-01 (3 bytes), then for datetimeoffset the offset in minutes.
    object Time(byte type, int scale)
    {
        int length = Byte();
        if (length == 0)
            return null;
        byte[] b = Bytes(length);
        int timeLength = type == 0x29 ? length : length - 3 - (type == 0x2B ? 2 : 0);
        long units = 0;
        for (int i = 0; i < timeLength; i++)
            units |= (long)b[i] << (8 * i);
        var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
        if (type == 0x29)
            return time.ToString();
        var value = new DateTime(1, 1, 1).AddDays(b[timeLength] | b[timeLength + 1] << 8 | b[timeLength + 2] << 16) + time;
        return Engine.DateText(type == 0x2B ? value.AddMinutes(BitConverter.ToInt16(b, length - 2)) : value);
    }

    // Partially length-prefixed value: total length (all ones for null), chunks, zero chunk.
    byte[] Plp()
    {
        if (BitConverter.ToUInt64(Bytes(8)) == ulong.MaxValue)
            return null;
        var value = new MemoryStream();
        for (int length = Int(); length != 0; length = Int())
            value.Write(Bytes(length));
        return value.ToArray();
    }
}
