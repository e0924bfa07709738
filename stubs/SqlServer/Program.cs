// Stand-in for SQL Server, which can't be had on these machines. It listens on 127.0.0.1 and
// speaks only the TDS that SqlClient sends for this project's statements (PRELOGIN without
// encryption, LOGIN7, SQL batches and sp_executesql RPC calls), answers any login, and hands each
// statement on to a SQLite database file after rewriting the T-SQL that the project uses.
// Usage: SqlServer.exe port database-file schema.sql
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        private static readonly object DbLock = new object();
        private static SQLiteConnection db;
        private const int PacketSize = 4096;

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            bool create = !File.Exists(args[1]);
            db = new SQLiteConnection("Data Source=" + args[1]);
            db.Open();
            if (create)
            {
                using (var command = new SQLiteCommand(Rewrite(File.ReadAllText(args[2])), db))
                    command.ExecuteNonQuery();
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1," + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var reply = new Writer();
                        switch (type)
                        {
                            case 0x12: PreLogin(reply); break;
                            case 0x10: Login(reply); break;
                            case 0x01: Batch(message, reply); break;
                            case 0x03: Rpc(message, reply); break;
                            case 0x06: reply.Done(0xFD, 0x20, 0, 0); break;
                            default: return;
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = ReadExactly(stream, length - 8);
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                int total = length + 8;
                byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
            stream.Flush();
        }

        private static void PreLogin(Writer reply)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then the terminator.
            byte[][] options = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.Byte((byte)i);
                reply.Byte((byte)(offset >> 8)); reply.Byte((byte)offset);
                reply.Byte(0); reply.Byte((byte)options[i].Length);
                offset += options[i].Length;
            }
            reply.Byte(0xFF);
            foreach (var option in options)
                reply.Bytes(option);
        }

        private static void Login(Writer reply)
        {
            reply.EnvChange(1, "ReleaseDB", "master");
            reply.Byte(0xE3); reply.Short(3 + Writer.Collation.Length); reply.Byte(7); reply.Byte((byte)Writer.Collation.Length); reply.Bytes(Writer.Collation); reply.Byte(0);
            reply.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            string name = "SqlServer";
            reply.Byte(0xAD); reply.Short(1 + 4 + 1 + name.Length * 2 + 4);
            reply.Byte(1); reply.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            reply.BVarChar(name); reply.Bytes(new byte[] { 11, 0, 0, 0 });
            reply.Done(0xFD, 0, 0, 0);
        }

        private static void Batch(byte[] message, Writer reply)
        {
            int start = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            Execute(sql, new List<KeyValuePair<string, object>>(), reply, 0xFD);
        }

        private static void Rpc(byte[] message, Writer reply)
        {
            var reader = new Reader(message, BitConverter.ToInt32(message, 0));
            int nameLength = reader.UShort();
            if (nameLength != 0xFFFF)
                reader.Skip(nameLength * 2);
            else
                reader.UShort();
            reader.UShort();
            var values = new List<KeyValuePair<string, object>>();
            while (reader.More)
            {
                string name = Encoding.Unicode.GetString(reader.Take(reader.Byte() * 2));
                reader.Byte();
                values.Add(new KeyValuePair<string, object>(name, reader.Value()));
            }
            Execute((string)values[0].Value, values.Skip(2).ToList(), reply, 0xFF);
            reply.Byte(0x79); reply.Int(0);
            reply.Done(0xFE, 0, 0, 0);
        }

        private static void Execute(string sql, List<KeyValuePair<string, object>> parameters, Writer reply, byte doneToken)
        {
            List<string> statements = Split(sql);
            lock (DbLock)
            {
                for (int i = 0; i < statements.Count; i++)
                {
                    bool last = i == statements.Count - 1 && doneToken == 0xFD;
                    try
                    {
                        using (var command = new SQLiteCommand(Rewrite(statements[i]), db))
                        {
                            foreach (var p in parameters)
                                command.Parameters.Add(new SQLiteParameter(p.Key, p.Value ?? DBNull.Value));
                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {
                                if (reader.FieldCount > 0)
                                    reply.Done(doneToken, (ushort)(last ? 0x10 : 0x11), 0xC1, Results(reader, reply));
                                else
                                    reply.Done(doneToken, (ushort)(last ? 0x10 : 0x11), 0, Math.Max(reader.RecordsAffected, 0));
                            }
                        }
                    }
                    catch (SQLiteException ex)
                    {
                        reply.Error(ex.Message);
                        reply.Done(doneToken, (ushort)(last ? 0x02 : 0x03), 0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Writes COLMETADATA and the ROW tokens; each column's type comes from its data.
        /// </summary>
        private static long Results(SQLiteDataReader reader, Writer reply)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var types = new Type[reader.FieldCount];
            reply.Byte(0x81); reply.Short(reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var values = rows.Select(r => r[i]).Where(v => v != null && v != DBNull.Value).ToList();
                types[i] = values.Count > 0 ? values[0].GetType() : typeof(string);
                if (types[i] == typeof(long) && (reader.GetDataTypeName(i).ToLower().Contains("bigint") || values.Any(v => Convert.ToInt64(v) > int.MaxValue || Convert.ToInt64(v) < int.MinValue)))
                    types[i] = typeof(ulong);
                if (types[i] == typeof(string) && values.Any(v => ((string)v).Length > 4000))
                    types[i] = typeof(StringBuilder);
                reply.Int(0); reply.Short(1);
                reply.TypeInfo(types[i]);
                reply.BVarChar(reader.GetName(i));
            }
            foreach (var row in rows)
            {
                reply.Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                    reply.Value(types[i], row[i]);
            }
            return rows.Count;
        }

        private static List<string> Split(string sql)
        {
            var statements = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in sql)
            {
                if (c == '\'')
                    quoted = !quoted;
                if (c == ';' && !quoted)
                {
                    statements.Add(current.ToString());
                    current.Clear();
                }
                else
                    current.Append(c);
            }
            statements.Add(current.ToString());
            return statements.Where(s => s.Trim().Length > 0).ToList();
        }

        /// <summary>
        /// Rewrites the T-SQL that the project's statements and schema use into SQLite.
        /// </summary>
        private static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\bdbo\.", string.Empty, RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\(\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\(1,\s*1\)", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            Match top = Regex.Match(sql, @"\bTOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = sql.Remove(top.Index, top.Length).TrimEnd() + " LIMIT " + top.Groups[1].Value;
            return sql;
        }
    }
}
