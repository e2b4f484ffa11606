// Stand-in for Microsoft SQL Server, not the real server: it listens on 127.0.0.1 and speaks just
// the TDS that CommonBL.GetServerDateTime sends. Pre-login without encryption, any login accepted,
// a batch that asks for GetDate() answered with this machine's clock; anything else closes the connection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private readonly TcpListener listener;

        public TdsServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            new TdsServer(port).Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped, or the process ends
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    byte type;
                    byte[] body;
                    while (ReadMessage(stream, out type, out body))
                    {
                        if (type == 0x12)
                            WritePacket(stream, PreLoginReply());
                        else if (type == 0x10)
                            WritePacket(stream, LoginReply());
                        else if (type == 0x01 && AsksForGetDate(body))
                            WritePacket(stream, DateTimeReply(DateTime.Now));
                        else
                            return;
                    }
                }
            }
            catch (Exception)
            {
                // the client went away, or the process ends
            }
        }

        // Reads the packets of one client message; false when the client has gone.
        private static bool ReadMessage(Stream stream, out byte type, out byte[] body)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8))
                {
                    body = null;
                    return false;
                }
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, data, data.Length))
                {
                    body = null;
                    return false;
                }
                message.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            body = message.ToArray();
            return true;
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        private static bool AsksForGetDate(byte[] body)
        {
            int headers = BitConverter.ToInt32(body, 0);
            string sql = Encoding.Unicode.GetString(body, headers, body.Length - headers);
            // Only this exact text passes, apart from letter case and surrounding whitespace,
            // whereas SQL Server parses the batch as T-SQL and would also answer, for example,
            // extra inner spaces or other statements.
            return string.Equals(sql.Trim(), "Select GetDate()", StringComparison.OrdinalIgnoreCase);
        }

        private static byte[] PreLoginReply()
        {
            return new byte[] {
                0x00, 0x00, 0x0B, 0x00, 0x06,        // VERSION at 11, 6 bytes
                0x01, 0x00, 0x11, 0x00, 0x01,        // ENCRYPTION at 17, 1 byte
                0xFF,
                0x0E, 0x00, 0x00, 0x00, 0x00, 0x00,  // version
                0x02 };                              // encryption not supported
        }

        private static byte[] LoginReply()
        {
            string name = "SqlServerStandIn";
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            writer.Write((byte)0xAD);
            writer.Write((short)(1 + 4 + 1 + name.Length * 2 + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writer.Write((byte)name.Length);
            writer.Write(Encoding.Unicode.GetBytes(name));
            writer.Write(new byte[] { 0x0E, 0x00, 0x00, 0x00 });
            WriteDone(writer, 0x0000, 0);
            return reply.ToArray();
        }

        private static byte[] DateTimeReply(DateTime now)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            writer.Write((byte)0x81);
            writer.Write((short)1);
            writer.Write(0);
            writer.Write((short)0);
            writer.Write((byte)0x3D);
            writer.Write((byte)0);
            writer.Write((byte)0xD1);
            writer.Write((now.Date - new DateTime(1900, 1, 1)).Days);
            writer.Write((int)(now.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
            WriteDone(writer, 0x0010, 1);
            return reply.ToArray();
        }

        private static void WriteDone(BinaryWriter writer, short status, long rows)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((short)0x00C1);
            writer.Write(rows);
        }

        private static void WritePacket(Stream stream, byte[] body)
        {
            int length = body.Length + 8;
            byte[] header = { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0x00, 0x00, 0x01, 0x00 };
            stream.Write(header, 0, header.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}
