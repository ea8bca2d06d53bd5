// Stand-in for SQL Server, made to run and test the toner task processor on machines that have no
// SQL Server. It is not SQL Server: it speaks as much of SQL Server's protocol (TDS 7.4) as
// System.Data.SqlClient needs for this program, on 127.0.0.1, accepts any sign-in, and runs the
// T-SQL it is sent on a SQLite database file, translated by SqlTranslator.
// Start: mono SqlServer.exe <port> <database file> [script.sql ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            TdsServer server = new TdsServer(args[1]);
            for (int i = 2; i < args.Length; i++)
            {
                server.RunScript(File.ReadAllText(args[i]));
            }

            int iPort = server.Start(Convert.ToInt32(args[0]));
            Console.WriteLine("SQL Server stand-in listening on localhost,{0}; stop it with Ctrl+C.", iPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }


    public class TdsServer : IDisposable
    {
        readonly string sConnectionString;
        TcpListener listener;


        public TdsServer(string sDatabaseFile)
        {
            sConnectionString = new SqliteConnectionStringBuilder { DataSource = sDatabaseFile, DefaultTimeout = 30 }.ToString();
        }


        internal SqliteConnection OpenDatabase()
        {
            SqliteConnection db = new SqliteConnection(sConnectionString);
            db.Open();
            new SqliteCommand("PRAGMA journal_mode=WAL", db).ExecuteNonQuery();
            return db;
        }


        public void RunScript(string sSql)
        {
            using (SqliteConnection db = OpenDatabase())
            {
                foreach (string sStatement in SqlTranslator.Translate(sSql))
                {
                    new SqliteCommand(sStatement, db).ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Listens on the loopback address; port 0 takes a free one. Returns the port.
        /// </summary>
        public int Start(int iPort)
        {
            listener = new TcpListener(IPAddress.Loopback, iPort);
            listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }


        void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new TdsSession(client, OpenDatabase()).Serve()) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }


        public void Dispose()
        {
            listener.Stop();
        }
    }


    /// <summary>
    /// One client connection: reads TDS messages and answers them from its own SQLite connection.
    /// </summary>
    class TdsSession
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        const byte TOKEN_DONE = 0xFD, TOKEN_DONEINPROC = 0xFF, TOKEN_DONEPROC = 0xFE;
        const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly SqliteConnection db;
        SqliteTransaction transaction;
        long lTransactionID;
        int iPacketSize = 4096;
        readonly MemoryStream reply = new MemoryStream();
        readonly BinaryWriter w;


        public TdsSession(TcpClient client, SqliteConnection db)
        {
            this.client = client;
            this.db = db;
            stream = client.GetStream();
            w = new BinaryWriter(reply, Encoding.Unicode);
        }


        public void Serve()
        {
            try
            {
                byte[] message;
                byte bType;
                while ((message = ReadMessage(out bType)) != null)
                {
                    try
                    {
                        Handle(bType, message);
                    }
                    catch (Exception ex)
                    {
                        reply.SetLength(0);
                        WriteError(ex.Message);
                        WriteDone(TOKEN_DONE, DONE_ERROR, 0, 0);
                    }
                    Send();
                }
            }
            catch (IOException)
            {
                // the client went away
            }
            finally
            {
                db.Dispose();
                client.Close();
            }
        }


        /// <summary>
        /// Joins packets until the one marked end of message; null when the client has closed.
        /// </summary>
        byte[] ReadMessage(out byte bType)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            bType = 0;
            do
            {
                if (!ReadFully(header))
                {
                    return null;
                }
                bType = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);

            return message.ToArray();
        }


        bool ReadFully(byte[] buffer)
        {
            int iRead = 0;
            while (iRead < buffer.Length)
            {
                int n = stream.Read(buffer, iRead, buffer.Length - iRead);
                if (n == 0)
                {
                    return false;
                }
                iRead += n;
            }
            return true;
        }


        void Handle(byte bType, byte[] message)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            switch (bType)
            {
                case 0x12:
                    WritePreloginReply();
                    break;
                case 0x10:
                    Login(message);
                    break;
                case 0x01:
                    SkipAllHeaders(r);
                    Execute(Encoding.Unicode.GetString(r.ReadBytes(message.Length - (int)r.BaseStream.Position)), new Dictionary<string, object>(), false);
                    break;
                case 0x03:
                    ExecuteRpc(r);
                    break;
                case 0x0E:
                    ManageTransaction(r);
                    break;
                default:
                    throw new NotSupportedException(String.Format("TDS message type 0x{0:X2} is not served.", bType));
            }
        }


        /// <summary>
        /// Answers VERSION, ENCRYPTION (not supported, so no TLS), INSTOPT, THREADID and MARS;
        /// the offsets are big-endian.
        /// </summary>
        void WritePreloginReply()
        {
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int iOffset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write(new byte[] { (byte)i, (byte)(iOffset >> 8), (byte)iOffset, 0, (byte)options[i].Length });
                iOffset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] option in options)
            {
                w.Write(option);
            }
        }


        void Login(byte[] message)
        {
            iPacketSize = BitConverter.ToInt32(message, 8);
            string sDatabase = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);

            // The client's requested database is echoed as the new one, but every session runs on
            // the one SQLite file whatever catalog the connection string names, unlike SQL Server.
            WriteEnvChange(1, VarChar(sDatabase), VarChar("master"));
            WriteEnvChange(7, VarByte(Collation), VarByte(new byte[0]));

            string sProgram = "SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + sProgram.Length * 2 + 4));
            w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            w.Write(VarChar(sProgram));
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });

            WriteEnvChange(4, VarChar(iPacketSize.ToString()), VarChar("4096"));
            WriteDone(TOKEN_DONE, 0, 0, 0);
        }


        static void SkipAllHeaders(BinaryReader r)
        {
            r.BaseStream.Position = r.ReadUInt32();
        }


        /// <summary>
        /// sp_executesql: the statement, its declarations, then the values, bound by name.
        /// </summary>
        void ExecuteRpc(BinaryReader r)
        {
            SkipAllHeaders(r);
            ushort iNameLength = r.ReadUInt16();
            // The procedure name is skipped without being checked, so any RPC is run as
            // sp_executesql; SQL Server would run the named procedure.
            r.ReadBytes(iNameLength == 0xFFFF ? 2 : iNameLength * 2);
            r.ReadUInt16();

            string sSql = null;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            for (int i = 0; r.BaseStream.Position < r.BaseStream.Length; i++)
            {
                string sName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                object value = ReadValue(r);
                if (i == 0)
                {
                    sSql = (string)value;
                }
                else if (i > 1)
                {
                    // The declarations parameter (i == 1) is not read, so each value is bound with
                    // the type it was sent as, not the declared type as in SQL Server.
                    parameters[sName] = value;
                }
            }

            Execute(sSql, parameters, true);
        }


        static object ReadValue(BinaryReader r)
        {
            byte bType = r.ReadByte();
            switch (bType)
            {
                case 0x26:
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return DBNull.Value;
                        case 1: return (long)r.ReadByte();
                        case 2: return (long)r.ReadInt16();
                        case 4: return (long)r.ReadInt32();
                        default: return r.ReadInt64();
                    }
                case 0x6D:
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return DBNull.Value;
                        case 4: return (double)r.ReadSingle();
                        default: return r.ReadDouble();
                    }
                case 0xE7:
                    ushort iMaxLength = r.ReadUInt16();
                    r.ReadBytes(5);
                    if (iMaxLength != 0xFFFF)
                    {
                        ushort iLength = r.ReadUInt16();
                        return iLength == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(iLength));
                    }
                    if (r.ReadUInt64() == UInt64.MaxValue)
                    {
                        return DBNull.Value;
                    }
                    MemoryStream text = new MemoryStream();
                    for (uint iChunk = r.ReadUInt32(); iChunk != 0; iChunk = r.ReadUInt32())
                    {
                        text.Write(r.ReadBytes((int)iChunk), 0, (int)iChunk);
                    }
                    return Encoding.Unicode.GetString(text.ToArray());
                default:
                    // Only intn, floatn and nvarchar parameters are read. A datetime or decimal
                    // parameter, which SQL Server accepts, ends here in an error reply.
                    throw new NotSupportedException(String.Format("Parameter type 0x{0:X2} is not served.", bType));
            }
        }


        /// <summary>
        /// Runs each statement of the batch; a SELECT's rows go back as a result set, every
        /// statement ends with DONE (DONEINPROC within an RPC).
        /// </summary>
        void Execute(string sSql, Dictionary<string, object> parameters, bool bRpc)
        {
            List<string> statements = SqlTranslator.Translate(sSql);
            for (int i = 0; i < statements.Count; i++)
            {
                ushort iStatus = (!bRpc && i == statements.Count - 1) ? (ushort)0 : DONE_MORE;
                SqliteCommand command = new SqliteCommand(statements[i], db, transaction);
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount > 0)
                    {
                        WriteDone(bRpc ? TOKEN_DONEINPROC : TOKEN_DONE, (ushort)(iStatus | DONE_COUNT), 0xC1, WriteResult(reader));
                        continue;
                    }

                    ushort iCommand = CommandCode(statements[i]);
                    WriteDone(bRpc ? TOKEN_DONEINPROC : TOKEN_DONE, iCommand == 0 ? iStatus : (ushort)(iStatus | DONE_COUNT), iCommand, reader.RecordsAffected);
                }
            }

            if (bRpc)
            {
                w.Write((byte)0x79);
                // The procedure's return status is always 0.
                w.Write(0);
                WriteDone(TOKEN_DONEPROC, 0, 0, 0);
            }
        }


        static ushort CommandCode(string sStatement)
        {
            switch (sStatement.Split(' ')[0].ToUpperInvariant())
            {
                case "INSERT": return 0xC3;
                case "DELETE": return 0xC4;
                case "UPDATE": return 0xC5;
                default: return 0;
            }
        }


        /// <summary>
        /// A column whose values are all whole numbers goes as bigint, all numbers as float, else
        /// as nvarchar. Returns the row count.
        /// </summary>
        int WriteResult(SqliteDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }

            byte[] types = new byte[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int c = 0; c < types.Length; c++)
            {
                bool bAnyValue = rows.Exists(row => row[c] != DBNull.Value);
                bool bWhole = rows.TrueForAll(row => row[c] == DBNull.Value || row[c] is long);
                bool bNumber = rows.TrueForAll(row => row[c] == DBNull.Value || row[c] is long || row[c] is double);
                // Types come from the values, not from the table: a date or decimal column goes
                // out as text or float, and an empty or all-null column as nvarchar, where SQL
                // Server sends each column's declared type. For example, values 2 and 2.5 give
                // float.
                types[c] = !bAnyValue ? (byte)0xE7 : bWhole ? (byte)0x26 : bNumber ? (byte)0x6D : (byte)0xE7;

                w.Write(0);
                w.Write((ushort)0x0001);
                w.Write(types[c]);
                if (types[c] == 0xE7)
                {
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                {
                    w.Write((byte)8);
                }
                w.Write(VarChar(reader.GetName(c)));
            }

            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < types.Length; c++)
                {
                    if (types[c] == 0xE7)
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[c], System.Globalization.CultureInfo.InvariantCulture));
                        w.Write(row[c] == DBNull.Value ? (ushort)0xFFFF : (ushort)text.Length);
                        w.Write(row[c] == DBNull.Value ? new byte[0] : text);
                    }
                    else if (row[c] == DBNull.Value)
                    {
                        w.Write((byte)0);
                    }
                    else
                    {
                        w.Write((byte)8);
                        if (types[c] == 0x26)
                        {
                            w.Write((long)row[c]);
                        }
                        else
                        {
                            w.Write(Convert.ToDouble(row[c]));
                        }
                    }
                }
            }

            return rows.Count;
        }


        /// <summary>
        /// Begin (5), commit (7) and rollback (8) of the connection's one transaction.
        /// </summary>
        void ManageTransaction(BinaryReader r)
        {
            SkipAllHeaders(r);
            ushort iRequest = r.ReadUInt16();
            byte[] descriptor = BitConverter.GetBytes(lTransactionID);
            if (iRequest == 5)
            {
                transaction = db.BeginTransaction();
                descriptor = BitConverter.GetBytes(++lTransactionID);
                WriteEnvChange(8, VarByte(descriptor), VarByte(new byte[0]));
            }
            else if (iRequest == 7 || iRequest == 8)
            {
                if (iRequest == 7)
                {
                    transaction.Commit();
                }
                else
                {
                    transaction.Rollback();
                }
                transaction = null;
                WriteEnvChange((byte)(iRequest + 2), VarByte(new byte[0]), VarByte(descriptor));
            }
            else
            {
                throw new NotSupportedException(String.Format("Transaction request {0} is not served.", iRequest));
            }
            WriteDone(TOKEN_DONE, 0, 0, 0);
        }


        void WriteEnvChange(byte bType, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(bType);
            w.Write(newValue);
            w.Write(oldValue);
        }


        void WriteDone(byte bToken, ushort iStatus, ushort iCommand, long lCount)
        {
            w.Write(bToken);
            w.Write(iStatus);
            w.Write(iCommand);
            w.Write(lCount);
        }


        void WriteError(string sMessage)
        {
            byte[] server = VarChar("localhost");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + sMessage.Length * 2 + server.Length + 1 + 4));
            // Every error carries number 50000, state 1 and class 16 with the message of the
            // SQLite or translator exception, where SQL Server sends each error's own number.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)sMessage.Length);
            w.Write(Encoding.Unicode.GetBytes(sMessage));
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
        }


        /// <summary>
        /// B_VARCHAR: the length in characters, then UCS-2.
        /// </summary>
        static byte[] VarChar(string sValue)
        {
            byte[] result = VarByte(Encoding.Unicode.GetBytes(sValue));
            result[0] = (byte)sValue.Length;
            return result;
        }


        static byte[] VarByte(byte[] value)
        {
            byte[] result = new byte[value.Length + 1];
            result[0] = (byte)value.Length;
            value.CopyTo(result, 1);
            return result;
        }


        /// <summary>
        /// Sends the reply as packets of type 0x04 no larger than the agreed packet size.
        /// </summary>
        void Send()
        {
            byte[] data = reply.ToArray();
            reply.SetLength(0);
            int iMax = iPacketSize - 8;
            byte bPacketID = 1;
            for (int iOffset = 0; iOffset < data.Length; iOffset += iMax)
            {
                int n = Math.Min(iMax, data.Length - iOffset);
                byte bStatus = (byte)(iOffset + n >= data.Length ? 1 : 0);
                stream.Write(new byte[] { 0x04, bStatus, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, bPacketID++, 0 }, 0, 8);
                stream.Write(data, iOffset, n);
            }
        }
    }
}
