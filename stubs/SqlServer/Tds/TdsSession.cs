// Part of the SQL Server stand-in: one client connection. Answers PRELOGIN (no encryption),
// LOGIN7, SQL batches, RPC requests, transaction-manager requests and attention, one at a time
// under the server's lock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using SqlServer.Engine;

namespace SqlServer.Tds
{
    public sealed class TdsSession
    {
        private readonly SqlServerStandIn _server;
        private readonly TcpClient _client;
        private readonly TdsStream _stream;
        private Database _database;
        private string _loginDatabase;
        private string _user;
        private Engine.Transaction _transaction;

        public TdsSession(SqlServerStandIn server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = new TdsStream(client.GetStream());
        }

        public void Run()
        {
            try
            {
                TdsMessage message;
                while ((message = _stream.Read()) != null)
                {
                    var reply = new TokenWriter();
                    lock (_server.Lock)
                    {
                        Engine.Transaction.Current = _transaction;
                        try
                        {
                            // A reset here only restores the login database and acknowledges it;
                            // the open transaction and any other session state are kept even for
                            // status 0x08, whereas SQL Server clears session state on a reset and
                            // keeps the transaction only for 0x10.
                            if (message.ResetConnection && _database != null)
                            {
                                _database = _server.Catalog.Get(_loginDatabase) ?? _database;
                                reply.EnvChangeBinary(18, new byte[0], new byte[0]);
                            }
                            try
                            {
                                Handle(message, reply);
                            }
                            catch (Exception ex)
                            {
                                // A request the stand-in cannot read: answer an error, keep the connection.
                                var e = AsSqlError(ex);
                                reply.Message(true, e.Number, 1, e.Severity, e.Message, null);
                                reply.Done(StatusBits(TokenWriter.DoneError), 0, 0);
                            }
                        }
                        finally
                        {
                            Engine.Transaction.Current = null;
                            _server.Saved();
                        }
                    }
                    if (!reply.IsEmpty) _stream.Write(TdsStream.Reply, reply.ToArray());
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException || ex is SocketException)
            {
            }
            finally
            {
                lock (_server.Lock)
                {
                    if (_transaction != null)
                    {
                        _transaction.Rollback();
                        _server.Saved();
                    }
                }
                _client.Close();
            }
        }

        private void Handle(TdsMessage message, TokenWriter reply)
        {
            switch (message.Type)
            {
                case 0x12: PreLogin(reply); break;
                case 0x10: Login(message.Payload, reply); break;
                case 0x01: Batch(message.Payload, reply); break;
                case 0x03: Rpc(message.Payload, reply); break;
                case 0x0E: TransactionManager(message.Payload, reply); break;
                case 0x06: reply.Done(TokenWriter.DoneAttention, 0, 0); break;
                default:
                    reply.Message(true, 40000, 1, 20, "TDS message type 0x" + message.Type.ToString("X2") + " is not served by the SQL Server stand-in.", null);
                    reply.Done(TokenWriter.DoneError, 0, 0);
                    break;
            }
        }

        /// <summary>
        /// PRELOGIN reports encryption as not supported and MARS as off, so the login and all later
        /// traffic travel unencrypted; a real SQL Server can negotiate TLS here and can serve MARS.
        /// </summary>
        private static void PreLogin(TokenWriter reply)
        {
            // VERSION 12.0.2000, ENCRYPTION = not supported, INSTOPT, THREADID, MARS off.
            var options = new List<KeyValuePair<byte, byte[]>>
            {
                new KeyValuePair<byte, byte[]>(0x00, new byte[] { 12, 0, 0x07, 0xD0, 0, 0 }),
                new KeyValuePair<byte, byte[]>(0x01, new byte[] { 0x02 }),
                new KeyValuePair<byte, byte[]>(0x02, new byte[] { 0x00 }),
                new KeyValuePair<byte, byte[]>(0x03, new byte[] { 0, 0, 0, 0 }),
                new KeyValuePair<byte, byte[]>(0x04, new byte[] { 0x00 }),
            };
            int offset = options.Count * 5 + 1;
            var head = new List<byte>();
            var data = new List<byte>();
            foreach (var o in options)
            {
                head.Add(o.Key);
                head.Add((byte)(offset >> 8)); head.Add((byte)offset);
                head.Add((byte)(o.Value.Length >> 8)); head.Add((byte)o.Value.Length);
                data.AddRange(o.Value);
                offset += o.Value.Length;
            }
            head.Add(0xFF);
            reply.Raw(head.Concat(data).ToArray());
        }

        private void Login(byte[] payload, TokenWriter reply)
        {
            var r = new TdsReader(payload);
            string Field(int at)
            {
                r.Position = at;
                int offset = r.UShort(), length = r.UShort();
                r.Position = offset;
                return r.Unicode(length);
            }
            // Only the user name and database are read from the LOGIN7 record; the password is
            // never checked, so any login to an existing database succeeds, while SQL Server
            // authenticates it.
            _user = Field(36 + 4);
            var databaseName = Field(36 + 32);
            if (string.IsNullOrEmpty(databaseName)) databaseName = "master";
            var database = _server.Catalog.Get(databaseName);
            if (database == null)
            {
                reply.Message(true, 4060, 1, 11, "Cannot open database \"" + databaseName + "\" requested by the login. The login failed.", null);
                reply.Message(true, 18456, 1, 14, "Login failed for user '" + _user + "'.", null);
                reply.Done(TokenWriter.DoneError, 0, 0);
                return;
            }
            _database = database;
            _loginDatabase = database.Name;
            reply.EnvChange(1, database.Name, "master");
            reply.EnvChangeBinary(7, TokenWriter.Collation, new byte[0]);
            reply.EnvChange(2, "us_english", "");
            reply.LoginAck();
            // The packet size is always reported as 4096, whatever the client asked for in its
            // login; SQL Server normally grants the requested size.
            reply.EnvChange(4, "4096", "4096");
            reply.Done(0, 0, 0);
        }

        private Call NewCall()
        {
            return new Call { Catalog = _server.Catalog, Registry = _server.Registry, Database = _database, User = _user };
        }

        private void Batch(byte[] payload, TokenWriter reply)
        {
            var r = new TdsReader(payload);
            r.AllHeaders();
            var text = r.Unicode((payload.Length - r.Position) / 2);
            var call = NewCall();
            call.Text = text;
            try
            {
                RunStatement(call);
                WriteResults(call, reply, false);
                reply.Done(StatusBits(0), TokenWriter.CommandSelect, call.RowsAffected ?? 0);
            }
            catch (Exception ex)
            {
                var e = AsSqlError(ex);
                reply.Message(true, e.Number, 1, e.Severity, e.Message, null);
                reply.Done(StatusBits(TokenWriter.DoneError), 0, 0);
            }
        }

        private void Rpc(byte[] payload, TokenWriter reply)
        {
            var r = new TdsReader(payload);
            r.AllHeaders();
            while (!r.AtEnd)
            {
                var call = NewCall();
                ushort nameLength = r.UShort();
                call.Name = nameLength == 0xFFFF ? ProcedureById(r.UShort()) : r.Unicode(nameLength);
                r.UShort();
                while (!r.AtEnd && r.Peek() != 0xFF && r.Peek() != 0x80) call.Parameters.Add(r.Parameter());
                bool more = !r.AtEnd;
                if (more) r.Byte();
                try
                {
                    RunProcedure(call);
                    WriteResults(call, reply, true);
                    reply.ReturnStatus(call.ReturnStatus);
                    ushort ordinal = 0;
                    foreach (var p in call.Parameters)
                    {
                        if (p.IsOutput) reply.ReturnValue(ordinal, p.Name, p.ClrType, p.Value);
                        ordinal++;
                    }
                    reply.DoneProc(StatusBits(more ? TokenWriter.DoneMore : (ushort)0), 0);
                }
                catch (Exception ex)
                {
                    var e = AsSqlError(ex);
                    reply.Message(true, e.Number, 1, e.Severity, e.Message, call.Name);
                    reply.DoneProc(StatusBits((ushort)(TokenWriter.DoneError | (more ? TokenWriter.DoneMore : 0))), 0);
                }
            }
        }

        /// <summary>A fault of a handler reaches the client as an error, never as a dropped connection.</summary>
        private static SqlErrorException AsSqlError(Exception ex) =>
            ex as SqlErrorException ?? new SqlErrorException(50000, "SQL Server stand-in: " + ex.GetType().Name + ": " + ex.Message);

        private static string ProcedureById(ushort id)
        {
            switch (id)
            {
                case 10: return "sp_executesql";
                case 11: return "sp_prepare";
                case 12: return "sp_execute";
                case 13: return "sp_prepexec";
                case 15: return "sp_unprepare";
                default: return "procedure id " + id;
            }
        }

        private ushort StatusBits(ushort status) => (ushort)(status | (_transaction != null ? TokenWriter.DoneInTransaction : 0));

        private void WriteResults(Call call, TokenWriter reply, bool inProcedure)
        {
            if (call.NewDatabase != null)
            {
                reply.EnvChange(1, call.NewDatabase.Name, _database.Name);
                _database = call.NewDatabase;
            }
            // All row counts of the text are summed into one DONE that comes before every result
            // set, whereas SQL Server sends a DONE for each statement in the order the statements
            // ran.
            if (call.RowsAffected.HasValue)
            {
                ushort status = StatusBits((ushort)(TokenWriter.DoneMore | TokenWriter.DoneCount));
                if (inProcedure) reply.DoneInProc(status, TokenWriter.CommandInsert, call.RowsAffected.Value);
                else reply.Done(status, TokenWriter.CommandInsert, call.RowsAffected.Value);
            }
            foreach (var rs in call.Results)
            {
                reply.ResultSet(rs);
                ushort status = StatusBits((ushort)(TokenWriter.DoneMore | TokenWriter.DoneCount));
                if (inProcedure) reply.DoneInProc(status, TokenWriter.CommandSelect, rs.Rows.Count);
                else reply.Done(status, TokenWriter.CommandSelect, rs.Rows.Count);
            }
        }

        private void RunProcedure(Call call)
        {
            // [db].[dbo].[name] -> name
            var name = call.Name.Split('.').Last().Trim('[', ']');
            call.Name = name;
            if (string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                call.Text = call.Parameters.Count > 0 ? call.Parameters[0].Value as string : "";
                // The second parameter, the parameter declarations, is skipped, so the remaining
                // parameters are passed on as sent; SQL Server declares and converts them by that
                // list.
                var statementParameters = call.Parameters.Skip(2).ToList();
                var inner = NewCall();
                inner.Text = call.Text;
                inner.Parameters = statementParameters;
                RunStatement(inner);
                call.Results = inner.Results;
                call.RowsAffected = inner.RowsAffected;
                call.NewDatabase = inner.NewDatabase;
                return;
            }
            if (string.Equals(name, "sp_reset_connection", StringComparison.OrdinalIgnoreCase))
            {
                _database = _server.Catalog.Get(_loginDatabase) ?? _database;
                return;
            }
            var handler = _server.Registry.FindProcedure(name);
            if (handler != null) handler(call);
            else if (!NamingRule.Run(call)) throw SqlErrorException.UnknownProcedure(name);
        }

        /// <summary>Runs each statement of the text (split at ';' outside quotes and brackets) in turn.</summary>
        private void RunStatement(Call call)
        {
            var statements = SplitStatements(call.Text ?? "");
            if (statements.Count == 0) statements.Add("");
            foreach (var text in statements)
            {
                var one = NewCall();
                one.Parameters = call.Parameters;
                one.Text = text;
                one.Name = Regex.Replace(text, @"\s+", " ").Trim();
                if (call.NewDatabase != null) one.Database = call.NewDatabase;
                var handler = _server.Registry.FindStatement(one.Name, out var match);
                if (handler != null)
                {
                    one.Match = match;
                    handler(one);
                }
                else if (!StatementRule.Run(one))
                {
                    throw new SqlErrorException(102, "The SQL Server stand-in does not know this statement: " + one.Name);
                }
                call.Results.AddRange(one.Results);
                if (one.RowsAffected.HasValue) call.RowsAffected = (call.RowsAffected ?? 0) + one.RowsAffected;
                call.NewDatabase = one.NewDatabase ?? call.NewDatabase;
            }
        }

        private static List<string> SplitStatements(string text)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            char quote = '\0';
            foreach (var ch in text)
            {
                if (quote != '\0')
                {
                    if (ch == quote) quote = '\0';
                }
                else if (ch == '\'') quote = '\'';
                else if (ch == '[') quote = ']';
                else if (ch == ';')
                {
                    if (current.ToString().Trim().Length > 0) parts.Add(current.ToString().Trim());
                    current.Clear();
                    continue;
                }
                current.Append(ch);
            }
            if (current.ToString().Trim().Length > 0) parts.Add(current.ToString().Trim());
            return parts;
        }

