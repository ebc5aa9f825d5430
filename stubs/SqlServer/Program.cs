// Stand-in for SQL Server (not the real server): answers the SQL Browser look-up for one instance on UDP 127.0.0.1:1434,
// and on TCP 127.0.0.1:1433 speaks the part of TDS that Mono's SqlClient uses, running each SQL batch on a SQLite file.
// Start: dotnet run --project stubs/SqlServer -- <sqlite-file> <instance>
using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WinTAPUpdator.Stubs
{
    public class Program
    {
        static string DataBaseFile;

        static void Main(string[] args)
        {
            DataBaseFile = args[0];
            new Thread(() => Browse(args[1])) { IsBackground = true }.Start();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Browse(string instance)
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            while (true)
            {
                IPEndPoint from = null;
                byte[] request = udp.Receive(ref from);
                // Only unicast instance requests (type 4) naming the one configured instance get a
                // reply, whereas the real SQL Browser also answers broadcast and list-all
                // requests.
                if (request[0] != 4 || !Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0').Equals(instance, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Dns.GetHostName() + ";InstanceName;" + instance + ";IsClustered;No;Version;15.0.2000.5;tcp;1433;;");
                byte[] reply = new byte[3 + text.Length];
                reply[0] = 5;
                BitConverter.GetBytes((ushort)text.Length).CopyTo(reply, 1);
                text.CopyTo(reply, 3);
                udp.Send(reply, reply.Length, from);
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[8];
                while (true)
                {
                    MemoryStream message = new MemoryStream();
                    do
                    {
                        if (!ReadFull(stream, header))
                        {
                            return;
                        }
                        byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                        ReadFull(stream, part);
                        message.Write(part, 0, part.Length);
                    } while ((header[1] & 1) == 0);
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply);
                    if (header[0] == 0x12)
                    {
                        // The same pre-login reply goes out whatever options the client sent,
                        // whereas SQL Server answers according to them.
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2 });
                    }
                    else if (header[0] == 0x10)
                    {
                        // Any login is accepted without checking user, password or database,
                        // unlike SQL Server, which rejects bad credentials.
                        w.Write((byte)0xAD);
                        w.Write((ushort)(10 + 2 * "SqlServer".Length));
                        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                        WriteName(w, "SqlServer");
                        w.Write(new byte[] { 15, 0, 7, 0xD0 });
                        WriteDone(w, 0, 0);
                    }
                    else if (header[0] == 1)
                    {
                        byte[] batch = message.ToArray();
                        int skip = BitConverter.ToInt32(batch, 0);
                        RunBatch(w, Encoding.Unicode.GetString(batch, skip, batch.Length - skip));
                    }
                    else
                    {
                        // Other packet types, such as RPC calls or attention signals, get no
                        // reply, while SQL Server answers each.
                        continue;
                    }
                    byte[] data = reply.ToArray();
                    for (int i = 0, id = 1; i < data.Length; i += 4088, id++)
                    {
                        int length = Math.Min(4088, data.Length - i);
                        stream.Write(new byte[] { 4, (byte)(i + length == data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 }, 0, 8);
                        stream.Write(data, i, length);
                    }
                }
            }
        }

        static bool ReadFull(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        static void RunBatch(BinaryWriter w, string sql)
        {
            long count = 0;
            try
            {
                using (SqliteConnection connection = new SqliteConnection("Data Source=" + DataBaseFile))
                {
                    connection.Open();
                    SqliteCommand command = new SqliteCommand(sql, connection);
                    using (SqliteDataReader sdr = command.ExecuteReader())
                    {
                        if (sdr.FieldCount > 0)
                        {
                            w.Write((byte)0x81);
                            w.Write((ushort)sdr.FieldCount);
                            for (int i = 0; i < sdr.FieldCount; i++)
                            {
                                w.Write(1);
                                // varbinary(max) for BLOB columns, else nvarchar(max) with its collation
                                w.Write(sdr.GetDataTypeName(i).ToUpper() == "BLOB" ? new byte[] { 1, 0, 0xA5, 0xFF, 0xFF } : new byte[] { 1, 0, 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 });
                                WriteName(w, sdr.GetName(i));
                            }
                        }
                        while (sdr.Read())
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < sdr.FieldCount; i++)
                            {
                                object value = sdr.GetValue(i);
                                if (value is DBNull)
                                {
                                    w.Write(ulong.MaxValue);
                                    continue;
                                }
                                byte[] bytes = value as byte[] ?? Encoding.Unicode.GetBytes(value.ToString());
                                w.Write((ulong)bytes.Length);
                                if (bytes.Length > 0)
                                {
                                    w.Write(bytes.Length);
                                    w.Write(bytes);
                                }
                                w.Write(0);
                            }
                            count++;
                        }
                    }
                }
                WriteDone(w, 0x10, count);
            }
            catch (SqliteException ex)
            {
                w.BaseStream.SetLength(0);
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + 2 * ex.Message.Length));
                // Every SQLite error carries the fixed number 50000 instead of a matching SQL
                // Server error number.
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)ex.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(ex.Message));
                w.Write((ushort)0);
                w.Write(1);
                WriteDone(w, 2, 0);
            }
        }

        static void WriteName(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        static void WriteDone(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }
    }
}
