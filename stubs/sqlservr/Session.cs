// Part of the SQL Server stand-in: one TDS client connection, answered in clear, its SQL run by
// SQLite. Only what SELVOTRA's installer and the bcp stand-in send is understood.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Sqlservr {
    internal class Session {
        private static readonly string dataFolder = Path.Combine(
            Path.GetDirectoryName(typeof(Session).Assembly.Location), "Data");

        private Stream stream;
        private SqliteConnection db;
        private string database;

        public Session(Stream stream) {
            this.stream = stream;
        }

        public void Serve() {
            // Any failure outside Execute ends the session with no error token, so a LOGIN7 naming
            // a database with no file just drops the connection, where SQL Server answers a failed
            // login with an error first.
            try {
                byte type;
                byte[] request;
                while((request = Read(out type)) != null) {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                    if(type == 0x12) {
                        // PRELOGIN: VERSION, and ENCRYPTION 0x02 (not supported), so all goes in clear.
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 2 });
                    } else if(type == 0x10) {
                        // LOGIN7: the database name's offset and length stand at 68 and 70.
                        ChangeDatabase(w, Unicode(request, BitConverter.ToUInt16(request, 68), BitConverter.ToUInt16(request, 70)));
                        EnvChange(w, 7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
                        // LOGINACK goes out for every login: no user name, password or
                        // integrated-security data is checked, unlike SQL Server, which
                        // authenticates the login first.
                        byte[] name = BVarChar("sqlservr");
                        w.Write((byte)0xAD);
                        w.Write((ushort)(9 + name.Length));
                        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                        w.Write(name);
                        w.Write(new byte[] { 10, 0, 0, 0 });
                        Done(w, 0, 0);
                    } else if(type == 0x01) {
                        // SQL batch after ALL_HEADERS, whose first 4 bytes give its length.
                        int start = BitConverter.ToInt32(request, 0);
                        Execute(w, Unicode(request, start, (request.Length - start) / 2), new Dictionary<string, object>());
                    } else if(type == 0x03) {
                        Rpc(w, request);
                    }
                    Send(w);
                }
            } catch(Exception) {
                // The client has gone, or its login named no database here.
            } finally {
                stream.Dispose();
                if(db != null) {
                    db.Dispose();
                }
            }
        }

        /// <summary>
        /// sp_executesql by ProcID: @stmt, @params, then the values, all NVARCHAR.
        /// </summary>
        private void Rpc(BinaryWriter w, byte[] request) {
            int pos = BitConverter.ToInt32(request, 0);
            pos += BitConverter.ToUInt16(request, pos) == 0xFFFF ? 6 : 4 + 2 * BitConverter.ToUInt16(request, pos);
            string sql = null;
            Dictionary<string, object> args = new Dictionary<string, object>();
            for(int i = 0; pos < request.Length; i++) {
                string name = Unicode(request, pos + 1, request[pos]);
                // Name, status flags, type 0xE7, maximum length and collation.
                pos += 1 + 2 * request[pos] + 1 + 1 + 2 + 5;
                int length = BitConverter.ToUInt16(request, pos);
                pos += 2;
                object value = length == 0xFFFF ? (object)DBNull.Value : Unicode(request, pos, length / 2);
                pos += length == 0xFFFF ? 0 : length;
                // Parameter 1, @params, is skipped, so declared types are ignored and every value
                // is bound as text or NULL, unlike SQL Server, which binds each value by its
                // declared type.
                if(i == 0) {
                    sql = (string)value;
                } else if(i > 1) {
                    args[name] = value;
                }
            }
            Execute(w, sql, args);
        }

        private void Execute(BinaryWriter w, string sql, Dictionary<string, object> args) {
            try {
                // USE is taken only as a batch of its own; SQL Server also accepts it among other
                // statements.
                Match use = Regex.Match(sql, @"^\s*use\s+\[?([^\]\s;]+)\]?[\s;]*$", RegexOptions.IgnoreCase);
                if(use.Success) {
                    ChangeDatabase(w, use.Groups[1].Value);
                    Done(w, 0, 0);
                    return;
                }
                // SQLite has no schemas: "master.dbo.sysdatabases" and "dbo.Version" lose their prefix.
                sql = Regex.Replace(sql, @"(\[?\w+\]?\.)?\[?dbo\]?\.", "", RegexOptions.IgnoreCase);
                using(SqliteCommand command = new SqliteCommand(sql, db)) {
                    foreach(KeyValuePair<string, object> arg in args) {
                        command.Parameters.AddWithValue(arg.Key, arg.Value);
                    }
                    using(SqliteDataReader reader = command.ExecuteReader()) {
                        do {
                            if(reader.FieldCount > 0) {
                                Results(w, reader);
                            }
                        } while(reader.NextResult());
                        Done(w, 0x10, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            } catch(Exception ex) {
                // ERROR token: number, state, class 16, message, server and procedure names, line.
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + 2 * ex.Message.Length));
                // Each failed statement is reported as error 50000, state 1, class 16 with the
                // exception's text, while SQL Server gives each error its own number.
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((ushort)ex.Message.Length);
                w.Write(ex.Message.ToCharArray());
                w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
                Done(w, 2, 0);
            }
        }

        private void ChangeDatabase(BinaryWriter w, string name) {
            string old = database ?? "";
            Use(name);
            EnvChange(w, 1, BVarChar(database), BVarChar(old));
        }

        /// <summary>
        /// Opens Data/name.db, found without regard to case; master needs no file. Its temporary
        /// table sysdatabases lists the database files.
        /// </summary>
        private void Use(string name) {
            string[] files = Directory.Exists(dataFolder) ? Directory.GetFiles(dataFolder, "*.db") : new string[0];
            string file = files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
            if(file == null && !name.Equals("master", StringComparison.OrdinalIgnoreCase)) {
                throw new Exception(string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
            }
            // master is an in-memory SQLite database, so tables made in it are lost on the next
            // USE or at disconnect, unlike SQL Server's master.
            SqliteConnection next = new SqliteConnection("Data Source=" + (file ?? ":memory:"));
            next.Open();
            // sysdatabases lists only the .db files found, so master is absent unless a master.db
            // exists, while SQL Server's lists master and the other system databases.
            using(SqliteCommand command = new SqliteCommand("CREATE TEMP TABLE sysdatabases(name text COLLATE NOCASE)", next)) {
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO sysdatabases VALUES (@name)";
                foreach(string f in files) {
                    command.Parameters.AddWithValue("@name", Path.GetFileNameWithoutExtension(f));
                    command.ExecuteNonQuery();
                    command.Parameters.Clear();
                }
            }
            if(db != null) {
                db.Dispose();
            }
            db = next;
            database = file == null ? name : Path.GetFileNameWithoutExtension(file);
        }

        /// <summary>
        /// Each column is typed after its first value that is not NULL: int, bigint, float, else
        /// nvarchar.
        /// </summary>
        private static void Results(BinaryWriter w, SqliteDataReader reader) {
            List<object[]> rows = new List<object[]>();
            while(reader.Read()) {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            byte[] sizes = new byte[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)sizes.Length);
            for(int i = 0; i < sizes.Length; i++) {
                object first = rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull));
                sizes[i] = (byte)(first is int ? 4 : first is long ? 8 : first is double ? 0x6D : 0xE7);
                // User type, then flags: nullable.
                w.Write(0);
                w.Write((ushort)1);
                if(sizes[i] == 0xE7) {
                    w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                } else {
                    w.Write(sizes[i] == 0x6D ? new byte[] { 0x6D, 8 } : new byte[] { 0x26, sizes[i] });
                }
                w.Write(BVarChar(reader.GetName(i)));
            }
            foreach(object[] row in rows) {
                w.Write((byte)0xD1);
                for(int i = 0; i < sizes.Length; i++) {
                    if(sizes[i] == 0xE7) {
                        string text = row[i] is DBNull ? null : Convert.ToString(row[i]);
                        w.Write((ushort)(text == null ? 0xFFFF : 2 * text.Length));
                        w.Write((text ?? "").ToCharArray());
                    } else if(row[i] is DBNull) {
                        w.Write((byte)0);
                    } else {
                        w.Write(sizes[i] == 0x6D ? (byte)8 : sizes[i]);
                        if(sizes[i] == 4) {
                            w.Write(Convert.ToInt32(row[i]));
                        } else if(sizes[i] == 8) {
                            w.Write(Convert.ToInt64(row[i]));
                        } else {
                            w.Write(Convert.ToDouble(row[i]));
                        }
                    }
                }
            }
            Done(w, 0x11, rows.Count);
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue) {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        private static void Done(BinaryWriter w, int status, long count) {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static byte[] BVarChar(string text) {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        private static string Unicode(byte[] data, int offset, int chars) {
            return Encoding.Unicode.GetString(data, offset, 2 * chars);
        }

        /// <summary>
        /// Reads one message, joining its packets up to the one marked last; null at the end.
        /// </summary>
        private byte[] Read(out byte type) {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do {
                if(!Fill(header)) {
                    return null;
                }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if(!Fill(body)) {
                    return null;
                }
                message.Write(body, 0, body.Length);
            } while((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        private bool Fill(byte[] buffer) {
            for(int read = 0, n; read < buffer.Length; read += n) {
                if((n = stream.Read(buffer, read, buffer.Length - read)) <= 0) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends the reply as packets of type 0x04 of at most 4096 bytes.
        /// </summary>
        private void Send(BinaryWriter w) {
            byte[] data = ((MemoryStream)w.BaseStream).ToArray();
            int offset = 0;
            do {
                int size = Math.Min(4088, data.Length - offset);
                byte last = (byte)(offset + size == data.Length ? 1 : 0);
                stream.Write(new byte[] { 4, last, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0 }, 0, 8);
                stream.Write(data, offset, size);
                offset += size;
            } while(offset < data.Length);
        }
    }
}
