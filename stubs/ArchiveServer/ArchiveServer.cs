// Stand-in for the archive SQL Server (not to be had here): a small TDS 7.4 server on 127.0.0.1 that lets
// ArchiveDbArchiveServer run unchanged through System.Data.SqlClient. It answers PRELOGIN (no encryption,
// no MARS), accepts only the login it is given, and runs SQL batches and the RPCs sp_prepexec, sp_execute,
// sp_executesql and sp_unprepare on an SQLite copy of the archive database (Mono.Data.Sqlite).
// DATEADD(s, ...) and DATEDIFF(s, ...) are SQLite functions here. Columns go back as int, datetime,
// decimal or nvarchar, from their declared types or, for expressions, from their values.
//
//   mono ArchiveServer.exe PORT DATABASE_FILE USER PASSWORD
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
using Mono.Data.Sqlite;

namespace ArchiveServer
{
    public class TdsServer
    {
        private const byte PACKET_SQL_BATCH = 0x01, PACKET_RPC = 0x03, PACKET_REPLY = 0x04, PACKET_ATTENTION = 0x06;
        private const byte PACKET_LOGIN7 = 0x10, PACKET_PRELOGIN = 0x12;
        /// <summary>
        /// Every reply is cut into packets of this fixed size, and the login reports it as the
        /// packet size whatever the client asked for, whereas SQL Server agrees on the size the
        /// client requests.
        /// </summary>
        private const int PACKET_SIZE = 4096;
        internal const string DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss";
        private static readonly byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        internal static readonly DateTime SQL_EPOCH = new DateTime(1900, 1, 1);

