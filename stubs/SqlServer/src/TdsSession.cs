// Stand-in for Microsoft SQL Server: one client connection speaking TDS 7.4 (PRELOGIN without encryption,
// LOGIN7, SQL batches, RPC sp_executesql), each statement run on the database's SQLite file.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
    class TdsSession
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        const byte IntN = 0x26, BitN = 0x68, DateTimeN = 0x6F, FloatN = 0x6D, NVarChar = 0xE7, VarBinary = 0xA5;
        const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10;

        readonly Server server;
        readonly TcpClient client;
        readonly Stream stream;
        readonly MemoryStream output = new MemoryStream();
        readonly BinaryWriter w;
        string database, loginDatabase;
        byte packetId;

        public TdsSession(Server server, TcpClient client)
        {
            this.server = server; this.client = client;
            stream = client.GetStream();
            w = new BinaryWriter(output, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] msg;
                while ((msg = ReadMessage(out type, out status)) != null)
                {
                    // A connection reset restores only the login's database; SQL Server also drops
                    // temporary tables and resets SET options and other session state.
                    if ((status & 0x18) != 0 && loginDatabase != null) database = loginDatabase; // reset connection (pool)
                    switch (type)
                    {
                        // The client's PRELOGIN options are not read and the reply never changes,
                        // whereas SQL Server answers what the client asks, for example about
                        // encryption.
                        case 0x12: PreLogin(); break;
                        case 0x10: if (!Login(msg)) return; break;
                        case 0x01: Execute(Encoding.Unicode.GetString(msg, BitConverter.ToInt32(msg, 0), msg.Length - BitConverter.ToInt32(msg, 0)), null, false); break;
                        case 0x03: Rpc(msg); break;
                        case 0x06: Done(0xFD, 0x20, 0, 0); break; // attention: acknowledged, nothing runs in parallel
                        default: Error(new ServerError(50000, 16, "TDS message type " + type + " is not supported")); Done(0xFD, DoneError, 0, 0); break;
                    }
                    Flush();
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine(e); }
            finally { client.Close(); }
        }

        byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream ms = new MemoryStream();
            byte[] header = new byte[8];
            type = status = 0;
            bool first = true;
            do
            {
                if (!ReadFull(header)) return null;
                if (first) { type = header[0]; status = header[1]; first = false; }
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFull(payload)) return null;
                ms.Write(payload, 0, payload.Length);
            } while ((header[1] & 1) == 0);
            return ms.ToArray();
        }

        bool ReadFull(byte[] buf)
        {
            for (int n = 0, r; n < buf.Length; n += r)
                if ((r = stream.Read(buf, n, buf.Length - n)) <= 0) return false;
            return true;
        }

        void Flush()
        {
            byte[] data = output.ToArray();
            output.SetLength(0);
            int pos = 0;
            do
            {
                int len = Math.Min(4088, data.Length - pos);
                byte[] packet = new byte[len + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(pos + len == data.Length ? 1 : 0);
                packet[2] = (byte)((len + 8) >> 8); packet[3] = (byte)(len + 8);
                packet[6] = ++packetId;
                Array.Copy(data, pos, packet, 8, len);
                stream.Write(packet, 0, packet.Length);
                pos += len;
            } while (pos < data.Length);
        }

        void PreLogin()
        {
            // options VERSION, ENCRYPTION (2 = not supported), INSTOPT, MARS; then their data
            w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
        }

        bool Login(byte[] msg)
        {
            Func<int, string> field = off => Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, off), BitConverter.ToUInt16(msg, off + 2) * 2);
            string user = field(40), db = field(68);
            byte[] pw = new byte[BitConverter.ToUInt16(msg, 46) * 2];
            for (int i = 0; i < pw.Length; i++)
            {
                int b = msg[BitConverter.ToUInt16(msg, 44) + i] ^ 0xA5;
                pw[i] = (byte)((b << 4) | (b >> 4));
            }
            if (!string.Equals(user, server.Login, StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(pw) != server.Password)
                return LoginFailed(new ServerError(18456, 14, "Login failed for user '" + user + "'."));
            string found = server.FindDatabase(db == "" ? "master" : db);
            if (found == null)
                return LoginFailed(new ServerError(4060, 11, "Cannot open database \"" + db + "\" requested by the login. The login failed."));
            database = loginDatabase = found;
            EnvChange(1, found, "master");
            w.Write((byte)0xE3); w.Write((ushort)(1 + 1 + Collation.Length + 1)); w.Write((byte)7);
            w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0);
            const string prog = "Microsoft SQL Server";
            w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 }); BVarChar(prog); w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Done(0xFD, 0, 0, 0);
            return true;
        }

        bool LoginFailed(ServerError e)
        {
            Error(e);
            Done(0xFD, DoneError, 0, 0);
            Flush();
            return false;
        }

        void Rpc(byte[] msg)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(msg), Encoding.Unicode);
            r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
            ushort nameLength = r.ReadUInt16();
            // Only sp_executesql can be called, by name or by procedure ID 10; other procedures
            // SQL Server provides, such as sp_prepare or sp_execute, get error 2812 here.
            string proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : new string(r.ReadChars(nameLength));
            r.ReadUInt16(); // option flags
            List<KeyValuePair<string, object>> ps = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < msg.Length)
            {
                string name = new string(r.ReadChars(r.ReadByte()));
                // Output parameters are never sent back as return values, unlike SQL Server.
                r.ReadByte(); // status flags
                ps.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || ps.Count == 0)
            {
                Error(new ServerError(2812, 16, "Could not find stored procedure '" + proc + "'."));
                Done(0xFE, DoneError, 0, 0);
                return;
            }
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The declaration list of sp_executesql is not parsed, so declared parameter types are
            // ignored and values keep the types they arrived with.
            for (int i = 1; i < ps.Count; i++)
                if (ps[i].Key != "") values[ps[i].Key.StartsWith("@") ? ps[i].Key : "@" + ps[i].Key] = ps[i].Value;
            Execute((string)ps[0].Value, values, true);
        }

        /// <summary>Reads TYPE_INFO and the value of an RPC parameter; values as SQLite stores them.</summary>
        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case IntN: case BitN: case DateTimeN: case FloatN: case 0x6E:
                    {
                        r.ReadByte();
                        byte[] b = r.ReadBytes(r.ReadByte());
                        if (b.Length == 0) return DBNull.Value;
                        if (type == IntN) return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                        if (type == BitN) return b[0] != 0 ? 1L : 0L;
                        if (type == FloatN) return b.Length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                        if (type == 0x6E) return b.Length == 4 ? BitConverter.ToInt32(b, 0) / 10000m : (((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m;
                        DateTime d = b.Length == 4 ? Epoch.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                            : Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                        return FormatDate(d);
                    }
                case 0x6A: case 0x6C:
                    {
                        r.ReadBytes(2);
                        byte scale = r.ReadByte();
                        byte[] b = r.ReadBytes(r.ReadByte());
                        if (b.Length == 0) return DBNull.Value;
                        byte[] m = new byte[16];
                        Array.Copy(b, 1, m, 0, Math.Min(12, b.Length - 1));
                        // Decimal and numeric values are kept as double, so digits beyond double
                        // precision are lost, where SQL Server keeps them exact.
                        return (double)new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), b[0] == 0, scale);
                    }
                case NVarChar: case 0xEF: case 0xA7: case 0xAF: case VarBinary: case 0xAD:
                    {
                        ushort max = r.ReadUInt16();
                        if (type != VarBinary && type != 0xAD) r.ReadBytes(5);
                        byte[] b;
                        if (max == 0xFFFF)
                        {
                            if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                            MemoryStream ms = new MemoryStream();
                            for (int len; (len = r.ReadInt32()) > 0; ) ms.Write(r.ReadBytes(len), 0, len);
                            b = ms.ToArray();
                        }
                        else
                        {
                            ushort len = r.ReadUInt16();
                            if (len == 0xFFFF) return DBNull.Value;
                            b = r.ReadBytes(len);
                        }
                        return type == NVarChar || type == 0xEF ? Encoding.Unicode.GetString(b) : type == 0xA7 || type == 0xAF ? Encoding.GetEncoding(1252).GetString(b) : (object)b;
                    }
                case 0x63: case 0x23:
                    {
                        r.ReadInt32(); r.ReadBytes(5);
                        int len = r.ReadInt32();
                        if (len == -1) return DBNull.Value;
                        return type == 0x63 ? Encoding.Unicode.GetString(r.ReadBytes(len)) : Encoding.GetEncoding(1252).GetString(r.ReadBytes(len));
                    }
                default:
                    // Types not handled above, such as uniqueidentifier, date, time and datetime2,
                    // fail with 8016 here although SQL Server accepts them.
                    throw new ServerError(8016, 16, "The stand-in does not support parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        public static string FormatDate(DateTime d)
        {
            return d.ToString(d.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>Runs the statements of a batch (or of sp_executesql) and writes their results.</summary>
        void Execute(string sql, Dictionary<string, object> values, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            bool failed = false;
            List<string> statements = Sql.Split(sql);
            for (int i = 0; i < statements.Count && !failed; i++)
            {
                ushort more = (ushort)(rpc || i < statements.Count - 1 ? DoneMore : 0);
                long start = output.Length;
                ServerError error = null;
                try { Run(statements[i], values, done, more); }
                catch (ServerError e) { error = e; }
                catch (SqliteException e) { error = Sql.ToServerError(e); }
                catch (Exception e) { error = new ServerError(50000, 16, e.Message); }
                if (error == null) continue;
                failed = true;
                // The batch stops at its first failing statement; SQL Server goes on after many
                // statement-level errors, such as a constraint violation.
                output.SetLength(start);
                Error(error);
                Done(done, (ushort)((rpc ? DoneMore : 0) | DoneError), 0, 0);
            }
            if (statements.Count == 0 && !rpc) Done(0xFD, 0, 0, 0);
            if (rpc)
            {
                w.Write((byte)0x79); w.Write(failed ? 1 : 0);
                Done(0xFE, failed ? DoneError : (ushort)0, 0x00E0, 0);
            }
        }

        void Run(string statement, Dictionary<string, object> values, byte done, ushort more)
        {
            Match m = Regex.Match(statement, @"^\s*(create\s+database|use)\s+[\[""]?(\w+)", RegexOptions.IgnoreCase);
            // CREATE DATABASE and USE read only a plain word as the name; any options after it are
            // ignored rather than applied.
            if (m.Success)
            {
                string name = m.Groups[2].Value;
                if (m.Groups[1].Value.ToLowerInvariant() != "use") server.CreateDatabase(name);
                else
                {
                    string found = server.FindDatabase(name);
                    if (found == null) throw new ServerError(911, 16, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
                    EnvChange(1, found, database);
                    database = found;
                }
                Done(done, more, 0, 0);
                return;
            }
            // SET options such as NOCOUNT are accepted and ignored, so row counts are still sent
            // after SET NOCOUNT ON.
            if (Regex.IsMatch(statement, @"^\s*set\s+\w+\s+(on|off)\s*$", RegexOptions.IgnoreCase)) { Done(done, more, 0, 0); return; }

            string query = Sql.Translate(statement, server.Login);
            SqliteConnection con = server.Database(database);
            lock (con)
            {
                using (SqliteCommand cmd = new SqliteCommand(query, con))
                {
                    foreach (Match p in Regex.Matches(Regex.Replace(query, "'(?:[^']|'')*'", ""), @"@\w+"))
                    {
                        object v;
                        if (values == null || !values.TryGetValue(p.Value, out v)) throw new ServerError(137, 15, "Must declare the scalar variable \"" + p.Value + "\".");
                        if (!cmd.Parameters.Contains(p.Value)) cmd.Parameters.Add(new SqliteParameter(p.Value, v));
                    }
                    // Only statements that start with SELECT return rows here; a query that starts
                    // with WITH runs but sends no result set, unlike in SQL Server.
                    if (!Regex.IsMatch(query, @"^\s*select\b", RegexOptions.IgnoreCase))
                    {
                        int count = cmd.ExecuteNonQuery();
                        string verb = statement.TrimStart().Split(' ')[0].ToLowerInvariant();
                        ushort curCmd = verb == "insert" ? (ushort)0xC3 : verb == "delete" ? (ushort)0xC4 : verb == "update" ? (ushort)0xC5 : (ushort)0;
                        Done(done, (ushort)(more | (curCmd != 0 ? DoneCount : 0)), curCmd, curCmd != 0 ? count : 0);
                        return;
                    }
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        List<object[]> rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++) row[i] = reader.GetValue(i);
                            rows.Add(row);
                        }
                        WriteResult(reader, rows);
                        Done(done, (ushort)(more | DoneCount), 0xC1, rows.Count);
                    }
                }
            }
        }

        /// <summary>COLMETADATA typed from the declared column types (else from the values), then one ROW per row.</summary>
        void WriteResult(SqliteDataReader reader, List<object[]> rows)
        {
            int n = reader.FieldCount;
            byte[] types = new byte[n], lengths = new byte[n];
            w.Write((byte)0x81); w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                string decl = Regex.Replace(reader.GetDataTypeName(i) ?? "", @"\(.*", "").Trim(' ', '"').ToLowerInvariant();
                // Columns come back in fewer types than SQL Server uses: decimal, numeric and
                // money as float, every text type and uniqueidentifier as nvarchar, date and
                // datetime2 as datetime.
                switch (decl)
                {
                    case "int": case "integer": types[i] = IntN; lengths[i] = 4; break;
                    case "smallint": types[i] = IntN; lengths[i] = 2; break;
                    case "tinyint": types[i] = IntN; lengths[i] = 1; break;
                    case "bigint": types[i] = IntN; lengths[i] = 8; break;
                    case "bit": types[i] = BitN; lengths[i] = 1; break;
                    case "datetime": case "smalldatetime": case "date": case "datetime2": types[i] = DateTimeN; lengths[i] = 8; break;
                    case "float": case "real": case "decimal": case "numeric": case "money": types[i] = FloatN; lengths[i] = 8; break;
                    case "char": case "nchar": case "varchar": case "nvarchar": case "text": case "ntext": case "sysname": case "uniqueidentifier":
                        types[i] = NVarChar; break;
                    case "binary": case "varbinary": case "image": types[i] = VarBinary; break;
                    default:
                        types[i] = NVarChar;
                        foreach (object[] row in rows)
                        {
                            object v = row[i];
                            if (v is long || v is int || v is short || v is byte)
                            {
                                long l = Convert.ToInt64(v);
                                if (types[i] != IntN || lengths[i] == 4) { types[i] = IntN; lengths[i] = l < int.MinValue || l > int.MaxValue ? (byte)8 : (byte)4; }
                            }
                            else if (v is double || v is float || v is decimal) { types[i] = FloatN; lengths[i] = 8; }
                            else if (v is bool) { types[i] = BitN; lengths[i] = 1; }
                            else if (v is DateTime) { types[i] = DateTimeN; lengths[i] = 8; }
                            else if (v is byte[]) types[i] = VarBinary;
                            else if (v is string) types[i] = NVarChar;
                            else continue;
                            if (types[i] != IntN) break;
                        }
                        break;
                }
                if (types[i] == NVarChar || types[i] == VarBinary)
                {
                    foreach (object[] row in rows)
                        if (row[i] != DBNull.Value) row[i] = types[i] == NVarChar ? Encoding.Unicode.GetBytes(Text(row[i])) : (byte[])row[i];
                    bool plp = rows.Exists(row => row[i] is byte[] && ((byte[])row[i]).Length > 8000);
                    lengths[i] = (byte)(plp ? 1 : 0);
                }
                w.Write(0); w.Write((ushort)0x0001); // user type, flags: nullable
                w.Write(types[i]);
                if (types[i] == NVarChar || types[i] == VarBinary) w.Write((ushort)(lengths[i] == 1 ? 0xFFFF : 8000));
                else w.Write(lengths[i]);
                if (types[i] == NVarChar) w.Write(Collation);
                BVarChar(reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < n; i++) WriteValue(types[i], lengths[i], row[i]);
            }
        }

        void WriteValue(byte type, byte length, object v)
        {
            bool isNull = v == null || v == DBNull.Value;
            if (type == NVarChar || type == VarBinary)
            {
                byte[] b = isNull ? null : (byte[])v;
                if (length == 1)
                {
                    if (isNull) { w.Write(ulong.MaxValue); return; }
                    w.Write((ulong)b.Length);
                    if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                    w.Write(0);
                }
                else if (isNull) w.Write((ushort)0xFFFF);
                else { w.Write((ushort)b.Length); w.Write(b); }
                return;
            }
            if (isNull) { w.Write((byte)0); return; }
            w.Write(length);
            switch (type)
            {
                case IntN:
                    long l = v is string ? long.Parse((string)v, CultureInfo.InvariantCulture) : Convert.ToInt64(v);
                    if (length == 1) w.Write((byte)l); else if (length == 2) w.Write((short)l); else if (length == 4) w.Write((int)l); else w.Write(l);
                    break;
                case BitN:
                    w.Write((byte)(v is string ? ((string)v == "1" || ((string)v).ToLowerInvariant() == "true" ? 1 : 0) : Convert.ToBoolean(v) ? 1 : 0));
                    break;
                case FloatN:
                    w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                    break;
                case DateTimeN:
                    DateTime d = v is DateTime ? (DateTime)v : DateTime.Parse(Text(v), CultureInfo.InvariantCulture);
                    w.Write((d.Date - Epoch).Days);
                    w.Write((uint)Math.Round((d - d.Date).TotalMilliseconds * 0.3));
                    break;
            }
        }

        static string Text(object v)
        {
            return v is DateTime ? FormatDate((DateTime)v) : v is byte[] ? BitConverter.ToString((byte[])v) : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        void BVarChar(string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

        void EnvChange(byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3); w.Write((ushort)(1 + 2 + 2 * (newValue.Length + oldValue.Length)));
            w.Write(type); BVarChar(newValue); BVarChar(oldValue);
        }

        void Error(ServerError e)
        {
            string text = e.Message, name = "DalleTraSqlServerStandIn";
            w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + name.Length * 2 + 1 + 4));
            w.Write(e.Number); w.Write((byte)1); w.Write(e.Class);
            w.Write((ushort)text.Length); w.Write(Encoding.Unicode.GetBytes(text));
            BVarChar(name); w.Write((byte)0); w.Write(1);
        }

        void Done(byte token, ushort status, ushort curCmd, long count)
        {
            w.Write(token); w.Write(status); w.Write(curCmd); w.Write(count);
        }
    }
}
