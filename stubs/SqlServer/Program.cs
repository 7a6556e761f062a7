/*
 * Stand-in for Microsoft SQL Server, which does not run here: a small TDS server on 127.0.0.1 for
 * Mono's managed System.Data.SqlClient, keeping the data in a SQLite file through
 * Microsoft.Data.Sqlite. It answers what clsDatabase and SqlBulkCopy send: PRELOGIN (answered with
 * encryption not supported), LOGIN7, RPC calls of the stored procedures and of sp_executesql,
 * SqlBulkCopy's metadata batch, its "insert bulk" statement and the bulk-load rows.
 *
 * Usage: SqlServer PORT SQLITE-FILE SCHEMA.sql [DATA.sql ...]
 * The .sql files are split into batches at GO lines. CREATE PROCEDURE is kept by name; every other
 * batch (CREATE TABLE, INSERT) runs on SQLite. A procedure's body, statements separated by ';', runs
 * on SQLite with the call's @parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

static class Program
{
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const ushort More = 0x01, Error = 0x02, Count = 0x10;
    const ushort CmdSelect = 0xC1, CmdOther = 0xC5;

    static SqliteConnection db;
    static readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    static void Main(string[] args)
    {
        db = new SqliteConnection("Data Source=" + args[1]);
        db.Open();
        foreach (string file in args.Skip(2))
        {
            string text = Regex.Replace(File.ReadAllText(file), "--[^\n]*", "");
            foreach (string batch in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                Match proc = Regex.Match(batch, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+).*?\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (proc.Success)
                {
                    procedures[Name(proc.Groups[1].Value)] = proc.Groups[2].Value;
                }
                else if (batch.Trim().Length > 0)
                {
                    new SqliteCommand(batch, db).ExecuteNonQuery();
                }
            }
        }

        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + args[0] + ", data in " + args[1]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// The last part of a name such as [dbo].[tweet_aflog], without brackets.
    /// </summary>
    static string Name(string name)
    {
        return name.Split('.').Last().Trim('[', ']');
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            string bulkTable = null;
            try
            {
                byte[] message;
                byte type;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    Tds reply = new Tds();
                    try
                    {
                        switch (type)
                        {
                            case 0x12: PreLogin(reply); break;
                            case 0x10: Login(message, reply); break;
                            case 0x01: bulkTable = Batch(message, reply) ?? bulkTable; break;
                            case 0x03: Rpc(message, reply); break;
                            case 0x07: BulkLoad(message, bulkTable, reply); break;
                            // An attention request is answered with a DONE token that carries the
                            // attention flag, so the client can end the cancelled request.
                            case 0x06: reply.Done(Done, 0x20, 0, 0); break;
                            default: throw new NotSupportedException("request type " + type + " is not supported");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("error: " + ex.Message);
                        reply.Error(ex.Message);
                        reply.Done(type == 0x03 ? DoneProc : Done, Error, 0, 0);
                    }
                    reply.Send(stream);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Reads the packets of one message up to the one marked end of message; null when the client
    /// has gone.
    /// </summary>
    static byte[] ReadMessage(Stream stream, out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (!ReadFully(stream, header, 8))
            {
                return null;
            }
            type = header[0];
            byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFully(stream, payload, payload.Length))
            {
                return null;
            }
            message.Write(payload, 0, payload.Length);
        }
        while ((header[1] & 1) == 0);
        return message.ToArray();
    }

    static bool ReadFully(Stream stream, byte[] buffer, int length)
    {
        for (int read = 0, n; read < length; read += n)
        {
            if ((n = stream.Read(buffer, read, length - read)) == 0)
            {
                return false;
            }
        }
        return true;
    }

    static void PreLogin(Tds reply)
    {
        // Options VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS, then their data.
        byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int offset = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            reply.Bytes((byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length);
            offset += data[i].Length;
        }
        reply.Bytes(0xFF);
        foreach (byte[] option in data)
        {
            reply.Bytes(option);
        }
    }

    static void Login(byte[] login, Tds reply)
    {
        string packetSize = BitConverter.ToInt32(login, 8).ToString(CultureInfo.InvariantCulture);
        Tds ack = new Tds();
        ack.Bytes(1, 0x74, 0, 0, 4);
        ack.BVarChar("SQL Server stand-in");
        ack.Bytes(15, 0, 0x07, 0xD0);
        reply.Token(0xAD, ack);
        // The login always reports master as the current database, whatever database the LOGIN7
        // request names. SQL Server switches to the requested database and reports that one.
        reply.EnvChange(1, "master");
        reply.EnvChange(4, packetSize);
        Tds collation = new Tds();
        collation.Bytes(7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0);
        reply.Token(0xE3, collation);
        reply.Done(Done, 0, 0, 0);
    }

    /// <summary>
    /// A SQL batch: SqlBulkCopy's metadata query or its "insert bulk" statement, whose table it
    /// returns for the bulk load that follows.
    /// </summary>
    static string Batch(byte[] message, Tds reply)
    {
        int headers = BitConverter.ToInt32(message, 0);
        string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
        Match fmtOnly = Regex.Match(sql, @"SET FMTONLY ON select \* from (\S+)", RegexOptions.IgnoreCase);
        Match insertBulk = Regex.Match(sql, @"^\s*insert bulk (\S+)", RegexOptions.IgnoreCase);
        if (fmtOnly.Success)
        {
            List<Column> columns = new List<Column>();
            lock (db)
            {
                SqliteCommand info = new SqliteCommand("SELECT name, type FROM pragma_table_info(@table)", db);
                info.Parameters.AddWithValue("@table", Name(fmtOnly.Groups[1].Value));
                using (SqliteDataReader reader = info.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add(new Column(reader.GetString(0), Kind(reader.GetString(1), null)));
                    }
                }
            }
            if (columns.Count == 0)
            {
                throw new InvalidOperationException("Invalid object name '" + fmtOnly.Groups[1].Value + "'.");
            }
            // select @@trancount
            Column[] trancount = { new Column("", 'i') };
            // @@trancount is always answered as 0, rather than read from any open transaction.
            reply.ColumnMetadata(trancount);
            reply.Row(trancount, new object[] { 0 });
            reply.Done(Done, More | Count, CmdSelect, 1);
            // SET FMTONLY ON select * from the table: its columns, no rows
            reply.ColumnMetadata(columns);
            reply.Done(Done, More, CmdSelect, 0);
            // sp_tablecollations_100: colid, name, tds_collation_100, collation_name (null)
            Column[] collations = { new Column("colid", 'i'), new Column("name", 's'), new Column("tds_collation_100", 's'), new Column("collation_name", 's') };
            reply.ColumnMetadata(collations);
            for (int i = 0; i < columns.Count; i++)
            {
                // Every column's tds_collation_100 and collation_name come back null. SQL Server
                // sends the real collation of each character column.
                reply.Row(collations, new object[] { i + 1, columns[i].Name, null, null });
            }
            reply.Done(Done, Count, CmdSelect, columns.Count);
            return null;
        }
        if (!insertBulk.Success)
        {
            // Any batch other than the FMTONLY metadata query and "insert bulk" fails here, where
            // SQL Server would run arbitrary T-SQL.
            throw new NotSupportedException("only SqlBulkCopy's batches are supported: " + sql);
        }
        reply.Done(Done, 0, 0, 0);
        return Name(insertBulk.Groups[1].Value);
    }

    /// <summary>
    /// An RPC call: a stored procedure kept from the schema, or sp_executesql, with its parameters.
    /// </summary>
    static void Rpc(byte[] message, Tds reply)
    {
        Reader request = new Reader(message, BitConverter.ToInt32(message, 0));
        int nameLength = request.UShort();
        string name = nameLength == 0xFFFF ? (request.UShort() == 10 ? "sp_executesql" : "?") : request.Unicode(nameLength);
        request.UShort();
        List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
        while (!request.End)
        {
            string parameter = request.Unicode(request.Byte());
            // The parameter's status flags are read and dropped, so output parameters get no value
            // back. SQL Server returns those values after the call.
            request.Byte();
            parameters.Add(new KeyValuePair<string, object>(parameter, request.Value(request.Type())));
        }

        string body;
        if (Name(name).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            body = (string)parameters[0].Value;
            parameters = parameters.Skip(2).ToList();
        }
        else if (!procedures.TryGetValue(Name(name), out body))
        {
            throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
        }
        Console.WriteLine("exec " + name + " " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)));
        Execute(body, parameters, reply);
        // The return status is always 0, whatever the body does. SQL Server sends the procedure's
        // RETURN value here.
        reply.Bytes(0x79, 0, 0, 0, 0);
        reply.Done(DoneProc, 0, 0, 0);
    }

    /// <summary>
    /// Runs each statement on SQLite: a result set for a SELECT, the rows affected for the others.
    /// </summary>
    static void Execute(string sql, List<KeyValuePair<string, object>> parameters, Tds reply)
    {
        lock (db)
        {
            // The body is cut at every ';' with no T-SQL parsing, and each part is run by SQLite.
            foreach (string statement in sql.Split(';').Where(s => s.Trim().Length > 0))
            {
                SqliteCommand command = new SqliteCommand(statement, db);
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        reply.Done(DoneInProc, More | Count, CmdOther, reader.RecordsAffected);
                        continue;
                    }
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                    }
                    Column[] columns = new Column[reader.FieldCount];
                    for (int i = 0; i < columns.Length; i++)
                    {
                        string declared = "";
                        try
                        {
                            declared = reader.GetDataTypeName(i);
                        }
                        catch (InvalidOperationException)
                        {
                        }
                        columns[i] = new Column(reader.GetName(i), Kind(declared, rows.Select(r => r[i]).FirstOrDefault(v => v != null)));
                    }
                    reply.ColumnMetadata(columns);
                    foreach (object[] row in rows)
                    {
                        reply.Row(columns, row);
                    }
                    reply.Done(DoneInProc, More | Count, CmdSelect, rows.Count);
                }
            }
        }
    }

    /// <summary>
    /// The rows of a bulk load (column metadata, then rows, then DONE) go into the table named by
    /// the "insert bulk" statement before it.
    /// </summary>
    static void BulkLoad(byte[] message, string table, Tds reply)
    {
        Reader load = new Reader(message, 0);
        List<string> names = new List<string>();
        List<byte[]> types = new List<byte[]>();
        int rows = 0;
        lock (db)
        {
            using (SqliteTransaction transaction = db.BeginTransaction())
            {
                SqliteCommand insert = null;
                for (byte token; !load.End && (token = load.Byte()) != Done;)
                {
                    if (token == 0x81)
                    {
                        for (int i = load.UShort(); i > 0; i--)
                        {
                            load.Skip(6);
                            types.Add(load.Type());
                            names.Add(load.Unicode(load.Byte()));
                        }
                        insert = new SqliteCommand("INSERT INTO [" + table + "] (" + string.Join(", ", names.Select(n => "[" + n + "]")) +
                            ") VALUES (" + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")", db, transaction);
                    }
                    else if (token == 0xD1)
                    {
                        insert.Parameters.Clear();
                        for (int i = 0; i < names.Count; i++)
                        {
                            insert.Parameters.AddWithValue("@p" + i, load.Value(types[i]) ?? DBNull.Value);
                        }
                        insert.ExecuteNonQuery();
                        rows++;
                    }
                    else
                    {
                        throw new NotSupportedException("bulk load token " + token + " is not supported");
                    }
                }
                transaction.Commit();
            }
        }
        Console.WriteLine("bulk insert " + table + ": " + rows + " rows");
        reply.Done(Done, Count, 0, rows);
    }

    /// <summary>
    /// Column kind from a declared SQL type, or from a value where there is none: 'l' bigint,
    /// 'f' float, 'd' datetime, 's' nvarchar ('i', int, only for the stand-in's own columns).
    /// </summary>
    static char Kind(string declared, object value)
    {
        string type = (declared ?? "").ToUpperInvariant();
        // Every integer type, bit included, becomes 'l' and goes out as an 8-byte integer. SQL
        // Server sends int, smallint, tinyint and bit each in its own width.
        if (type.Contains("INT") || type == "BIT") return 'l';
        if (type.Contains("DATE") || type.Contains("TIME")) return 'd';
        if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB")) return 'f';
        if (type.Length > 0 && type != "BLOB") return 's';
        return value is long ? 'l' : value is double ? 'f' : 's';
    }

    struct Column
    {
        public string Name;
        public char Kind;

        public Column(string name, char kind)
        {
            Name = name;
            Kind = kind;
        }
    }

    /// <summary>
    /// Reads the tokens and values of a request.
    /// </summary>
    class Reader
    {
        readonly byte[] data;
        int position;

        public Reader(byte[] data, int position)
        {
            this.data = data;
            this.position = position;
        }

        public bool End => position >= data.Length;
        public byte Byte() => data[position++];
        public void Skip(int count) => position += count;
        public int UShort() { position += 2; return BitConverter.ToUInt16(data, position - 2); }
        public string Unicode(int chars) { position += chars * 2; return Encoding.Unicode.GetString(data, position - chars * 2, chars * 2); }

        /// <summary>
        /// TYPE_INFO of the types that the client sends here: INTN, FLTN, DATETIMN (one length
        /// byte) and NVARCHAR, NCHAR (maximum length and collation).
        /// </summary>
        public byte[] Type()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26: case 0x6D: case 0x6F: return new[] { type, Byte() };
                case 0xE7: case 0xEF: Skip(7); return new[] { type };
                default: throw new NotSupportedException("data type " + type + " is not supported");
            }
        }

        public object Value(byte[] type)
        {
            if (type[0] == 0xE7 || type[0] == 0xEF)
            {
                int length = UShort();
                return length == 0xFFFF ? null : Unicode(length / 2);
            }
            int size = Byte();
            position += size;
            if (size == 0) return null;
            switch (type[0] == 0x26 ? size : type[0] == 0x6D ? 10 + size : 20 + size)
            {
                case 1: return (long)data[position - 1];
                case 2: return (long)BitConverter.ToInt16(data, position - 2);
                case 4: return (long)BitConverter.ToInt32(data, position - 4);
                case 8: return BitConverter.ToInt64(data, position - 8);
                case 14: return (double)BitConverter.ToSingle(data, position - 4);
                case 18: return BitConverter.ToDouble(data, position - 8);
                case 28: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, position - 8)).AddMilliseconds(BitConverter.ToUInt32(data, position - 4) * 10 / 3.0);
                default: throw new NotSupportedException("value size " + size + " is not supported");
            }
        }
    }

    /// <summary>
    /// Builds a reply of tokens and sends it in packets.
    /// </summary>
    class Tds
    {
        readonly MemoryStream buffer = new MemoryStream();
        readonly BinaryWriter writer;

        public Tds()
        {
            writer = new BinaryWriter(buffer);
        }

        public void Bytes(params byte[] bytes) => writer.Write(bytes);
        public void BVarChar(string text) { writer.Write((byte)text.Length); writer.Write(Encoding.Unicode.GetBytes(text)); }

        public void Token(byte token, Tds body)
        {
            writer.Write(token);
            writer.Write((ushort)body.buffer.Length);
            writer.Write(body.buffer.ToArray());
        }

        public void EnvChange(byte type, string value)
        {
            Tds change = new Tds();
            change.Bytes(type);
            change.BVarChar(value);
            change.BVarChar("");
            Token(0xE3, change);
        }

        public void Done(byte token, ushort status, ushort command, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }

        public void Error(string message)
        {
            Tds error = new Tds();
            // Every error goes out as number 50000, state 1, class 16 with the exception's text.
            // SQL Server sends the specific number of each failure.
            error.writer.Write(50000);
            error.Bytes(1, 16);
            error.writer.Write((ushort)message.Length);
            error.writer.Write(Encoding.Unicode.GetBytes(message));
            error.BVarChar("SQL Server stand-in");
            error.BVarChar("");
            error.writer.Write(1);
            Token(0xAA, error);
        }

        public void ColumnMetadata(IList<Column> columns)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)columns.Count);
            foreach (Column column in columns)
            {
                // Each column is sent with user type 0 and the nullable flag set, so a NOT NULL
                // declared in SQLite is not reported, as SQL Server would report it.
                writer.Write(0);
                writer.Write((ushort)1);
                switch (column.Kind)
                {
                    case 'i': Bytes(0x26, 4); break;
                    case 'l': Bytes(0x26, 8); break;
                    case 'f': Bytes(0x6D, 8); break;
                    case 'd': Bytes(0x6F, 8); break;
                    // Any column that is not numeric or a date is described as one fixed nvarchar
                    // type with a fixed collation, whatever its declared type and length.
                    default: Bytes(0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34); break;
                }
                BVarChar(column.Name);
            }
        }

        public void Row(IList<Column> columns, object[] values)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                object value = values[i];
                if (columns[i].Kind == 's')
                {
                    if (value == null)
                    {
                        writer.Write((ushort)0xFFFF);
                        continue;
                    }
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    writer.Write((ushort)text.Length);
                    writer.Write(text);
                }
                else if (value == null)
                {
                    writer.Write((byte)0);
                }
                else if (columns[i].Kind == 'i')
                {
                    Bytes(4);
                    writer.Write(Convert.ToInt32(value));
                }
                else if (columns[i].Kind == 'l')
                {
                    Bytes(8);
                    writer.Write(Convert.ToInt64(value));
                }
                else if (columns[i].Kind == 'f')
                {
                    Bytes(8);
                    writer.Write(Convert.ToDouble(value));
                }
                else
                {
                    TimeSpan time = Convert.ToDateTime(value, CultureInfo.InvariantCulture) - new DateTime(1900, 1, 1);
                    Bytes(8);
                    writer.Write(time.Days);
                    writer.Write((uint)Math.Round((time - TimeSpan.FromDays(time.Days)).TotalMilliseconds * 0.3));
                }
            }
        }

        /// <summary>
        /// Sends the reply as tabular-result packets of at most 4096 bytes, the last one marked end
        /// of message.
        /// </summary>
        public void Send(Stream stream)
        {
            byte[] data = buffer.ToArray();
            int offset = 0;
            byte packet = 1;
            do
            {
                // Packets are capped at 4096 bytes including the 8-byte header. The packet size
                // that the login echoed back to the client is not used here, unlike in SQL Server.
                int length = Math.Min(4088, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }
    }
}
