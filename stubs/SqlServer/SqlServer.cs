// A stand-in for SQL Server, for running ZenlaLix on a machine without one; not a database.
// It speaks enough TDS 7.4, in plain text, to answer ZenlaLix's queries from a data file.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace ZenlaLix
{
    /// <summary>
    /// Answers TDS clients on localhost port 1433 from the orders of a tab-separated file.
    /// </summary>
    public class SqlServer
    {
        /// <summary>
        /// The text and row count of each answered batch, in the order they were answered.
        /// </summary>
        public ConcurrentQueue<(string Text, int Rows)> Batches = new ConcurrentQueue<(string, int)>();
        string[] columns;
        List<string[]> orders;
        // PRELOGIN reply: VERSION 16.0, ENCRYPTION not supported, INSTOPT and MARS off.
        static readonly byte[] preLogin = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 };

        public SqlServer(string file)
        {
            string[][] lines = File.ReadLines(file).Where(l => !l.StartsWith('#')).Select(l => l.Split('\t')).ToArray();
            columns = lines[0];
            orders = lines.Skip(1).ToList();
        }

        static void Main(string[] args)
        {
            new SqlServer(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "SalesOrderHeader.tsv")).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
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

        /// <summary>
        /// Answers one connection's messages until the client closes it.
        /// </summary>
        void Serve(TcpClient client)
        {
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte[] message = Receive(stream, out byte type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply);
                        // The ALL_HEADERS block of a batch starts with its own length.
                        int skip = type == 0x01 ? BitConverter.ToInt32(message, 0) : 0;
                        if (type == 0x12)
                            w.Write(preLogin);
                        else if (type == 0x10)
                            LoginAck(w);
                        else if (type == 0x01)
                            Answer(w, Encoding.Unicode.GetString(message, skip, message.Length - skip));
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        /// <summary>
        /// Sends a reply in packets of at most 4096 bytes, the last one marked as such.
        /// </summary>
        static void Send(Stream stream, byte[] reply)
        {
            const int size = 4096 - 8;
            for (int at = 0, id = 1; at < reply.Length; at += size, id++)
            {
                int length = Math.Min(size, reply.Length - at) + 8;
                stream.Write(new byte[] { 4, (byte)(at + size >= reply.Length ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, (byte)id, 0 });
                stream.Write(reply, at, length - 8);
            }
        }

        static void LoginAck(BinaryWriter w)
        {
            byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((short)(10 + name.Length));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
            w.Write(name);
            w.Write(new byte[] { 16, 0, 0, 0 });
            Done(w, 0, 0);
        }

        /// <summary>
        /// Works out the rows of the batch from its text and the file, or an error where it can't.
        /// </summary>
        void Answer(BinaryWriter w, string sql)
        {
            RegexOptions i = RegexOptions.IgnoreCase;
            Match distinct = Regex.Match(sql, @"^\s*SELECT\s+DISTINCT\s+(\w+)\s+FROM\s+Sales\.SalesOrderHeader\s*$", i);
            Match where = Regex.Match(sql, @"WHERE\s+(\w+)\s*=\s*N'((?:[^']|'')*)'", i);
            Match xml = Regex.Match(sql, @"FOR\s+XML\s+PATH\('(\w+)'\),\s*ROOT\('(\w+)'\)", i);
            Match nodes = Regex.Match(sql, @"\.nodes\('([^']*)'\)", i);
            int column = Array.IndexOf(columns, (distinct.Success ? distinct : where).Groups[1].Value);
            List<string> names;
            List<string[]> rows;
            if (distinct.Success && column >= 0)
            {
                names = new List<string> { columns[column] };
                rows = orders.Select(o => o[column]).Distinct().Select(v => new[] { v }).ToList();
            }
            else if (where.Success && xml.Success && nodes.Success && column >= 0)
            {
                string value = where.Groups[2].Value.Replace("''", "'");
                string row = xml.Groups[1].Value;
                // Each n.value('<element>[1]', ...) AS <name> reads one element of the order.
                List<int> read = new List<int>();
                names = new List<string> { "" };
                foreach (Match m in Regex.Matches(sql, @"\.value\('(\w+)\[1\]',\s*'[^']*'\)\s+AS\s+(\w+)", i))
                {
                    read.Add(Array.IndexOf(columns, m.Groups[1].Value));
                    names.Add(m.Groups[2].Value);
                }
                // nodes() finds no rows unless its path names the root and then the row.
                rows = nodes.Groups[1].Value != xml.Groups[2].Value + "/" + row ? new List<string[]>() : orders
                    .Where(o => o[column] == value)
                    .Select(o => read.Select(c => c < 0 ? null : o[c])
                        .Prepend(new XElement(row, columns.Select((c, n) => new XElement(c, o[n]))).ToString(SaveOptions.DisableFormatting))
                        .ToArray())
                    .ToList();
            }
            else
            {
                byte[] text = Encoding.Unicode.GetBytes("The SQL Server stand-in can't answer this batch.");
                w.Write((byte)0xAA);
                w.Write((short)(14 + text.Length));
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((short)(text.Length / 2));
                w.Write(text);
                w.Write(new byte[6]);
                Done(w, 2, 0);
                return;
            }
            Batches.Enqueue((sql, rows.Count));
            Console.WriteLine(rows.Count + "\t" + Regex.Replace(sql, @"\s+", " "));
            // COLMETADATA: NVARCHAR(4000) columns, nullable, collation SQL_Latin1_General_CP1_CI_AS.
            w.Write((byte)0x81);
            w.Write((short)names.Count);
            foreach (string name in names)
            {
                w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34, (byte)name.Length });
                w.Write(Encoding.Unicode.GetBytes(name));
            }
            foreach (string[] row in rows)
            {
                w.Write((byte)0xD1);
                foreach (string value in row)
                {
                    byte[] bytes = Encoding.Unicode.GetBytes(value ?? "");
                    w.Write((short)(value == null ? -1 : bytes.Length));
                    w.Write(bytes);
                }
            }
            Done(w, 0x10, rows.Count);
        }

        static void Done(BinaryWriter w, short status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((short)0xC1);
            w.Write(count);
        }
    }
}
