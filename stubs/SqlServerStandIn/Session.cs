// Stand-in for Microsoft SQL Server (which cannot run on these machines); not part of the library.
// One client connection: reads TDS messages, runs their SQL on SQLite and answers with TDS tokens.
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    sealed partial class Session : IDisposable
    {
        /// <summary>
        /// Serves one TDS client connection by running its SQL on a SQLite file rather than a SQL
        /// Server engine. It answers only the message types handled in Run. It never reads the
        /// login packet, so user, password, database name and login options have no effect.
        /// </summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private readonly StandInServer server;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly SqliteConnection db;
        private readonly MemoryStream reply = new MemoryStream();
        private readonly BinaryWriter w;
        private long lastDone = -1;
        private bool inTransaction;
        private long transactionId;
        private string bulkTable;

        public Session(StandInServer server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            stream = client.GetStream();
            w = new BinaryWriter(reply);
            db = new SqliteConnection("Data Source=" + server.File);
            db.Open();
            // Unlike SQL Server's catalogs, sysobjects and syscolumns here are temp views over
            // SQLite's own catalog. They give only a name, the SQLite rowid as id and an xtype of
            // U or V.
            Execute("create temp view if not exists sysobjects as select name collate nocase as name, rowid as id, " +
                "case type when 'table' then 'U' else 'V' end collate nocase as xtype from main.sqlite_master " +
                "where type in ('table','view') and name not like 'sqlite%';" +
                "create temp view if not exists syscolumns as select c.name as name, o.id as id from sysobjects o join pragma_table_info(o.name) c");
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] message = ReadMessage(out byte type, out byte status);
                    // SQL Server clears the whole session state on this reset bit, but this stub
                    // only rolls back an open transaction.
                    if ((status & 0x08) != 0 && inTransaction) // 连接池复用时重置连接
                        EndTransaction("rollback");
                    BinaryReader r = new BinaryReader(new MemoryStream(message));
                    if (type == 0x01 || type == 0x03 || type == 0x0E) // ALL_HEADERS
                        r.BaseStream.Position = r.ReadInt32();
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(); break;
                        case 0x01: Batch(Encoding.Unicode.GetString(r.ReadBytes(message.Length))); break;
                        case 0x03: Rpc(r); break;
                        case 0x0E: Transaction(r.ReadUInt16()); break;
                        case 0x07: Reply(false, () => BulkLoad(r)); break;
                        case 0x06: Done(0xFD, 0x20, 0, 0); break;
                    }
                    Flush();
                }
            }
            catch (Exception) { } // 连接断开：会话结束
            finally
            {
                Dispose();
            }
        }

        public void Dispose()
        {
            server.Ended(this);
            client.Dispose();
            db.Dispose();
        }

        #region 报文
        private byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            stream.ReadExactly(header);
            type = header[0];
            status = header[1];
            while (true)
            {
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(data);
                body.Write(data);
                if ((header[1] & 0x01) != 0) return body.ToArray();
                stream.ReadExactly(header);
            }
        }

        private void Flush()
        {
            byte[] data = reply.ToArray();
            byte packetId = 1;
            for (int offset = 0; ; offset += 4088) // 空应答也发一个包
            {
                int length = Math.Min(4088, data.Length - offset);
                bool last = offset + length >= data.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 4;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet);
                if (last) break;
            }
            reply.SetLength(0);
            lastDone = -1;
        }
        #endregion

        #region 登录与事务
        /// <summary>
        /// Unlike SQL Server, which offers encryption, this stub answers that encryption is not
        /// supported, so the login and every later packet travel unencrypted.
        /// </summary>
        private void PreLogin()
        {
            // VERSION, ENCRYPTION = 2 (不支持), INSTOPT, MARS
            w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF, 16, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
        }

        /// <summary>
        /// Any login is accepted without being read, whereas SQL Server rejects a wrong password or
        /// an unknown database.
        /// </summary>
        private void Login()
        {
            const string program = "SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + program.Length * 2));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0, 0, 4 });
            BVarChar(program);
            w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
            EnvChange(7, Collation, Array.Empty<byte>());
            Done(0xFD, 0, 0, 0);
        }

        private void Transaction(ushort request)
        {
            Reply(false, () =>
            {
                if (request == 5)
                {
                    Execute("begin");
                    inTransaction = true;
                    EnvChange(8, BitConverter.GetBytes(++transactionId), Array.Empty<byte>());
                }
                else if (request == 7 || request == 8)
                {
                    EndTransaction(request == 7 ? "commit" : "rollback");
                    EnvChange((byte)(request == 7 ? 9 : 10), Array.Empty<byte>(), BitConverter.GetBytes(transactionId));
                }
                return 0;
            });
        }

        private void EndTransaction(string sql)
        {
            inTransaction = false;
            Execute(sql);
        }
        #endregion

        #region 请求
        private void Batch(string text)
        {
            Reply(false, () =>
            {
                Match bulk = Regex.Match(text, @"^\s*insert\s+bulk\s+(.+?)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (text.Contains("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase))
                    BulkMetadata(Regex.Match(text, @"select \* from (.+?) SET FMTONLY OFF", RegexOptions.IgnoreCase).Groups[1].Value);
                else if (bulk.Success)
                    bulkTable = bulk.Groups[1].Value;
                else if (!Procedure.TryDefine(text, server.Procedures))
                    return Run(Sql.Split(text), new Dictionary<string, object>(), 0xFD);
                return 0;
            });
        }

        private void Rpc(BinaryReader r)
        {
            Reply(true, () =>
            {
                ushort nameLength = r.ReadUInt16();
                string name = null;
                if (nameLength == 0xFFFF)
                    r.ReadUInt16(); // ProcID 10: sp_executesql
                else
                    name = Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
                r.ReadUInt16();
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string parameterName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    r.ReadByte();
                    parameters.Add(new KeyValuePair<string, object>(parameterName, ReadValue(r, ReadType(r))));
                }
                if (parameters.Count > 2100)
                    throw new InvalidOperationException("The incoming request has too many parameters. The server supports a maximum of 2100 parameters.");
                Dictionary<string, object> args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (name == null)
                {
                    foreach (KeyValuePair<string, object> p in parameters.Skip(2))
                    {
                        if (args.ContainsKey(p.Key)) // SQL Server 拒绝重复声明的参数
                            throw new InvalidOperationException("The variable name '" + p.Key + "' has already been declared. Variable names must be unique within a query batch or stored procedure.");
                        args[p.Key] = p.Value;
                    }
                    return Run(Sql.Split((string)parameters[0].Value), args, 0xFF);
                }
                if (!server.Procedures.TryGetValue(Sql.BareName(name), out Procedure procedure))
                    throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
                foreach (string p in procedure.Parameters) args[p] = DBNull.Value;
                foreach (KeyValuePair<string, object> p in parameters) args[p.Key] = p.Value;
                return Run(procedure.Statements, args, 0xFF);
            });
        }

        /// <summary>执行一个请求并以 DONE（RPC 时先 RETURNSTATUS 再 DONEPROC）结束应答；出错时回 ERROR</summary>
        private void Reply(bool rpc, Func<int> body)
        {
            int status = 0;
            bool failed = false;
            try
            {
                status = body();
            }
            catch (Exception e) when (e is not IOException)
            {
                // Every failure goes out as error 50000, severity 16, state 1, with only the
                // exception message changing. SQL Server gives each kind of error its own number.
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + e.Message.Length * 2));
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)e.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(e.Message));
                w.Write((byte)0);
                w.Write((byte)0);
                w.Write(1);
                failed = true;
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(status);
                Done(0xFE, (ushort)(failed ? 2 : 0), 0, 0);
            }
            else if (failed || lastDone < 0)
                Done(0xFD, (ushort)(failed ? 2 : 0), 0, 0);
            else
                reply.GetBuffer()[lastDone] &= 0xFE; // 最后一个 DONE 不带 MORE
        }

        /// <summary>逐句执行，返回 return 语句的值</summary>
        private int Run(IEnumerable<string> statements, Dictionary<string, object> args, byte doneToken)
        {
            foreach (string statement in statements)
            {
                Match ret = Regex.Match(statement, @"^\s*return\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (ret.Success)
                    return ret.Groups[1].Value.Trim().Length == 0 ? 0 : Convert.ToInt32(Query("select " + Sql.Translate(ret.Groups[1].Value), args, doneToken, false));
                string sql = Sql.Translate(statement);
                if (sql != null)
                    Query(sql, args, doneToken, true);
            }
            return 0;
        }

        /// <summary>执行一条 SQLite 语句；send 时把结果集和 DONE 写入应答，否则返回第一个值</summary>
        private object Query(string sql, Dictionary<string, object> args, byte doneToken, bool send)
        {
            using SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = sql;
            foreach (KeyValuePair<string, object> arg in args) cmd.Parameters.AddWithValue(arg.Key, Sql.ToSqlite(arg.Value));
            using SqliteDataReader r = cmd.ExecuteReader();
            bool hadResult = false;
            do
            {
                if (r.FieldCount == 0) continue;
                hadResult = true;
                string[] declared = Enumerable.Range(0, r.FieldCount).Select(i => DeclaredType(r, i)).ToArray();
                List<object[]> rows = new List<object[]>();
                while (r.Read())
                {
                    object[] row = new object[r.FieldCount];
                    r.GetValues(row);
                    rows.Add(row);
                }
                if (!send) return rows.Count == 0 ? DBNull.Value : rows[0][0];
                Column[] columns = Enumerable.Range(0, r.FieldCount).Select(i => Column.Of(r.GetName(i), declared[i], rows.Select(row => row[i]))).ToArray();
                Result(columns, rows, doneToken);
            } while (r.NextResult());
            if (Regex.IsMatch(sql, @"^\s*(insert|update|delete)\b", RegexOptions.IgnoreCase))
                Done(doneToken, 0x11, 0xC3, r.RecordsAffected);
            else if (!hadResult)
                Done(doneToken, 0x01, 0, 0);
            return null;
        }
        #endregion

        /// <summary>列声明的类型；decimal 的精度和小数位只有 PRAGMA table_info 保留</summary>
        private string DeclaredType(SqliteDataReader r, int i)
        {
            string type;
            try { type = r.GetDataTypeName(i); } catch (InvalidOperationException) { return ""; }
            if (!Regex.IsMatch(type, "dec|num", RegexOptions.IgnoreCase)) return type;
            System.Data.DataRow info = r.GetSchemaTable().Rows[i];
            using SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = "select type from pragma_table_info(@t) where name = @c collate nocase";
            cmd.Parameters.AddWithValue("@t", info["BaseTableName"]);
            cmd.Parameters.AddWithValue("@c", info["BaseColumnName"]);
            return cmd.ExecuteScalar() as string ?? type;
        }

        #region 批量复制
        /// <summary>SqlBulkCopy 的首个批次：@@trancount、表的列描述（无行）、每列的排序规则</summary>
        private void BulkMetadata(string table)
        {
            List<Column> columns = new List<Column>();
            using (SqliteCommand cmd = db.CreateCommand())
            {
                cmd.CommandText = "select name, type, pk from pragma_table_info(@t)";
                cmd.Parameters.AddWithValue("@t", Sql.BareName(table));
                using SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    Column column = Column.Of(r.GetString(0), r.GetString(1), Array.Empty<object>());
                    column.Identity = r.GetInt64(2) > 0 && r.GetString(1).Equals("integer", StringComparison.OrdinalIgnoreCase);
                    columns.Add(column);
                }
            }
            if (columns.Count == 0) throw new InvalidOperationException("Invalid object name '" + table + "'.");
            Result(new[] { Column.Of("", "int", Array.Empty<object>()) }, new List<object[]> { new object[] { inTransaction ? 1 : 0 } }, 0xFD);
            Result(columns.ToArray(), new List<object[]>(), 0xFD);
            Column[] collations = { Column.Of("colid", "int", Array.Empty<object>()), Column.Of("name", "nvarchar", Array.Empty<object>()),
                Column.Of("tds_collation", "varbinary", Array.Empty<object>()), Column.Of("collation_name", "nvarchar", Array.Empty<object>()) };
            Result(collations, columns.Select((c, i) => c.Type == 0xE7
                ? new object[] { i + 1, c.Name, Collation, "SQL_Latin1_General_CP1_CI_AS" }
                : new object[] { i + 1, c.Name, DBNull.Value, DBNull.Value }).ToList(), 0xFD);
        }

        /// <summary>批量装载报文：客户端的 COLMETADATA、ROW 若干、DONE</summary>
        private int BulkLoad(BinaryReader r)
        {
            r.ReadByte();
            Column[] columns = new Column[r.ReadUInt16()];
            for (int i = 0; i < columns.Length; i++)
            {
                r.ReadUInt32();
                r.ReadUInt16();
                columns[i] = ReadType(r);
                columns[i].Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            }
            using SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = "insert into " + bulkTable + " (" + string.Join(",", columns.Select(c => "[" + c.Name + "]")) + ") values ("
                + string.Join(",", columns.Select((c, i) => "@p" + i)) + ")";
            bool ownTransaction = !inTransaction;
            if (ownTransaction) Execute("begin");
            int count = 0;
            try
            {
                while (r.ReadByte() == 0xD1)
                {
                    cmd.Parameters.Clear();
                    for (int i = 0; i < columns.Length; i++) cmd.Parameters.AddWithValue("@p" + i, Sql.ToSqlite(ReadValue(r, columns[i])));
                    count += cmd.ExecuteNonQuery();
                }
                if (ownTransaction) Execute("commit");
            }
            catch
            {
                if (ownTransaction) Execute("rollback");
                throw;
            }
            Done(0xFD, 0x10, 0, count);
            return 0;
        }
        #endregion

        private void Execute(string sql)
        {
            using SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }
}
