// Stand-in for the FlexiCapture database server: a small TDS server (MS-TDS 7.4, as Mono's managed SqlClient
// speaks it) on 127.0.0.1. PRELOGIN is answered without encryption, LOGIN7 is checked against the login and
// password the server was started with, then RPC requests call the stored procedures of FlexiCaptureDatabase.
namespace SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Serves the database over TDS.
    /// </summary>
    public static class TdsServer
    {
        private const byte Prelogin = 0x12, Login = 0x10, Rpc = 0x03, SqlBatch = 0x01, Attention = 0x06, Reply = 0x04;

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>
        /// SqlServer.exe port login password [seed file]
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: SqlServer.exe <port> <login> <password> [seed file]");
                return 1;
            }
            var database = new FlexiCaptureDatabase();
            if (args.Length > 3)
            {
                database.Seed(File.ReadAllLines(args[3]));
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("FlexiCapture database listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, args[1], args[2], database)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client, string login, string password, FlexiCaptureDatabase database)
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
                        var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        switch (type)
                        {
                            case Prelogin:
                                // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
                                reply.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF });
                                reply.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
                                break;
                            case Login:
                                if (!CheckLogin(message, login, password))
                                {
                                    WriteError(reply, 18456, "Login failed for user.");
                                    WriteDone(reply, 0xFD, 0x0002, 0, 0);
                                    Send(stream, reply);
                                    return;
                                }
                                WriteLoginAck(reply);
                                break;
                            case Rpc:
                                CallProcedure(message, reply, database);
                                break;
                            case SqlBatch:
                                // A SQL batch is not run here: its text is discarded and only an
                                // empty DONE comes back, whereas SQL Server executes the
                                // statements and returns their results.
                                WriteDone(reply, 0xFD, 0, 0, 0);
                                break;
                            case Attention:
                                WriteDone(reply, 0xFD, 0x0020, 0, 0);
                                break;
                        }
                        Send(stream, reply);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message; null at the end of the stream.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                {
                    return null;
                }
                type = header[0];
                int length = header[2] << 8 | header[3];
                message.Write(ReadExactly(stream, length - 8), 0, length - 8);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                {
                    return null;
                }
            }
            return buffer;
        }

        /// <summary>
        /// Sends the reply as one tabular result message, in packets of at most 4096 bytes.
        /// </summary>
        private static void Send(Stream stream, BinaryWriter reply)
        {
            byte[] data = ((MemoryStream)reply.BaseStream).ToArray();
            int offset = 0;
            byte packet = 1;
            do
            {
                int size = Math.Min(4088, data.Length - offset);
                bool last = offset + size == data.Length;
                // The SPID field of every packet header is fixed at 51 for all connections, while
                // SQL Server puts the session's own process ID there.
                stream.Write(new byte[] { Reply, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 51, packet++, 0 }, 0, 8);
                stream.Write(data, offset, size);
                offset += size;
            }
            while (offset < data.Length);
        }

        /// <summary>
        /// Checks LOGIN7's user name and password (each byte of the password has its nibbles swapped, then XOR 0xA5).
        /// </summary>
        private static bool CheckLogin(byte[] message, string login, string password)
        {
            Func<int, string> field = at => Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, at), BitConverter.ToUInt16(message, at + 2) * 2);
            int passwordOffset = BitConverter.ToUInt16(message, 44);
            for (int i = 0; i < BitConverter.ToUInt16(message, 46) * 2; i++)
            {
                byte b = (byte)(message[passwordOffset + i] ^ 0xA5);
                message[passwordOffset + i] = (byte)((b << 4) | (b >> 4));
            }
            return field(40) == login && field(44) == password;
        }

        private static void WriteLoginAck(BinaryWriter reply)
        {
            // The database change always names FlexiCapture, whatever database LOGIN7 asked for,
            // whereas SQL Server switches to and reports the requested database.
            WriteEnvChange(reply, 1, Encoding.Unicode.GetBytes("FlexiCapture"), "FlexiCapture".Length);
            WriteEnvChange(reply, 7, Collation, Collation.Length);
            WriteEnvChange(reply, 4, Encoding.Unicode.GetBytes("4096"), 4);
            byte[] name = Encoding.Unicode.GetBytes("FlexiCapture database");
            reply.Write((byte)0xAD);
            reply.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            reply.Write(new byte[] { 1, 0x74, 0, 0, 0x04, (byte)(name.Length / 2) });
            reply.Write(name);
            reply.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            WriteDone(reply, 0xFD, 0, 0, 0);
        }

        private static void WriteEnvChange(BinaryWriter reply, byte type, byte[] value, int length)
        {
            reply.Write((byte)0xE3);
            reply.Write((ushort)(1 + 1 + value.Length + 1));
            reply.Write(type);
            reply.Write((byte)length);
            reply.Write(value);
            reply.Write((byte)0);
        }

        private static void WriteDone(BinaryWriter reply, byte token, ushort status, ushort command, long rows)
        {
            reply.Write(token);
            reply.Write(status);
            reply.Write(command);
            reply.Write(rows);
        }

        private static void WriteError(BinaryWriter reply, int number, string text)
        {
            byte[] message = Encoding.Unicode.GetBytes(text);
            reply.Write((byte)0xAA);
            reply.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + 1 + 4));
            reply.Write(number);
            reply.Write(new byte[] { 1, 16 });
            reply.Write((ushort)text.Length);
            reply.Write(message);
            reply.Write(new byte[] { 0, 0 });
            reply.Write(1);
        }

        /// <summary>
        /// Reads an RPC request (ALL_HEADERS, procedure name, options, parameters), calls the procedure and writes
        /// its result set, RETURNSTATUS and DONEPROC.
        /// </summary>
        private static void CallProcedure(byte[] message, BinaryWriter reply, FlexiCaptureDatabase database)
        {
            var request = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            // ALL_HEADERS, including the transaction descriptor, is skipped unread, so this stub
            // ties no request to a transaction as SQL Server does.
            request.ReadBytes(request.ReadInt32() - 4);
            string procedure = Encoding.Unicode.GetString(request.ReadBytes(request.ReadUInt16() * 2));
            request.ReadUInt16();
            var parameters = new Dictionary<string, object>();
            while (request.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(request.ReadBytes(request.ReadByte() * 2));
                // The parameter status flags are dropped, so an OUTPUT parameter is taken as input
                // only and never sent back in a RETURNVALUE token as SQL Server would send it.
                request.ReadByte();
                parameters[name] = ReadValue(request);
            }
            FlexiCaptureDatabase.Result result;
            try
            {
                result = database.Call(procedure, parameters);
            }
            catch (Exception e)
            {
                WriteError(reply, 50000, e.Message);
                WriteDone(reply, 0xFE, 0x0002, 0xE0, 0);
                return;
            }
            if (result.Columns != null)
            {
                WriteRows(reply, result);
            }
            reply.Write((byte)0x79);
            reply.Write(result.ReturnValue);
            WriteDone(reply, 0xFE, 0, 0xE0, 0);
        }

        private static object ReadValue(BinaryReader request)
        {
            byte type = request.ReadByte();
            switch (type)
            {
                case 0x26:
                    request.ReadByte();
                    byte size = request.ReadByte();
                    return size == 0 ? null : size == 8 ? request.ReadInt64() : size == 4 ? request.ReadInt32() : size == 2 ? request.ReadInt16() : (object)(int)request.ReadByte();
                case 0x38:
                    return request.ReadInt32();
                case 0xE7:
                case 0xA7:
                    ushort maxLength = request.ReadUInt16();
                    request.ReadBytes(5);
                    // VARCHAR data is decoded as UTF-8 regardless of the collation sent with it,
                    // whereas SQL Server reads it in the code page of that collation.
                    Encoding encoding = type == 0xE7 ? Encoding.Unicode : Encoding.UTF8;
                    if (maxLength != 0xFFFF)
                    {
                        ushort length = request.ReadUInt16();
                        return length == 0xFFFF ? null : encoding.GetString(request.ReadBytes(length));
                    }
                    if (request.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    var text = new MemoryStream();
                    for (int chunk; (chunk = request.ReadInt32()) != 0;)
                    {
                        text.Write(request.ReadBytes(chunk), 0, chunk);
                    }
                    return encoding.GetString(text.ToArray());
                default:
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        /// <summary>
        /// Writes COLMETADATA, a ROW for each row and DONEINPROC. Column types: int (INTN 4), byte (tinyint, INTN 1),
        /// string (NVARCHAR), DateTime (DATETIMN); every column is nullable.
        /// </summary>
        private static void WriteRows(BinaryWriter reply, FlexiCaptureDatabase.Result result)
        {
            reply.Write((byte)0x81);
            reply.Write((ushort)result.Columns.Length);
            foreach (var column in result.Columns)
            {
                reply.Write(0);
                reply.Write((ushort)0x0001);
                if (column.Value == typeof(string))
                {
                    reply.Write((byte)0xE7);
                    reply.Write((ushort)8000);
                    reply.Write(Collation);
                }
                else
                {
                    reply.Write(column.Value == typeof(DateTime) ? (byte)0x6F : (byte)0x26);
                    reply.Write(column.Value == typeof(byte) ? (byte)1 : column.Value == typeof(int) ? (byte)4 : (byte)8);
                }
                reply.Write((byte)column.Key.Length);
                reply.Write(Encoding.Unicode.GetBytes(column.Key));
            }
            foreach (object[] row in result.Rows)
            {
                reply.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    Type type = result.Columns[i].Value;
                    if (row[i] == null)
                    {
                        reply.Write(type == typeof(string) ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                    }
                    else if (type == typeof(string))
                    {
                        reply.Write((ushort)(((string)row[i]).Length * 2));
                        reply.Write(Encoding.Unicode.GetBytes((string)row[i]));
                    }
                    else if (type == typeof(DateTime))
                    {
                        var date = (DateTime)row[i];
                        reply.Write((byte)8);
                        reply.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                        reply.Write((uint)(date.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                    }
                    else if (type == typeof(byte))
                    {
                        reply.Write((byte)1);
                        reply.Write((byte)row[i]);
                    }
                    else
                    {
                        reply.Write((byte)4);
                        reply.Write((int)row[i]);
                    }
                }
            }
            WriteDone(reply, 0xFF, 0x0010, 0xC1, result.Rows.Count);
        }
    }
}
