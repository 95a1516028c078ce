// Stand-in for SQL Server: a TDS 7.4 server on 127.0.0.1 that serves one data folder, as far as the
// service's SqlClient calls need it (PRELOGIN without encryption, LOGIN7 with any name and password,
// SQL batches, and RPC requests such as sp_executesql with their parameters).
//   DATA_DIR/<database>/<name>.xml  a DataSet written with WriteXml(path, XmlWriteMode.WriteSchema), or
//                                   plain rows without a schema (every column then is text)
//   USE [db]                        makes db current; otherwise the login's Initial Catalog is
//   EXEC name ...                   every table of the file, as result sets in order
//   SELECT ... FROM [db..]name ...  the first table of the file, all rows
//   no file                         SQL error 2812 (208 for SELECT)
// Every request is appended to DATA_DIR/calls.log: database, name and each argument, tab-separated.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        internal static string DataDir;
        internal static readonly object LogLock = new object();

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono SqlServer.exe DATA_DIR [PORT]");
                Environment.Exit(2);
            }
            DataDir = Path.GetFullPath(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 14330;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + " serving " + DataDir);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
            }
        }
    }

    internal class Session
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private string _loginDatabase = "master", _database = "master";
        private byte _packetId;

        public Session(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] message;
                while ((message = ReadMessage(out type, out status)) != null)
                {
                    if ((status & 0x18) != 0) _database = _loginDatabase; // reset connection
                    switch (type)
                    {
                        case 0x12: Send(PreLoginResponse()); break;
                        case 0x10: Send(Login(message)); break;
                        case 0x01: Send(Batch(message)); break;
                        case 0x03: Send(Rpc(message)); break;
                        case 0x06: Send(Done(0xFD, 0x20, 0)); break; // attention
                        // SqlClient's BeginTransaction sends a transaction manager request, which
                        // lands here and gets an error, where SQL Server would start a
                        // transaction.
                        default: Send(Error(0x7FFF, "Unsupported request type " + type, "").Concat(Done(0xFD, 0x02, 0)).ToArray()); break;
                    }
                }
            }
            catch (IOException) { }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
            finally
            {
                _client.Close();
            }
        }

        // ---- packets ----

        private byte[] ReadMessage(out byte type, out byte status)
        {
            var message = new MemoryStream();
            type = status = 0;
            var header = new byte[8];
            do
            {
                if (!ReadExactly(header, 8)) return null;
                type = header[0];
                status = (byte)(status | header[1]);
                int length = (header[2] << 8) | header[3];
                var body = new byte[length - 8];
                if (!ReadExactly(body, body.Length)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private void Send(byte[] data)
        {
            int offset = 0;
            do
            {
                int chunk = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + chunk >= data.Length;
                var packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[5] = 0x33;
                packet[6] = ++_packetId;
                Buffer.BlockCopy(data, offset, packet, 8, chunk);
                _stream.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < data.Length);
            _stream.Flush();
        }

        // ---- login ----

        private static byte[] PreLoginResponse()
        {
            // options: VERSION, ENCRYPTION (not supported), INSTOPT, MARS; then their data
            var w = new TdsWriter();
            int dataOffset = 4 * 5 + 1;
            int[] lengths = { 6, 1, 1, 1 };
            for (int i = 0; i < lengths.Length; i++)
            {
                w.Byte(i == 3 ? 4 : i);
                w.Byte(dataOffset >> 8); w.Byte(dataOffset);
                w.Byte(lengths[i] >> 8); w.Byte(lengths[i]);
                dataOffset += lengths[i];
            }
            w.Byte(0xFF);
            w.Bytes(new byte[] { 15, 0, 0x07, 0xD0, 0, 0 });
            w.Byte(0x02);
            w.Byte(0x00);
            w.Byte(0x00);
            return w.ToArray();
        }

        private byte[] Login(byte[] login)
        {
            int offset = BitConverter.ToUInt16(login, 68), length = BitConverter.ToUInt16(login, 70);
            if (length > 0) _loginDatabase = Encoding.Unicode.GetString(login, offset, length * 2);
            _database = _loginDatabase;

            var w = new TdsWriter();
            w.Bytes(EnvChange(1, _database, "master"));
            var collation = new TdsWriter();
            collation.Byte(7); collation.Byte(Collation.Length); collation.Bytes(Collation); collation.Byte(0);
            w.Token(0xE3, collation);
            // The packet size is always answered as 4096, whatever size the client's login asked
            // for, whereas SQL Server normally grants the requested size.
            w.Bytes(EnvChange(4, PacketSize.ToString(), PacketSize.ToString()));

            var ack = new TdsWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("SQL Server stand-in");
            ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Token(0xAD, ack);
            w.Bytes(Done(0xFD, 0, 0));
            return w.ToArray();
        }

        private static byte[] EnvChange(int type, string newValue, string oldValue)
        {
            var body = new TdsWriter();
            body.Byte(type); body.BVarChar(newValue); body.BVarChar(oldValue);
            var w = new TdsWriter();
            w.Token(0xE3, body);
            return w.ToArray();
        }

        // ---- requests ----

        private byte[] Batch(byte[] message)
        {
            int start = (int)BitConverter.ToUInt32(message, 0); // ALL_HEADERS
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            return Execute(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false);
        }

        private byte[] Rpc(byte[] message)
        {
            var r = new TdsReader(message, (int)BitConverter.ToUInt32(message, 0));
            int nameLength = r.UShort();
            string procName = nameLength == 0xFFFF ? "#" + r.UShort() : r.Unicode(nameLength);
            r.UShort(); // option flags

            var parameters = new List<KeyValuePair<string, object>>();
            while (r.Position < message.Length)
            {
                string name = r.Unicode(r.Byte());
                r.Byte(); // status flags
                parameters.Add(new KeyValuePair<string, object>(name, r.Value()));
            }

            if (procName == "#10") // sp_executesql @stmt, @params, values
            {
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in parameters.Skip(2)) values[p.Key] = p.Value;
                return Execute(Convert.ToString(parameters[0].Value), values, true);
            }
            var call = new StringBuilder("EXEC [" + procName.Replace("]", "]]") + "]");
            var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < parameters.Count; i++)
            {
                string key = parameters[i].Key == "" ? "@p" + i : parameters[i].Key;
                named[key] = parameters[i].Value;
                call.Append(i == 0 ? " " : ",").Append(key);
            }
            return Execute(call.ToString(), named, true);
        }

        private byte[] Execute(string sql, Dictionary<string, object> parameters, bool rpc)
        {
            var w = new TdsWriter();
            var tokens = new SqlTokens(sql);
            byte doneStatus = 0;
            try
            {
                string keyword;
                while ((keyword = tokens.Next()) != null)
                {
                    // Each token is matched on its own, so other statements such as SET, DECLARE
                    // or INSERT produce nothing instead of being run as SQL Server would. An EXEC
                    // or SELECT word inside them is run as a statement of its own, as in INSERT
                    // ... SELECT or a spaced-off word in a comment.
                    switch (keyword.ToUpperInvariant())
                    {
                        case "USE":
                            string old = _database;
                            // The name is taken without checking that the database exists, whereas
                            // SQL Server rejects USE of an unknown database; here later EXEC or
                            // SELECT statements simply find no file.
                            _database = SqlTokens.NameParts(tokens.Next()).Last();
                            w.Bytes(EnvChange(1, _database, old));
                            break;
                        case "EXEC":
                        case "EXECUTE":
                            if (!Exec(w, tokens, parameters, rpc)) doneStatus = 0x02;
                            break;
                        case "SELECT":
                            if (!Select(w, tokens, rpc)) doneStatus = 0x02;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                w.Bytes(Error(0x7FFF, ex.Message, ""));
                doneStatus = 0x02;
            }
            // No return status or output parameter tokens are ever sent, so a procedure's return
            // value and output parameters are never reported back after an RPC call, unlike SQL
            // Server.
            w.Bytes(Done(rpc ? (byte)0xFE : (byte)0xFD, doneStatus, 0));
            return w.ToArray();
        }

        private bool Exec(TdsWriter w, SqlTokens tokens, Dictionary<string, object> parameters, bool rpc)
        {
            string database;
            string name = ObjectName(tokens.Next(), out database);
            var args = new List<string>();
            while (tokens.PeekArgument())
            {
                string arg = tokens.Next();
                if (arg == ",") continue;
                object value;
                args.Add(arg.StartsWith("@") && parameters.TryGetValue(arg, out value) ? arg + "=" + Convert.ToString(value) : SqlTokens.Literal(arg));
            }
            // Arguments are only written to calls.log; the result comes from the file alone, so a
            // procedure returns the same rows whatever it is passed, unlike SQL Server.
            Log(database, name, args);

            DataSet ds = Load(database, name);
            if (ds == null)
            {
                w.Bytes(Error(2812, "Could not find stored procedure '" + name + "'.", name));
                return false;
            }
            foreach (DataTable table in ds.Tables) WriteTable(w, table, rpc);
            return true;
        }

        private bool Select(TdsWriter w, SqlTokens tokens, bool rpc)
        {
            string token;
            // The select list up to the first FROM and any WHERE, JOIN or ORDER BY text after the
            // name are read past unused, so every row and column comes back. A SELECT without
            // FROM, such as SELECT 1, looks for a file with an empty name and gets error 208
            // instead of a result.
            while ((token = tokens.Next()) != null && !token.Equals("FROM", StringComparison.OrdinalIgnoreCase)) { }
            string database;
            string name = ObjectName(tokens.Next(), out database);
            while (tokens.PeekArgument()) tokens.Next();
            Log(database, name, new List<string>());

            DataSet ds = Load(database, name);
            if (ds == null || ds.Tables.Count == 0)
            {
                w.Bytes(Error(208, "Invalid object name '" + name + "'.", ""));
                return false;
            }
            WriteTable(w, ds.Tables[0], rpc);
            return true;
        }

        /// <summary>The last part of a [db].[schema].name as the name; a three-part name sets its database.</summary>
        private string ObjectName(string text, out string database)
        {
            List<string> parts = SqlTokens.NameParts(text ?? "");
            database = parts.Count >= 3 && parts[parts.Count - 3] != "" ? parts[parts.Count - 3] : _database;
            return parts[parts.Count - 1];
        }

        private static DataSet Load(string database, string name)
        {
            string path = Path.Combine(Program.DataDir, database, name + ".xml");
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(path)) return null;
            var ds = new DataSet();
            ds.ReadXml(path);
            return ds;
        }

        private static void Log(string database, string name, List<string> args)
        {
            string line = string.Join("\t", new[] { database, name }.Concat(args)).Replace("\r", " ").Replace("\n", " ");
            lock (Program.LogLock)
                File.AppendAllText(Path.Combine(Program.DataDir, "calls.log"), line + "\n", new UTF8Encoding(false));
        }

        // ---- results ----

        private static void WriteTable(TdsWriter w, DataTable table, bool rpc)
        {
            DataColumn[] columns = table.Columns.Cast<DataColumn>().ToArray();
            var scales = columns.Select(c => c.DataType == typeof(decimal)
                ? table.Rows.Cast<DataRow>().Where(r => !r.IsNull(c)).Select(r => (decimal.GetBits((decimal)r[c])[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max()
                : 0).ToArray();

            w.Byte(0x81); w.UShort(columns.Length);
            for (int i = 0; i < columns.Length; i++)
            {
                w.UInt(0); w.UShort(0x0009); // user type; nullable, updatable unknown
                Type t = columns[i].DataType;
                // Types come from the DataSet, not a declared table: short and byte columns go out
                // as 4-byte int, strings and other types as nvarchar(max), and a decimal column as
                // precision 38 with the largest scale in its rows. For example, values 1.5 and
                // 2.25 give scale 2, and 1.5 is sent as 150.
                if (t == typeof(int) || t == typeof(short) || t == typeof(byte)) { w.Byte(0x26); w.Byte(4); }
                else if (t == typeof(long)) { w.Byte(0x26); w.Byte(8); }
                else if (t == typeof(decimal)) { w.Byte(0x6A); w.Byte(17); w.Byte(38); w.Byte(scales[i]); }
                else if (t == typeof(double) || t == typeof(float)) { w.Byte(0x6D); w.Byte(8); }
                else if (t == typeof(bool)) { w.Byte(0x68); w.Byte(1); }
                else if (t == typeof(DateTime)) { w.Byte(0x6F); w.Byte(8); }
                else { w.Byte(0xE7); w.UShort(0xFFFF); w.Bytes(Collation); }
                w.BVarChar(columns[i].ColumnName);
            }

            foreach (DataRow row in table.Rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < columns.Length; i++)
                {
                    object v = row[i];
                    Type t = columns[i].DataType;
                    if (t == typeof(int) || t == typeof(short) || t == typeof(byte) || t == typeof(long))
                    {
                        if (v == DBNull.Value) { w.Byte(0); continue; }
                        if (t == typeof(long)) { w.Byte(8); w.Bytes(BitConverter.GetBytes((long)v)); }
                        else { w.Byte(4); w.Bytes(BitConverter.GetBytes(Convert.ToInt32(v))); }
                    }
                    else if (t == typeof(decimal))
                    {
                        if (v == DBNull.Value) { w.Byte(0); continue; }
                        decimal d = (decimal)v, scaled = decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, scales[i]));
                        int[] bits = decimal.GetBits(scaled);
                        w.Byte(17); w.Byte(d < 0 ? 0 : 1);
                        w.Bytes(BitConverter.GetBytes(bits[0])); w.Bytes(BitConverter.GetBytes(bits[1]));
                        w.Bytes(BitConverter.GetBytes(bits[2])); w.Bytes(new byte[4]);
                    }
                    else if (t == typeof(double) || t == typeof(float))
                    {
                        if (v == DBNull.Value) { w.Byte(0); continue; }
                        w.Byte(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v)));
                    }
                    else if (t == typeof(bool))
                    {
                        if (v == DBNull.Value) { w.Byte(0); continue; }
                        w.Byte(1); w.Byte((bool)v ? 1 : 0);
                    }
                    else if (t == typeof(DateTime))
                    {
                        if (v == DBNull.Value) { w.Byte(0); continue; }
                        DateTime dt = (DateTime)v;
                        w.Byte(8);
                        w.Bytes(BitConverter.GetBytes((dt.Date - new DateTime(1900, 1, 1)).Days));
                        w.Bytes(BitConverter.GetBytes((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3)));
                    }
                    else if (v == DBNull.Value)
                        w.Bytes(BitConverter.GetBytes(ulong.MaxValue));
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                        w.Bytes(BitConverter.GetBytes((ulong)text.Length));
                        if (text.Length > 0) { w.UInt(text.Length); w.Bytes(text); }
                        w.UInt(0);
                    }
                }
            }
            w.Bytes(Done(rpc ? (byte)0xFF : (byte)0xFD, 0x11, table.Rows.Count)); // DONE_MORE | DONE_COUNT
        }

        private static byte[] Done(byte token, int status, long rows)
        {
            var w = new TdsWriter();
            w.Byte(token); w.UShort(status); w.UShort(0xC1); w.Bytes(BitConverter.GetBytes(rows));
            return w.ToArray();
        }

        private static byte[] Error(int number, string text, string proc)
        {
            var body = new TdsWriter();
            body.UInt(number); body.Byte(1); body.Byte(16);
            body.UShort(text.Length); body.Bytes(Encoding.Unicode.GetBytes(text));
            body.BVarChar("stand-in"); body.BVarChar(proc); body.UInt(1);
            var w = new TdsWriter();
            w.Token(0xAA, body);
            return w.ToArray();
        }
    }

    internal class TdsWriter
    {
        private readonly MemoryStream _data = new MemoryStream();

        public void Byte(int value) { _data.WriteByte((byte)value); }
        public void Bytes(byte[] value) { _data.Write(value, 0, value.Length); }
        public void UShort(int value) { Bytes(BitConverter.GetBytes((ushort)value)); }
        public void UInt(int value) { Bytes(BitConverter.GetBytes(value)); }
        public void BVarChar(string value) { Byte(value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
        /// <summary>A token whose body follows its USHORT length.</summary>
        public void Token(int type, TdsWriter body) { byte[] bytes = body.ToArray(); Byte(type); UShort(bytes.Length); Bytes(bytes); }
        public byte[] ToArray() { return _data.ToArray(); }
    }

    internal class TdsReader
    {
        private readonly byte[] _data;
        public int Position;

        public TdsReader(byte[] data, int position)
        {
            _data = data;
            Position = position;
        }

        public int Byte() { return _data[Position++]; }
        public int UShort() { Position += 2; return BitConverter.ToUInt16(_data, Position - 2); }
        public string Unicode(int chars) { Position += chars * 2; return Encoding.Unicode.GetString(_data, Position - chars * 2, chars * 2); }
        private byte[] Take(int count) { var b = new byte[count]; Buffer.BlockCopy(_data, Position, b, 0, count); Position += count; return b; }

        /// <summary>Reads a parameter's TYPE_INFO and value.</summary>
        public object Value()
        {
            int type = Byte();
            switch (type)
            {
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    int maxLength = UShort();
                    if (type != 0xA5 && type != 0xAD) Take(5); // collation
                    byte[] bytes;
                    if (maxLength == 0xFFFF)
                    {
                        ulong total = BitConverter.ToUInt64(Take(8), 0);
                        if (total == ulong.MaxValue) return DBNull.Value;
                        var plp = new MemoryStream();
                        int chunk;
                        while ((chunk = (int)BitConverter.ToUInt32(Take(4), 0)) != 0) plp.Write(Take(chunk), 0, chunk);
                        bytes = plp.ToArray();
                    }
                    else
                    {
                        int length = UShort();
                        if (length == 0xFFFF) return DBNull.Value;
                        bytes = Take(length);
                    }
                    if (type == 0xA5 || type == 0xAD) return bytes;
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.GetEncoding(1252).GetString(bytes);
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                    Byte(); // max length
                    int size = Byte();
                    if (size == 0) return DBNull.Value;
                    byte[] v = Take(size);
                    if (type == 0x68) return v[0] != 0;
                    if (type == 0x6D) return size == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                    if (type == 0x6F) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(BitConverter.ToUInt32(v, 4) / 0.3);
                    if (type == 0x24) return new Guid(v);
                    return size == 1 ? v[0] : size == 2 ? BitConverter.ToInt16(v, 0) : size == 4 ? BitConverter.ToInt32(v, 0) : (object)BitConverter.ToInt64(v, 0);
                case 0x6A: case 0x6C:
                    Byte(); Byte(); // max length, precision
                    int scale = Byte();
                    int n = Byte();
                    if (n == 0) return DBNull.Value;
                    byte[] d = Take(n);
                    var magnitude = new decimal(BitConverter.ToInt32(d, 1), n > 5 ? BitConverter.ToInt32(d, 5) : 0, n > 9 ? BitConverter.ToInt32(d, 9) : 0, d[0] == 0, (byte)scale);
                    return magnitude;
                default:
                    // Other types, such as money, date, datetime2, xml or table-valued parameters,
                    // are not read. Rpc runs outside Execute's catch, so the exception reaches
                    // Run, which logs it and closes the connection, where SQL Server would accept
                    // them.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }
    }

    /// <summary>Splits SQL text into words, names, literals, variables and punctuation.</summary>
    internal class SqlTokens
    {
        private readonly string _sql;
        private int _pos;
        private static readonly string[] Keywords = { "USE", "EXEC", "EXECUTE", "SELECT", "SET", "DECLARE", "IF", "BEGIN", "END" };

        public SqlTokens(string sql)
        {
            _sql = sql;
        }

        private void SkipSpace()
        {
            while (_pos < _sql.Length && char.IsWhiteSpace(_sql[_pos])) _pos++;
        }

        /// <summary>True when the next token belongs to the current statement (not ';', the end, or a keyword).</summary>
        public bool PeekArgument()
        {
            int saved = _pos;
            string next = Next();
            _pos = saved;
            return next != null && next != ";" && !Keywords.Contains(next.ToUpperInvariant());
        }

        public string Next()
        {
            SkipSpace();
            if (_pos >= _sql.Length) return null;
            int start = _pos;
            char c = _sql[_pos];
            if ((c == 'N' || c == 'n') && _pos + 1 < _sql.Length && _sql[_pos + 1] == '\'') { _pos++; c = '\''; }
            if (c == '\'')
            {
                for (_pos++; _pos < _sql.Length; _pos++)
                    if (_sql[_pos] == '\'')
                    {
                        if (_pos + 1 < _sql.Length && _sql[_pos + 1] == '\'') _pos++;
                        else break;
                    }
                _pos++;
                return _sql.Substring(start, Math.Min(_pos, _sql.Length) - start);
            }
            if (c == ',' || c == ';' || c == '(' || c == ')' || c == '=' || c == '*')
            {
                _pos++;
                return c.ToString();
            }
            // a word, variable, number or multi-part name such as [db]..[name]
            while (_pos < _sql.Length)
            {
                c = _sql[_pos];
                if (c == '[')
                {
                    int close = _sql.IndexOf(']', _pos);
                    while (close >= 0 && close + 1 < _sql.Length && _sql[close + 1] == ']') close = _sql.IndexOf(']', close + 2);
                    _pos = close < 0 ? _sql.Length : close + 1;
                }
                else if (char.IsWhiteSpace(c) || ",;()='*".IndexOf(c) >= 0) break;
                else _pos++;
            }
            return _sql.Substring(start, _pos - start);
        }

        /// <summary>The value of a literal argument: quotes and the N prefix removed.</summary>
        public static string Literal(string token)
        {
            if (token.StartsWith("N'") || token.StartsWith("n'")) token = token.Substring(1);
            if (token.Length >= 2 && token[0] == '\'') return token.Substring(1, token.Length - 2).Replace("''", "'");
            return token;
        }

        public static List<string> NameParts(string name)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (name[i] == '[')
                {
                    for (i++; i < name.Length; i++)
                    {
                        if (name[i] == ']' && (i + 1 >= name.Length || name[i + 1] != ']')) break;
                        if (name[i] == ']') i++;
                        current.Append(name[i]);
                    }
                }
                else if (name[i] == '.') { parts.Add(current.ToString()); current.Clear(); }
                else current.Append(name[i]);
            }
            parts.Add(current.ToString());
            return parts;
        }
    }
}
