// Stand-in for SQL Server, which can't be had here: it listens on 127.0.0.1:1433, speaks the part of
// SQL Server's protocol (TDS 7.4, no TLS) that System.Data.SqlClient uses for GalvaDor BMS's jobs, and
// hands every statement on to one in-memory SQLite database. Only SQL batches and sp_executesql with
// nvarchar, int and datetime values are served.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    /// <summary>
    /// SQL Server 的替身：TDS 协议在前，SQLite 在后
    /// </summary>
    public static class SqlServer
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        private static SqliteConnection db;

        public static void Main(string[] args)
        {
            Start(args[0]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 打开内存数据库，执行表结构文件，然后在后台接受连接
        /// </summary>
        public static void Start(string schemaFile)
        {
            // Every Start opens a fresh in-memory SQLite database, so data starts from the schema
            // file alone and lasts only as long as the process, unlike SQL Server, which keeps its
            // databases on disk.
            db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            Run(File.ReadAllText(schemaFile), new List<SqliteParameter>(), new BinaryWriter(new MemoryStream()));
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static void Serve(TcpClient client)
        {
            using NetworkStream stream = client.GetStream();
            try
            {
                while (true)
                {
                    byte[] message = ReadMessage(stream, out byte type);
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply);
                    try
                    {
                        Execute(type, message, w);
                    }
                    catch (Exception e)
                    {
                        reply.SetLength(0);
                        WriteError(w, e.Message);
                    }
                    Send(stream, reply.ToArray());
                }
            }
            catch (IOException)
            {
                // 客户端断开连接
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(part);
                body.Write(part, 0, part.Length);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return body.ToArray();
        }

        private static void Send(Stream stream, byte[] data)
        {
            for (int offset = 0, id = 1; offset < data.Length; offset += 4088, id++)
            {
                int n = Math.Min(4088, data.Length - offset);
                byte last = (byte)(offset + n == data.Length ? 1 : 0);
                stream.Write(new byte[] { 4, last, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
                stream.Write(data, offset, n);
            }
        }

        /// <summary>
        /// PRELOGIN (0x12)、LOGIN7 (0x10)、SQL_BATCH (0x01) 或 RPC sp_executesql (0x03)
        /// </summary>
        private static void Execute(byte type, byte[] message, BinaryWriter w)
        {
            if (type == 0x12)
            {
                // VERSION and ENCRYPTION = NOT_SUP, so the client uses no TLS
                w.Write(new byte[] { 0, 0, 0x0B, 0, 6, 1, 0, 0x11, 0, 1, 0xFF, 0x10, 0, 0, 0, 0, 0, 2 });
                return;
            }
            if (type == 0x10)
            {
                // any login is taken: collation ENVCHANGE, LOGINACK (its length counts the 9 characters of "SqlServer"), DONE
                w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                w.Write(Collation);
                w.Write(new byte[] { 0, 0xAD, 10 + 2 * 9, 0, 1, 0x74, 0, 0, 4 });
                WriteName(w, "SqlServer");
                w.Write(new byte[] { 16, 0, 0, 0 });
                WriteDone(w, 0, 0, 0);
                return;
            }
            BinaryReader r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes(r.ReadInt32() - 4);
            if (type == 0x01)
            {
                Run(Encoding.Unicode.GetString(r.ReadBytes(message.Length - (int)r.BaseStream.Position)), new List<SqliteParameter>(), w);
                return;
            }
            if (type != 0x03 || r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
            {
                throw new NotSupportedException("The stand-in serves only SQL batches and sp_executesql.");
            }
            r.ReadUInt16();
            string sql = null;
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            for (int i = 0; r.BaseStream.Position < message.Length; i++)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                byte status = r.ReadByte();
                object value = ReadValue(r);
                if (i == 0)
                {
                    sql = (string)value;
                }
                else if (i > 1 && (status & 0x02) == 0)
                {
                    // 默认值（C# 的 null）不绑定，SQLite 便像 SQL Server 一样拒绝该语句
                    parameters.Add(new SqliteParameter(name, value));
                }
            }
            Run(sql, parameters, w);
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7)
            {
                r.ReadBytes(7); // max length, collation
                int length = r.ReadUInt16();
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (type != 0x26 && type != 0x6F)
            {
                throw new NotSupportedException("The stand-in serves only nvarchar, int and datetime values.");
            }
            r.ReadByte();
            if (r.ReadByte() == 0)
            {
                return DBNull.Value;
            }
            if (type == 0x26)
            {
                return r.ReadInt32();
            }
            return Epoch.AddDays(r.ReadInt32()).AddTicks((long)Math.Round(r.ReadUInt32() * 100000.0 / 3));
        }

        /// <summary>
        /// 在 SQLite 上执行语句，把结果集和影响的行数写成 TDS 令牌
        /// </summary>
        private static void Run(string sql, List<SqliteParameter> parameters, BinaryWriter w)
        {
            // All clients share this one SQLite connection, and each statement runs alone under
            // the lock, unlike SQL Server, which runs sessions side by side.
            lock (db)
            {
                using SqliteCommand cmd = db.CreateCommand();
                cmd.CommandText = Translate(sql);
                cmd.Parameters.AddRange(parameters);
                using SqliteDataReader r = cmd.ExecuteReader();
                do
                {
                    if (r.FieldCount == 0)
                    {
                        continue;
                    }
                    byte[] types = new byte[r.FieldCount];
                    w.Write((byte)0x81);
                    w.Write((ushort)r.FieldCount);
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        string declared = r.GetDataTypeName(i).ToLowerInvariant();
                        // Only three wire types are sent, chosen by the declared type's name: a
                        // name containing int gives int, one containing date gives datetime, and
                        // any other gives nvarchar of 8000. SQL Server would report each column's
                        // own type.
                        types[i] = (byte)(declared.Contains("int") ? 0x26 : declared.Contains("date") ? 0x6F : 0xE7);
                        w.Write(0);
                        w.Write((ushort)1);
                        w.Write(types[i]);
                        if (types[i] == 0xE7)
                        {
                            w.Write((ushort)8000);
                            w.Write(Collation);
                        }
                        else
                        {
                            w.Write((byte)(types[i] == 0x26 ? 4 : 8));
                        }
                        WriteName(w, r.GetName(i));
                    }
                    long rows = 0;
                    for (; r.Read(); rows++)
                    {
                        w.Write((byte)0xD1);
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            WriteValue(w, types[i], r.IsDBNull(i) ? null : types[i] == 0x6F ? r.GetDateTime(i) : r.GetValue(i));
                        }
                    }
                    WriteDone(w, 0x11, 0xC1, rows);
                }
                while (r.NextResult());
                WriteDone(w, r.RecordsAffected >= 0 ? 0x10 : 0, 0, Math.Max(r.RecordsAffected, 0));
            }
        }

        /// <summary>
        /// T-SQL 与 SQLite 的两处差别：identity 列，以及不列列名的 insert 跳过 identity 列
        /// </summary>
        private static string Translate(string sql)
        {
            // The identity seed and step are dropped here, so numbering follows SQLite's rules and
            // not the start and increment SQL Server would apply.
            sql = Regex.Replace(sql, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)", "integer", RegexOptions.IgnoreCase);
            Match insert = Regex.Match(sql, @"^\s*insert\s+into\s+(\w+)\s+values\b", RegexOptions.IgnoreCase);
            if (!insert.Success)
            {
                return sql;
            }
            Group table = insert.Groups[1];
            List<string> columns = new List<string>();
            using SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = "select name from pragma_table_info(@table) where not (pk = 1 and type = 'INTEGER' collate nocase) order by cid";
            cmd.Parameters.AddWithValue("@table", table.Value);
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                columns.Add(r.GetString(0));
            }
            return sql.Insert(table.Index + table.Length, " (" + string.Join(",", columns) + ")");
        }

        private static void WriteValue(BinaryWriter w, byte type, object value)
        {
            if (type == 0xE7)
            {
                byte[] text = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                w.Write((ushort)(text == null ? 0xFFFF : text.Length));
                w.Write(text ?? new byte[0]);
            }
            else if (value == null)
            {
                w.Write((byte)0);
            }
            else if (type == 0x26)
            {
                w.Write((byte)4);
                w.Write(Convert.ToInt32(value));
            }
            else
            {
                DateTime date = (DateTime)value;
                w.Write((byte)8);
                w.Write((date.Date - Epoch).Days);
                w.Write((uint)Math.Round(date.TimeOfDay.Ticks * 3 / 100000.0));
            }
        }

        private static void WriteError(BinaryWriter w, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * "SqlServer".Length + 1 + 4));
            // Whatever failed, the error carries number 50000, state 1 and class 16 with SQLite's
            // message, whereas SQL Server gives each kind of error its own number and wording.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteName(w, "SqlServer");
            WriteName(w, "");
            w.Write(1);
            WriteDone(w, 0x02, 0, 0);
        }

        private static void WriteName(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        private static void WriteDone(BinaryWriter w, int status, int command, long rows)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(rows);
        }
    }
}
