// Stand-in for SQL Server holding the SharePoint content database: a small TDS 7.4 endpoint on
// 127.0.0.1 that answers the stored procedure proc_WebUrlList from the stand-in farm's data, as
// proc_WebUrlList.sql answers on SQL Server. No encryption; any login is accepted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ProjectsTask.SqlServer
{
    public sealed class ContentDatabase
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpListener listener;

        public ContentDatabase(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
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

        // FullUrl (server-relative, without the leading slash) and Title of the webs whose site
        // collection has the user among its users.
        internal static IEnumerable<string[]> WebUrlList(string userName)
        {
            foreach (SPWebApplication app in SPFarm.Local.WebApplications)
                for (int i = 0; i < app.Sites.Count; i++)
                {
                    SPWeb web = app.Sites[i].RootWeb;
                    if (web.SiteUsers.Any(u => string.Equals(u.LoginName, userName, StringComparison.OrdinalIgnoreCase)))
                        yield return new[] { new Uri(web.Url).AbsolutePath.Trim('/'), web.Title };
                }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        int type;
                        byte[] message = ReadMessage(stream, out type);
                        if (message == null)
                            return;
                        // A login is acknowledged without any check of its credentials, and SQL
                        // batches and every other request get only an empty DONE, whereas SQL
                        // Server authenticates the login and executes the request.
                        if (type == 0x12)
                            Send(stream, PreLogin());
                        else if (type == 0x10)
                            Send(stream, LoginAck());
                        else if (type == 0x03)
                            Send(stream, Rpc(message));
                        else
                            Send(stream, Done(0, 0));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        // A message may span packets: 8-byte headers, big-endian length, status bit 0x01 ends it.
        private static byte[] ReadMessage(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                message.Write(ReadExactly(stream, length - 8), 0, length - 8);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            // Each reply goes out as one packet whatever its size, whereas SQL Server splits a
            // reply into packets of the negotiated size.
            int length = payload.Length + 8;
            byte[] packet = new byte[length];
            packet[0] = 0x04;
            packet[1] = 0x01;
            packet[2] = (byte)(length >> 8);
            packet[3] = (byte)length;
            packet[6] = 1;
            Buffer.BlockCopy(payload, 0, packet, 8, payload.Length);
            stream.Write(packet, 0, packet.Length);
        }

        // VERSION and ENCRYPTION = 0x02 (not supported), so the client does not start TLS.
        private static byte[] PreLogin()
        {
            return new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 };
        }

        // ENVCHANGE collation (the client needs it for RPC), LOGINACK for TDS 7.4, DONE.
        private static byte[] LoginAck()
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + Collation.Length));
            writer.Write((byte)7);
            writer.Write((byte)Collation.Length);
            writer.Write(Collation);
            writer.Write((byte)0);
            byte[] program = Encoding.Unicode.GetBytes("SQL Server");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + program.Length + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writer.Write((byte)(program.Length / 2));
            writer.Write(program);
            writer.Write(new byte[] { 15, 0, 0, 0 });
            writer.Write(Done(0, 0));
            return reply.ToArray();
        }

        private static byte[] Done(ushort status, long rows)
        {
            MemoryStream done = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(done);
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rows);
            return done.ToArray();
        }

        // ALL_HEADERS, the procedure name, option flags, then NVARCHAR parameters.
        private static byte[] Rpc(byte[] message)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(reader.ReadInt32() - 4);
            string procedure = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2));
            reader.ReadUInt16();
            Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                if (reader.ReadByte() != 0xE7)
                    throw new IOException("Only NVARCHAR parameters are understood.");
                reader.ReadUInt16();
                reader.ReadBytes(Collation.Length);
                ushort length = reader.ReadUInt16();
                parameters[name] = length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }
            // Any other procedure, or a call without @UserName, gets only a DONE flagged as an
            // error, whereas SQL Server also sends an ERROR token describing the failure.
            if (!procedure.EndsWith("proc_WebUrlList", StringComparison.OrdinalIgnoreCase) || !parameters.ContainsKey("@UserName"))
                return Done(0x0002, 0);
            return Rows(new[] { "FullUrl", "Title" }, WebUrlList(parameters["@UserName"]).ToList());
        }

        // COLMETADATA of NVARCHAR columns, a ROW per row, and the final DONE with the row count.
        private static byte[] Rows(string[] columns, List<string[]> rows)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            writer.Write((byte)0x81);
            writer.Write((ushort)columns.Length);
            foreach (string column in columns)
            {
                writer.Write(0);
                writer.Write((ushort)0x0001);
                writer.Write((byte)0xE7);
                writer.Write((ushort)8000);
                writer.Write(Collation);
                writer.Write((byte)column.Length);
                writer.Write(Encoding.Unicode.GetBytes(column));
            }
            foreach (string[] row in rows)
            {
                writer.Write((byte)0xD1);
                foreach (string value in row)
                {
                    // A null value is sent as an empty string, whereas SQL Server marks an
                    // NVARCHAR NULL with the length 0xFFFF.
                    byte[] bytes = Encoding.Unicode.GetBytes(value ?? "");
                    writer.Write((ushort)bytes.Length);
                    writer.Write(bytes);
                }
            }
            writer.Write(Done(0x0010, rows.Count));
            return reply.ToArray();
        }
    }
}
