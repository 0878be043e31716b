// Part of the SQL Server stand-in (see Program.cs): one client connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.SqlServer
{
    public class Session
    {
        const ushort SpExecuteSql = 10;

        readonly TdsStream tds;
        readonly Database db;
        long transactionId;
        string bulkTable;

        public Session(NetworkStream stream, string folder)
        {
            tds = new TdsStream(stream);
            db = new Database(folder);
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] payload;
                while (tds.ReadMessage(out type, out payload))
                {
                    TokenWriter reply = new TokenWriter();
                    switch (type)
                    {
                        case TdsStream.PreLogin:
                            tds.WriteMessage(TdsStream.Reply, PreLoginReply());
                            continue;
                        // This stub accepts any Login7 with no check of user or password, and
                        // always reports the database as davp, moved from master. SQL Server
                        // authenticates the login and switches to the database it asks for.
                        case TdsStream.Login7:
                            reply.EnvChange(1, "davp", "master");
                            reply.EnvChange(7, TokenWriter.Collation, new byte[0]);
                            reply.LoginAck();
                            reply.EnvChange(4, "4096", "4096");
                            reply.DoneToken(TokenWriter.Done, 0, 0);
                            break;
                        case TdsStream.SqlBatch:
                            Batch(Encoding.Unicode.GetString(payload, HeadersLength(payload), payload.Length - HeadersLength(payload)), reply);
                            break;
                        case TdsStream.Rpc:
                            Rpc(payload, reply);
                            break;
                        case TdsStream.TransactionManager:
                            Transaction(payload, reply);
                            break;
                        case TdsStream.BulkLoad:
                            Bulk(payload, reply);
                            break;
                        case TdsStream.Attention:
                            // SqlBulkCopy cancels what may still be pending once its rows are in.
                            reply.DoneToken(TokenWriter.Done, TokenWriter.DoneAttention, 0);
                            break;
                        default:
                            reply.Error("Unsupported TDS message " + type);
                            reply.DoneToken(TokenWriter.Done, TokenWriter.DoneError, 0);
                            break;
                    }
                    tds.WriteMessage(TdsStream.Reply, reply.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                db.Rollback();
                db.Dispose();
            }
        }

        /// <summary>Version 15.0, no encryption, no MARS.</summary>
        static byte[] PreLoginReply()
        {
            return new byte[]
            {
                0x00, 0, 21, 0, 6,
                0x01, 0, 27, 0, 1,
                0x02, 0, 28, 0, 1,
                0x04, 0, 29, 0, 1,
                0xFF,
                15, 0, 0x07, 0xD0, 0, 0,
                0x02,
                0x00,
                0x00
            };
        }

        static int HeadersLength(byte[] payload)
        {
            return BitConverter.ToInt32(payload, 0);
        }

        void Batch(string sql, TokenWriter reply)
        {
            Console.WriteLine("batch: " + Regex.Replace(sql, @"\s+", " ").Trim());
            Match bulkQuery = Regex.Match(sql, @"^\s*select @@trancount; SET FMTONLY ON select \* from (?<t>.+?) SET FMTONLY OFF ", RegexOptions.IgnoreCase);
            Match insertBulk = Regex.Match(sql, @"^\s*insert bulk (?<t>.+?) \(", RegexOptions.IgnoreCase);
            try
            {
                List<StatementResult> results;
                if (bulkQuery.Success)
                {
                    results = BulkMetadata(bulkQuery.Groups["t"].Value);
                }
                else if (insertBulk.Success)
                {
                    // Only the table name of INSERT BULK is kept, and its column list and options
                    // go unchecked, unlike SQL Server. The rows of the next BulkLoad message go
                    // into this table.
                    bulkTable = insertBulk.Groups["t"].Value;
                    results = new List<StatementResult>();
                }
                else
                {
                    results = db.Execute(sql, new Dictionary<string, object>());
                }
                WriteResults(results, reply, TokenWriter.Done);
                if (results.Count == 0)
                    reply.DoneToken(TokenWriter.Done, 0, 0);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                reply.Error(e.Message);
                reply.DoneToken(TokenWriter.Done, TokenWriter.DoneError, 0);
            }
        }

        /// <summary>
        /// What SqlBulkCopy asks first: the transaction count, the table's columns with no rows,
        /// and one collation row per column.
        /// </summary>
        List<StatementResult> BulkMetadata(string table)
        {
            StatementResult count = new StatementResult { IsQuery = true };
            count.Names.Add("");
            count.Types.Add(typeof(int));
            count.Rows.Add(new object[] { transactionId != 0 ? 1 : 0 });

            StatementResult columns = db.TableColumns(table);

            StatementResult collations = new StatementResult { IsQuery = true };
            collations.Names.AddRange(new[] { "colid", "name", "tds_collation", "collation_name" });
            collations.Types.AddRange(new[] { typeof(int), typeof(string), typeof(byte[]), typeof(string) });
            for (int i = 0; i < columns.Names.Count; i++)
                collations.Rows.Add(new object[] { i + 1, columns.Names[i], null, null });
            return new List<StatementResult> { count, columns, collations };
        }

        void WriteResults(List<StatementResult> results, TokenWriter reply, byte doneToken)
        {
            for (int r = 0; r < results.Count; r++)
            {
                StatementResult result = results[r];
                ushort more = r < results.Count - 1 || doneToken == TokenWriter.DoneInProc ? TokenWriter.DoneMore : (ushort)0;
                if (result.IsQuery)
                {
                    List<TdsType> types = new List<TdsType>();
                    for (int i = 0; i < result.Types.Count; i++)
                    {
                        int longest = result.Rows.Select(row => Length(row[i])).DefaultIfEmpty(0).Max();
                        types.Add(TdsType.For(result.Types[i], longest));
                    }
                    reply.ColMetaData(result.Names, types, result.Identity);
                    foreach (object[] row in result.Rows)
                        reply.Row(row, types);
                    reply.DoneToken(doneToken, (ushort)(more | TokenWriter.DoneCount), result.Rows.Count);
                }
                else
                {
                    reply.DoneToken(doneToken, (ushort)(more | TokenWriter.DoneCount), result.RowsAffected, false);
                }
            }
        }

        static int Length(object value)
        {
            if (value is byte[])
                return ((byte[])value).Length;
            return value is string ? ((string)value).Length : 0;
        }

        void Rpc(byte[] payload, TokenWriter reply)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(payload, HeadersLength(payload), payload.Length - HeadersLength(payload)));
            // Only procedure ID 10, sp_executesql, runs here. Any other procedure, or one called
            // by name, gets an error, whereas SQL Server runs it.
            bool executeSql = r.ReadUInt16() == 0xFFFF && r.ReadUInt16() == SpExecuteSql;
            r.ReadUInt16();

            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            try
            {
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string name = ValueReader.BVarChar(r);
                    r.ReadByte();
                    TdsType type = ValueReader.ReadType(r);
                    values.Add(new KeyValuePair<string, object>(name, ValueReader.ReadValue(r, type)));
                }
                if (!executeSql || values.Count == 0)
                    throw new NotSupportedException("Only sp_executesql is served here.");

                Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> value in values.Skip(2))
                    parameters[value.Key.StartsWith("@") ? value.Key : "@" + value.Key] = value.Value;
                string sql = (string)values[0].Value;
                Console.WriteLine("rpc: " + Regex.Replace(sql, @"\s+", " ").Trim() + " | " + string.Join(", ", parameters.Select(p => p.Key + "=" + (p.Value ?? "NULL"))));
                WriteResults(db.Execute(sql, parameters), reply, TokenWriter.DoneInProc);
                reply.ReturnStatus(0);
                reply.DoneToken(TokenWriter.DoneProc, 0, 0);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                reply.Error(e.Message);
                reply.DoneToken(TokenWriter.DoneProc, TokenWriter.DoneError, 0);
            }
        }

        void Transaction(byte[] payload, TokenWriter reply)
        {
            ushort request = BitConverter.ToUInt16(payload, HeadersLength(payload));
            byte[] none = new byte[0];
            try
            {
                switch (request)
                {
                    // Only begin (5), commit (7) and rollback (8) are served. The other
                    // transaction manager requests, such as a save point, fail here, though SQL
                    // Server handles them.
                    case 5:
                        db.Begin();
                        transactionId++;
                        reply.EnvChange(8, BitConverter.GetBytes(transactionId), none);
                        break;
                    case 7:
                        db.Commit();
                        reply.EnvChange(9, none, BitConverter.GetBytes(transactionId));
                        break;
                    case 8:
                        db.Rollback();
                        reply.EnvChange(10, none, BitConverter.GetBytes(transactionId));
                        break;
                    default:
                        throw new NotSupportedException("Transaction request " + request + " is not supported here.");
                }
                Console.WriteLine("transaction request " + request);
                reply.DoneToken(TokenWriter.Done, 0, 0);
            }
            catch (Exception e)
            {
                reply.Error(e.Message);
                reply.DoneToken(TokenWriter.Done, TokenWriter.DoneError, 0);
            }
        }

        /// <summary>The rows of an INSERT BULK: column metadata, ROW tokens, then DONE.</summary>
        void Bulk(byte[] payload, TokenWriter reply)
        {
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(payload));
                if (r.ReadByte() != 0x81)
                    throw new InvalidDataException("Bulk load without column metadata.");
                List<string> names = new List<string>();
                List<TdsType> types = new List<TdsType>();
                for (int i = r.ReadUInt16(); i > 0; i--)
                {
                    r.ReadUInt32();
                    r.ReadUInt16();
                    TdsType type = ValueReader.ReadType(r);
                    types.Add(type);
                    names.Add(ValueReader.BVarChar(r));
                }
                List<object[]> rows = new List<object[]>();
                while (r.ReadByte() == 0xD1)
                    rows.Add(types.Select(t => ValueReader.ReadValue(r, t)).ToArray());
                int count = db.Insert(bulkTable, names, rows);
                Console.WriteLine("bulk: " + count + " rows into " + bulkTable);
                reply.DoneToken(TokenWriter.Done, TokenWriter.DoneCount, count, false);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                reply.Error(e.Message);
                reply.DoneToken(TokenWriter.Done, TokenWriter.DoneError, 0);
            }
        }
    }
}