        private readonly TcpListener _listener;
        private readonly string _database, _user, _password;
        private int _nextHandle = 1;

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: ArchiveServer.exe PORT DATABASE_FILE USER PASSWORD");
                Environment.Exit(2);
            }
            var server = new TdsServer(int.Parse(args[0]), args[1], args[2], args[3]);
            server.Start();
            Console.WriteLine("listening on 127.0.0.1,{0}", server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public TdsServer(int port, string database, string user, string password)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _database = database;
            _user = user;
            _password = password;
            SqliteFunction.RegisterFunction(typeof(DateAdd));
            SqliteFunction.RegisterFunction(typeof(DateDiff));
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        // One client connection: PRELOGIN, LOGIN7, then requests until it closes.
        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (var db = new SqliteConnection("Data Source=" + _database))
            {
                var prepared = new Dictionary<int, string>();
                try
                {
                    db.Open();
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        switch (type)
                        {
                            case PACKET_PRELOGIN:
                                Send(stream, PreloginReply());
                                break;
                            case PACKET_LOGIN7:
                                var login = Login(message);
                                Send(stream, login.Value);
                                if (!login.Key) return;
                                break;
                            case PACKET_SQL_BATCH:
                                Send(stream, Batch(db, message));
                                break;
                            case PACKET_RPC:
                                Send(stream, Rpc(db, prepared, message));
                                break;
                            case PACKET_ATTENTION:
                                Send(stream, Done(0xFD, 0x0020, 0, 0));
                                break;
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = ReadExactly(stream, length - 8);
                if (body == null) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] message)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(PACKET_SIZE - 8, message.Length - offset);
                bool last = offset + size >= message.Length;
                var packet = new byte[size + 8];
                packet[0] = PACKET_REPLY;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                // Bytes 4 and 5 carry the same fixed session id in every reply packet, where SQL
                // Server puts each connection's own SPID.
                packet[5] = 0x35;
                packet[6] = packetId++;
                Array.Copy(message, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < message.Length);
            stream.Flush();
        }

        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off)
        private static byte[] PreloginReply()
        {
            // The second option answers "encryption not supported", so no TLS handshake follows
            // and even the login travels in the clear, unlike SQL Server, which encrypts at least
            // the login packet.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            var reply = new Writer();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.Byte(tokens[i]).UInt16BE(offset).UInt16BE(options[i].Length);
                offset += options[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] option in options) reply.Bytes(option);
            return reply.ToArray();
        }

        private KeyValuePair<bool, byte[]> Login(byte[] login)
        {
            Func<int, string> field = at =>
                Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
            string user = field(40);
            byte[] password = new byte[BitConverter.ToUInt16(login, 46) * 2];
            Array.Copy(login, BitConverter.ToUInt16(login, 44), password, 0, password.Length);
            for (int i = 0; i < password.Length; i++)
            {
                byte b = (byte)(password[i] ^ 0xA5);
                password[i] = (byte)((b << 4) | (b >> 4));
            }

            var reply = new Writer();
            if (user != _user || Encoding.Unicode.GetString(password) != _password)
            {
                reply.Bytes(Error(18456, 14, string.Format("Login failed for user '{0}'.", user)));
                reply.Bytes(Done(0xFD, 0x0002, 0, 0));
                return new KeyValuePair<bool, byte[]>(false, reply.ToArray());
            }
            // The requested database name is only echoed back in the ENVCHANGE and never checked,
            // whereas SQL Server refuses a login to a database that does not exist or cannot be
            // opened.
            string database = field(68);
            reply.Bytes(EnvChange(1, database.Length > 0 ? database : "master", "master"));
            reply.Bytes(EnvChange(4, PACKET_SIZE.ToString(), PACKET_SIZE.ToString()));
            var collation = new Writer().Byte(7).Byte(COLLATION.Length).Bytes(COLLATION).Byte(0).ToArray();
            reply.Byte(0xE3).UInt16(collation.Length).Bytes(collation);
            var ack = new Writer().Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }).BVarChar("ArchiveServer stand-in").Bytes(new byte[] { 15, 0, 0x07, 0xD0 }).ToArray();
            reply.Byte(0xAD).UInt16(ack.Length).Bytes(ack);
            reply.Bytes(Done(0xFD, 0x0000, 0, 0));
            return new KeyValuePair<bool, byte[]>(true, reply.ToArray());
        }

        private static byte[] EnvChange(byte type, string newValue, string oldValue)
        {
            var change = new Writer().Byte(type).BVarChar(newValue).BVarChar(oldValue).ToArray();
            return new Writer().Byte(0xE3).UInt16(change.Length).Bytes(change).ToArray();
        }

        private static byte[] Error(int number, byte severity, string text)
        {
            var error = new Writer().Int32(number).Byte(1).Byte(severity).USVarChar(text).BVarChar("ArchiveServer").BVarChar("").Int32(1).ToArray();
            return new Writer().Byte(0xAA).UInt16(error.Length).Bytes(error).ToArray();
        }

        private static byte[] Done(byte token, int status, int command, long rows)
        {
            return new Writer().Byte(token).UInt16(status).UInt16(command).Int64(rows).ToArray();
        }

        private static int SkipAllHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private static byte[] Batch(SqliteConnection db, byte[] message)
        {
            int start = SkipAllHeaders(message);
            // The batch text reaches SQLite unchanged except for the DATEADD/DATEDIFF rewrite in
            // Execute, so T-SQL that SQLite does not understand fails here with an SQLite error
            // where SQL Server would run it.
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            return Execute(db, sql, new List<KeyValuePair<string, object>>(), 0xFD);
        }

        // sp_executesql (10), sp_execute (12), sp_prepexec (13), sp_unprepare (15)
        private byte[] Rpc(SqliteConnection db, Dictionary<int, string> prepared, byte[] message)
        {
            var reader = new Reader(message, SkipAllHeaders(message));
            int nameLength = reader.UInt16();
            int procId = nameLength == 0xFFFF ? reader.UInt16() : -1;
            if (procId < 0) reader.Skip(nameLength * 2);
            reader.UInt16();
            var parameters = new List<KeyValuePair<string, object>>();
            while (!reader.End && reader.Peek() != 0xFF && reader.Peek() != 0x80)
            {
                string name = reader.BVarChar();
                reader.Byte();
                parameters.Add(new KeyValuePair<string, object>(name, reader.TypedValue()));
            }

            var reply = new Writer();
            int handle = 0;
            string sql = null;
            int first = 0;
            switch (procId)
            {
                case 10:
                    // The parameter definition string of sp_executesql (parameters[1]) is skipped
                    // unread and the values are bound by name alone, while SQL Server checks them
                    // against that definition.
                    sql = (string)parameters[0].Value;
                    first = 2;
                    break;
                case 12:
                    handle = Convert.ToInt32(parameters[0].Value);
                    sql = prepared.ContainsKey(handle) ? prepared[handle] : null;
                    first = 1;
                    break;
                case 13:
                    handle = Interlocked.Increment(ref _nextHandle);
                    sql = (string)parameters[2].Value;
                    prepared[handle] = sql;
                    first = 3;
                    break;
                case 15:
                    prepared.Remove(Convert.ToInt32(parameters[0].Value));
                    break;
            }
            // Any other procedure, whether given by id or by name, ends here with error 8179
            // instead of being run as on SQL Server.
            if (sql == null && procId != 15)
            {
                reply.Bytes(Error(8179, 16, "Could not find prepared statement with handle " + handle + "."));
                reply.Bytes(Done(0xFE, 0x0002, 0, 0));
                return reply.ToArray();
            }
            if (sql != null)
                reply.Bytes(Execute(db, sql, parameters.Skip(first).ToList(), 0xFF));
            reply.Byte(0x79).Int32(0);
            if (procId == 13)
                reply.Byte(0xAC).UInt16(0).BVarChar("@handle").Byte(0x01).Int32(0).UInt16(0x0001).Byte(0x26).Byte(4).Byte(4).Int32(handle);
            reply.Bytes(Done(0xFE, 0x0000, 0x00E0, 0));
            return reply.ToArray();
        }

        private enum ColumnType { Int, DateTime, Decimal, NVarChar }

        // Runs the SQL on SQLite and writes COLMETADATA, the ROWs and DONE (or DONEINPROC).
        private static byte[] Execute(SqliteConnection db, string sql, List<KeyValuePair<string, object>> parameters, byte doneToken)
        {
            sql = Regex.Replace(sql, @"\b(DATEADD|DATEDIFF)\(\s*s\s*,", "$1('s',", RegexOptions.IgnoreCase);
            var reply = new Writer();
            try
            {
                using (var command = db.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (var parameter in parameters)
                    {
                        object value = parameter.Value is DateTime ? ((DateTime)parameter.Value).ToString(DATETIME_FORMAT) : parameter.Value;
                        command.Parameters.Add(new SqliteParameter(parameter.Key, value ?? DBNull.Value));
                    }
                    // Only the first result set is read and NextResult is never called, so later
                    // statements of a batch send no rows, where SQL Server returns a result set
                    // per statement.
                    using (var reader = command.ExecuteReader())
                    {
                        var rows = new List<object[]>();
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        if (reader.FieldCount == 0)
                        {
                            reply.Bytes(Done(doneToken, 0x0010, 0x00C1, reader.RecordsAffected));
                            return reply.ToArray();
                        }
                        var types = Enumerable.Range(0, reader.FieldCount).Select(i => TypeOf(reader, i, rows)).ToArray();
                        reply.Byte(0x81).UInt16(types.Length);
                        for (int i = 0; i < types.Length; i++)
                        {
                            reply.Int32(0).UInt16(0x0001);
                            // Result columns only ever get these four types, decimals always as
                            // decimal(38,6) and text as nvarchar(4000), rather than the column's
                            // own SQL Server type.
                            switch (types[i])
                            {
                                case ColumnType.Int: reply.Byte(0x26).Byte(4); break;
                                case ColumnType.DateTime: reply.Byte(0x6F).Byte(8); break;
                                case ColumnType.Decimal: reply.Byte(0x6A).Byte(17).Byte(38).Byte(6); break;
                                default: reply.Byte(0xE7).UInt16(8000).Bytes(COLLATION); break;
                            }
                            reply.BVarChar(reader.GetName(i));
                        }
                        foreach (object[] row in rows)
                        {
                            reply.Byte(0xD1);
                            for (int i = 0; i < types.Length; i++)
                                WriteValue(reply, types[i], row[i]);
                        }
                        reply.Bytes(Done(doneToken, 0x0010, 0x00C1, rows.Count));
                    }
                }
            }
            catch (SqliteException ex)
            {
                reply = new Writer();
                // Every SQLite error goes back as error 50000, severity 16, with SQLite's message,
                // not the number SQL Server would give.
                reply.Bytes(Error(50000, 16, ex.Message));
                reply.Bytes(Done(doneToken, 0x0002, 0x00C1, 0));
            }
            return reply.ToArray();
        }

        private static ColumnType TypeOf(SqliteDataReader reader, int i, List<object[]> rows)
        {
            Type type = reader.GetFieldType(i);
            if (reader.GetDataTypeName(i).Length == 0)
            {
                var values = rows.Select(r => r[i]).Where(v => !(v is DBNull)).ToList();
                if (values.Count == 0) return ColumnType.NVarChar;
                if (values.All(v => v is string && Regex.IsMatch((string)v, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d"))) return ColumnType.DateTime;
                type = values.Any(v => v is string) ? typeof(string) : typeof(decimal);
            }
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)) return ColumnType.Int;
            if (type == typeof(DateTime)) return ColumnType.DateTime;
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return ColumnType.Decimal;
            return ColumnType.NVarChar;
        }

        private static void WriteValue(Writer writer, ColumnType type, object value)
        {
            if (value is DBNull || value == null)
            {
                if (type == ColumnType.NVarChar) writer.UInt16(0xFFFF); else writer.Byte(0);
                return;
            }
            switch (type)
            {
                case ColumnType.Int:
                    writer.Byte(4).Int32(Convert.ToInt32(value));
                    break;
                case ColumnType.DateTime:
                    DateTime time = value is DateTime ? (DateTime)value : DateTime.ParseExact(((string)value).Substring(0, 19), DATETIME_FORMAT, CultureInfo.InvariantCulture);
                    writer.Byte(8).Int32((time.Date - SQL_EPOCH).Days).Int32((int)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case ColumnType.Decimal:
                    decimal number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    int[] bits = decimal.GetBits(decimal.Round(Math.Abs(number) * 1000000m));
                    writer.Byte(17).Byte((byte)(number < 0 ? 0 : 1)).Int32(bits[0]).Int32(bits[1]).Int32(bits[2]).Int32(0);
                    break;
                default:
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    writer.UInt16(text.Length).Bytes(text);
                    break;
            }
        }

        private class Writer
        {
            private readonly MemoryStream _stream = new MemoryStream();
            public Writer Byte(int value) { _stream.WriteByte((byte)value); return this; }
            public Writer Bytes(byte[] value) { _stream.Write(value, 0, value.Length); return this; }
            public Writer UInt16(int value) { return Bytes(BitConverter.GetBytes((ushort)value)); }
            public Writer UInt16BE(int value) { return Byte(value >> 8).Byte(value); }
            public Writer Int32(int value) { return Bytes(BitConverter.GetBytes(value)); }
            public Writer Int64(long value) { return Bytes(BitConverter.GetBytes(value)); }
            public Writer BVarChar(string value) { return Byte(value.Length).Bytes(Encoding.Unicode.GetBytes(value)); }
            public Writer USVarChar(string value) { return UInt16(value.Length).Bytes(Encoding.Unicode.GetBytes(value)); }
            public byte[] ToArray() { return _stream.ToArray(); }
        }

        // Reads RPC parameters: int, datetime, nchar and nvarchar (also as PLP) values.
        private class Reader
        {
            private readonly byte[] _data;
            private int _at;
            public Reader(byte[] data, int at) { _data = data; _at = at; }
            public bool End { get { return _at >= _data.Length; } }
            public byte Peek() { return _data[_at]; }
            public byte Byte() { return _data[_at++]; }
            public void Skip(int count) { _at += count; }
            public int UInt16() { int value = BitConverter.ToUInt16(_data, _at); _at += 2; return value; }
            public int Int32() { int value = BitConverter.ToInt32(_data, _at); _at += 4; return value; }
            public string Text(int bytes) { string value = Encoding.Unicode.GetString(_data, _at, bytes); _at += bytes; return value; }
            public string BVarChar() { return Text(Byte() * 2); }

            public object TypedValue()
            {
                byte type = Byte();
                switch (type)
                {
                    case 0x26:
                    {
                        Byte();
                        int length = Byte();
                        if (length == 0) return null;
                        long value = length == 8 ? BitConverter.ToInt64(_data, _at) : length == 4 ? BitConverter.ToInt32(_data, _at) : length == 2 ? BitConverter.ToInt16(_data, _at) : _data[_at];
                        _at += length;
                        return value;
                    }
                    case 0x6F:
                    {
                        Byte();
                        if (Byte() == 0) return null;
                        int days = Int32(), ticks = Int32();
                        return SQL_EPOCH.AddDays(days).AddMilliseconds(Math.Round(ticks / 0.3));
                    }
                    case 0xE7:
                    case 0xEF:
                    {
                        int maxLength = UInt16();
                        Skip(5);
                        if (maxLength != 0xFFFF)
                        {
                            int length = UInt16();
                            if (length == 0xFFFF) return null;
                            string text = Text(length);
                            return type == 0xEF ? text.TrimEnd() : text;
                        }
                        long total = BitConverter.ToInt64(_data, _at);
                        _at += 8;
                        if (total == -1) return null;
                        var builder = new StringBuilder();
                        for (int chunk; (chunk = Int32()) > 0;) builder.Append(Text(chunk));
                        return builder.ToString();
                    }
                    default:
                        // Parameter types other than int, datetime, nvarchar and nchar throw here,
                        // where SQL Server accepts them.
                        throw new NotSupportedException(string.Format("parameter type 0x{0:X2}", type));
                }
            }
        }
    }

    // DATEADD('s', seconds, start): the datetime the seconds after start.
    [SqliteFunction(Name = "DATEADD", Arguments = 3, FuncType = FunctionType.Scalar)]
    public class DateAdd : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            // The unit argument args[0] is ignored and seconds are always added, and the result is
            // text in DATETIME_FORMAT, so fractions of a second that SQL Server's datetime keeps
            // are dropped.
            return DateDiff.ToDateTime(args[2]).AddSeconds(Convert.ToDouble(args[1])).ToString(TdsServer.DATETIME_FORMAT);
        }
    }

    // DATEDIFF('s', start, end): the seconds from start to end; a number is an SQL Server day number.
    [SqliteFunction(Name = "DATEDIFF", Arguments = 3, FuncType = FunctionType.Scalar)]
    public class DateDiff : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            // args[0] is ignored here as well, and the result is the elapsed time truncated toward
            // zero, whereas SQL Server counts second boundaries crossed: 10:00:00.900 to
            // 10:00:01.100 gives 0 here and 1 on SQL Server.
            return (long)(ToDateTime(args[2]) - ToDateTime(args[1])).TotalSeconds;
        }

        internal static DateTime ToDateTime(object value)
        {
            if (value is string)
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            return TdsServer.SQL_EPOCH.AddDays(Convert.ToDouble(value));
        }
    }
}