        private void TransactionManager(byte[] payload, TokenWriter reply)
        {
            var r = new TdsReader(payload);
            r.AllHeaders();
            ushort request = r.UShort();
            switch (request)
            {
                case 5: // TM_BEGIN_XACT
                    // The isolation level and name that follow the request type are not read, so
                    // every transaction begins the same way; SQL Server applies the requested
                    // isolation level.
                    if (_transaction == null) Begin(reply);
                    break;
                case 7: // TM_COMMIT_XACT
                case 8: // TM_ROLLBACK_XACT
                    {
                        r.BVarChar();
                        byte flags = r.Byte();
                        if (_transaction != null)
                        {
                            if (request == 8) _transaction.Rollback();
                            var old = BitConverter.GetBytes(_transaction.Descriptor);
                            _transaction = null;
                            Engine.Transaction.Current = null;
                            reply.EnvChangeBinary(request == 7 ? (byte)9 : (byte)10, new byte[0], old);
                        }
                        if ((flags & 0x01) != 0) Begin(reply);
                        break;
                    }
                case 9: // TM_SAVE_XACT: savepoints are not kept; the whole transaction stays one unit
                    break;
                default:
                    reply.Message(true, 8501, 1, 16, "Distributed transactions (transaction-manager request " + request + ") are not served by the SQL Server stand-in.", null);
                    reply.Done(TokenWriter.DoneError, 0, 0);
                    return;
            }
            reply.Done(StatusBits(0), 0, 0);
        }

        private void Begin(TokenWriter reply)
        {
            _transaction = new Engine.Transaction();
            Engine.Transaction.Current = _transaction;
            reply.EnvChangeBinary(8, BitConverter.GetBytes(_transaction.Descriptor), new byte[0]);
        }
    }
}
