// Part of the SQL Server stand-in: one client connection speaking TDS 7.4 (PRELOGIN, LOGIN7,
// SQL batches, RPC sp_executesql and attention), with its statements run on SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves one client on its own thread: each TDS message is read whole and answered before the
    /// next is read, and every statement of the session runs on the one SQLite connection opened at
    /// login on the requested catalog's file. Unlike SQL Server, it runs only ad-hoc batches and
    /// sp_executesql, and it answers any other RPC with error 2812.
    /// </summary>
    class TdsSession
    {
        const int PacketSize = 4096;
        const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        const ushort SpExecuteSql = 10;

        readonly TcpClient client;
        readonly NetworkStream stream;
        SqliteConnection db;
        byte packetId;

        public TdsSession(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    var response = new TdsWriter();
                    switch (type)
                    {
                        case PreLogin:
                            WritePreLogin(response);
                            break;
                        case Login7:
                            Login(message, response);
                            break;
                        case SqlBatch:
                            Execute(Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), new List<Parameter>(), false, response);
                            break;
                        case Rpc:
                            ExecuteRpc(message, response);
                            break;
                        case Attention:
                            response.Done(0xFD, DoneAttention, 0, 0);
                            break;
                        default:
                            response.Error(0, "Unsupported TDS message type " + type);
                            response.Done(0xFD, DoneError, 0, 0);
                            break;
                    }
                    Send(response.ToArray());
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException)) Console.Error.WriteLine(e);
            }
            finally
            {
                db?.Dispose();
                client.Close();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadFully(header)) return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(body)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        bool ReadFully(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        void Send(byte[] data)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                // Bytes 4 and 5 carry the session id, and every connection reports the fixed id
                // 51, whereas SQL Server gives each session its own.
                packet[5] = 51;
                packet[6] = ++packetId;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < data.Length);
        }

        static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        static void WritePreLogin(TdsWriter w)
        {
            // VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT 0, MARS off.
            byte[] options = { 0x00, 0x01, 0x02, 0x04 };
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Byte(options[i]);
                w.BigEndianUShort(offset);
                w.BigEndianUShort(values[i].Length);
                offset += values[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] value in values) w.Bytes(value);
        }

        void Login(byte[] login, TdsWriter w)
        {
            int offset = BitConverter.ToUInt16(login, 68);
            int length = BitConverter.ToUInt16(login, 70);
            string database = Encoding.Unicode.GetString(login, offset, length * 2);
            string file = Program.CatalogFile(database);
            // The user name and password in the login are never checked, and an empty database
            // name fails here, whereas SQL Server authenticates the login and falls back to its
            // default database.
            if (database == "" || !File.Exists(file))
            {
                w.Error(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                w.Done(0xFD, DoneError, 0, 0);
                return;
            }

            db = new SqliteConnection("Data Source=" + file);
            db.Open();
            using (var cmd = new SqliteCommand("PRAGMA busy_timeout = 10000", db)) cmd.ExecuteNonQuery();

            var env = new TdsWriter();
            env.Byte(1);
            env.BVarChar(database);
            env.BVarChar("master");
            w.Token(0xE3, env);

            env = new TdsWriter();
            env.Byte(7);
            env.Byte(5);
            env.Bytes(TdsType.Collation);
            env.Byte(0);
            w.Token(0xE3, env);

            var ack = new TdsWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Token(0xAD, ack);
            w.Done(0xFD, 0, 0, 0);
        }

        void ExecuteRpc(byte[] message, TdsWriter w)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.BaseStream.Position = HeadersLength(message);
            int nameLength = r.ReadUInt16();
            if (nameLength != 0xFFFF || r.ReadUInt16() != SpExecuteSql)
            {
                w.Error(2812, "Only sp_executesql is supported.");
                w.Done(0xFE, DoneError, 0, 0);
                return;
            }
            r.ReadUInt16();

            var parameters = new List<Parameter>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var p = new Parameter { Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)) };
                p.Output = (r.ReadByte() & 0x01) != 0;
                p.Type = TdsType.Read(r);
                p.Value = p.Type.ReadValue(r);
                parameters.Add(p);
            }

            // parameters[0] is the statement and parameters[1] the declaration of the rest.
            bool ok = Execute((string)parameters[0].Value, parameters.Skip(2).ToList(), true, w);
            if (!ok) return;

            w.Byte(0x79);
            w.Int(0);
            int ordinal = 0;
            foreach (Parameter p in parameters)
            {
                if (p.Output)
                {
                    w.Byte(0xAC);
                    w.UShort(ordinal);
                    w.BVarChar(p.Name);
                    w.Byte(0x01);
                    w.Int(0);
                    w.UShort(0);
                    p.Type.WriteInfo(w);
                    p.Type.WriteValue(w, p.Value);
                }
                ordinal++;
            }
            w.Done(0xFE, 0, 0, 0);
        }

        /// <summary>
        /// Runs each statement of the batch, writing its rows and a DONE (or DONEINPROC) token.
        /// A failing statement ends the batch with an ERROR token; returns false then.
        /// </summary>
        bool Execute(string batch, List<Parameter> parameters, bool inProc, TdsWriter w)
        {
            List<string> statements = TSql.SplitStatements(batch);
            for (int i = 0; i < statements.Count; i++)
            {
                byte doneToken = inProc ? (byte)0xFF : (byte)0xFD;
                ushort more = (ushort)(inProc || i < statements.Count - 1 ? DoneMore : 0);
                try
                {
                    string sql = TSql.Translate(statements[i]);
                    List<string> variables;
                    string select = TSql.SplitAssignments(sql, out variables);
                    using (var cmd = new SqliteCommand(select ?? sql, db))
                    {
                        foreach (Parameter p in parameters)
                        {
                            if (Regex.IsMatch(cmd.CommandText, p.Name + @"\b"))
                                cmd.Parameters.AddWithValue(p.Name, TdsType.ToSqlite(p.Value));
                        }

                        if (select != null)
                        {
                            int rows = 0;
                            using (SqliteDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    rows++;
                                    for (int c = 0; c < variables.Count; c++)
                                    {
                                        Parameter p = parameters.First(x => string.Equals(x.Name, variables[c], StringComparison.OrdinalIgnoreCase));
                                        p.Value = reader.GetValue(c);
                                    }
                                }
                            }
                            w.Done(doneToken, (ushort)(more | DoneCount), 0xC1, rows);
                        }
                        else if (Regex.IsMatch(sql, @"^\s*select\b", RegexOptions.IgnoreCase))
                        {
                            int rows = WriteResults(cmd, w);
                            w.Done(doneToken, (ushort)(more | DoneCount), 0xC1, rows);
                        }
                        else
                        {
                            int rows = cmd.ExecuteNonQuery();
                            w.Done(doneToken, (ushort)(more | DoneCount), 0xC3, rows);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Failed: " + statements[i] + Environment.NewLine + e.Message);
                    w.Error(50000, e.Message);
                    w.Done(inProc ? (byte)0xFE : (byte)0xFD, DoneError, 0, 0);
                    // The batch stops at the first failing statement, and every error has number
                    // 50000 with SQLite's message, whereas SQL Server usually ends only the
                    // failing statement and reports its own error number.
                    return false;
                }
            }
            if (statements.Count == 0 && !inProc) w.Done(0xFD, 0, 0, 0);
            return true;
        }

        static int WriteResults(SqliteCommand cmd, TdsWriter w)
        {
            var rows = new List<object[]>();
            var columns = new List<TdsType>();
            var names = new List<string>();
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                for (int c = 0; c < reader.FieldCount; c++)
                {
                    int column = c;
                    names.Add(reader.GetName(c));
                    columns.Add(TdsType.FromDeclared(reader.GetDataTypeName(c), rows.Select(row => row[column])));
                }
            }

            w.Byte(0x81);
            w.UShort(columns.Count);
            for (int c = 0; c < columns.Count; c++)
            {
                w.Int(0);
                w.UShort(0x0001);
                columns[c].WriteInfo(w);
                w.BVarChar(names[c]);
            }
            foreach (object[] row in rows)
            {
                w.Byte(0xD1);
                for (int c = 0; c < columns.Count; c++) columns[c].WriteValue(w, row[c]);
            }
            return rows.Count;
        }

        class Parameter
        {
            public string Name;
            public bool Output;
            public TdsType Type;
            public object Value;
        }
    }
}
