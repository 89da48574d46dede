// A stand-in for SQL Server, which can't be had where the Language Loader is built and tried. It
// speaks just enough TDS (MS-TDS) for System.Data.SqlClient: PRELOGIN without encryption, LOGIN7
// (any login is accepted), SQL batches and BULK LOAD. It runs no SQL: it prints each statement
// and each bulk-loaded row it receives, keeps the columns of the tables that "create table" makes
// so that SqlBulkCopy can ask for them, and answers every other statement with DONE.
namespace BrariVan.Stubs.SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    public class SqlServerStandIn
    {
        // The server's collation, SQL_Latin1_General_CP1_CI_AS: code page 1252 for varchar.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly Encoding VarcharEncoding = Encoding.GetEncoding(1252);

        private readonly TcpListener listener;

        private readonly TextWriter output;

        private readonly Dictionary<string, List<Column>> tables = new Dictionary<string, List<Column>>(StringComparer.OrdinalIgnoreCase);

        public SqlServerStandIn(int port, TextWriter output)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.output = output;
        }

        public void Start()
        {
            this.listener.Start();
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            this.listener.Stop();
        }

        /// <param name="args">The port to listen on, 1433 when not given.</param>
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            new SqlServerStandIn(port, Console.Out).Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this.listener.AcceptTcpClient();
                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            string bulkTable = null;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    int type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        switch (type)
                        {
                            case 0x12:
                                // PRELOGIN: VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte:
                                // not supported), then the terminator.
                                reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                                break;
                            case 0x10:
                                // LOGIN7: LOGINACK for TDS 7.4, then DONE.
                                const string ProgramName = "SQL Server stand-in";
                                // The reply holds only LOGINACK and DONE; SQL Server also sends
                                // ENVCHANGE tokens, for the database, language and packet size
                                // among others, before DONE.
                                reply.Write((byte)0xAD);
                                reply.Write((short)(10 + (2 * ProgramName.Length)));
                                // The TDS version is fixed at 7.4 whatever the client asks for,
                                // whereas SQL Server answers with the version the two sides agree
                                // on.
                                reply.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)ProgramName.Length });
                                reply.Write(ProgramName.ToCharArray());
                                reply.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                                WriteDone(reply, 0, 0);
                                break;
                            case 0x01:
                                this.RunBatch(message, reply, ref bulkTable);
                                break;
                            case 0x07:
                                WriteDone(reply, 0x10, this.BulkLoad(message, bulkTable));
                                break;
                            default:
                                // An attention (0x06) is acknowledged; anything else just ends.
                                WriteDone(reply, type == 0x06 ? 0x20 : 0, 0);
                                break;
                        }

                        WriteMessage(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
        }

        private void RunBatch(byte[] message, BinaryWriter reply, ref string bulkTable)
        {
            // ALL_HEADERS come first, led by their total length.
            int headersLength = BitConverter.ToInt32(message, 0);
            string text = Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
            this.Print("statement: " + text);

            Match match;
            lock (this.tables)
            {
                // Only the first pattern that matches is acted on, and nothing else in the batch
                // is run: a batch holding both a create and a drop table just records the create,
                // where SQL Server runs every statement in the batch.
                if ((match = Regex.Match(text, @"create\s+table\s+(\S+)\s*\((.*)\)", RegexOptions.IgnoreCase)).Success)
                {
                    this.tables[TableKey(match.Groups[1].Value)] = Regex.Matches(match.Groups[2].Value, @"(\w+)\s+(\w+)(?:\s*\((\d+)\))?")
                        .Cast<Match>()
                        .Select(column => new Column(column.Groups[1].Value, column.Groups[2].Value, column.Groups[3].Success ? int.Parse(column.Groups[3].Value) : 0))
                        .ToList();
                }
                else if ((match = Regex.Match(text, @"drop\s+table\s+(\S+)", RegexOptions.IgnoreCase)).Success)
                {
                    this.tables.Remove(TableKey(match.Groups[1].Value));
                }
                else if ((match = Regex.Match(text, @"insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase)).Success)
                {
                    bulkTable = match.Groups[1].Value;
                }
                else if ((match = Regex.Match(text, @"select \* from (\S+) SET FMTONLY OFF", RegexOptions.IgnoreCase)).Success)
                {
                    // SqlBulkCopy's question about its destination: the transaction count, the
                    // table's columns, then each column's collation.
                    List<Column> columns = this.tables[TableKey(match.Groups[1].Value)];
                    var intColumn = new Column(string.Empty, "int", 0);
                    var nameColumn = new Column(string.Empty, "nvarchar", 128);
                    WriteColumns(reply, intColumn);
                    WriteRow(reply, new[] { intColumn }, 0);
                    WriteDone(reply, 0x11, 1);
                    WriteColumns(reply, columns.ToArray());
                    WriteDone(reply, 0x11, 0);

                    var collationColumns = new[] { intColumn, nameColumn, new Column(string.Empty, "varbinary", 5), nameColumn };
                    WriteColumns(reply, collationColumns);
                    for (int i = 0; i < columns.Count; i++)
                    {
                        // Every column that is not int is given the fixed collation here,
                        // varbinary included; SQL Server reports a collation only for character
                        // columns and NULL for the others.
                        bool isText = columns[i].Type != "int";
                        WriteRow(reply, collationColumns, i + 1, columns[i].Name, isText ? Collation : null, isText ? "SQL_Latin1_General_CP1_CI_AS" : null);
                    }

                    WriteDone(reply, 0x10, columns.Count);
                    return;
                }
            }

            WriteDone(reply, 0, 0);
        }

        private int BulkLoad(byte[] message, string table)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            var columns = new List<Column>();
            int rows = 0;
            byte token;
            while ((token = reader.ReadByte()) != 0xFD)
            {
                if (token == 0x81)
                {
                    // COLMETADATA: user type, flags, type, its length and collation, then the name.
                    for (int count = reader.ReadUInt16(); count > 0; count--)
                    {
                        reader.ReadBytes(6);
                        byte type = reader.ReadByte();
                        int length = type == 0x26 ? reader.ReadByte() : reader.ReadUInt16();
                        if (type != 0x26 && type != 0xA5)
                        {
                            reader.ReadBytes(5);
                        }

                        string typeName = type == 0x26 ? "int" : type == 0xE7 ? "nvarchar" : type == 0xA7 ? "varchar" : "varbinary";
                        columns.Add(new Column(new string(reader.ReadChars(reader.ReadByte())), typeName, length));
                    }
                }
                else
                {
                    // ROW
                    var values = columns.Select(column => column.Name + "=" + ReadValue(reader, column));
                    this.Print(string.Format("bulk row into {0}: {1}", table, string.Join(", ", values)));
                    rows++;
                }
            }

            return rows;
        }

        private void Print(string line)
        {
            lock (this.output)
            {
                this.output.WriteLine(line);
                this.output.Flush();
            }
        }

        private static string TableKey(string name)
        {
            return name.Replace("[", string.Empty).Replace("]", string.Empty);
        }

        private static object ReadValue(BinaryReader reader, Column column)
        {
            if (column.Type == "int")
            {
                return reader.ReadByte() == 0 ? "NULL" : (object)reader.ReadInt32();
            }

            int length = reader.ReadUInt16();
            if (length == 0xFFFF)
            {
                return "NULL";
            }

            byte[] bytes = reader.ReadBytes(length);
            return column.Type == "nvarchar" ? Encoding.Unicode.GetString(bytes) : column.Type == "varchar" ? VarcharEncoding.GetString(bytes) : BitConverter.ToString(bytes);
        }

        private static void WriteColumns(BinaryWriter writer, params Column[] columns)
        {
            writer.Write((byte)0x81);
            writer.Write((short)columns.Length);
            foreach (Column column in columns)
            {
                // User type 0; flags: nullable and updatable.
                writer.Write(0);
                writer.Write((short)0x09);
                switch (column.Type)
                {
                    case "int":
                        writer.Write(new byte[] { 0x26, 4 });
                        break;
                    case "nvarchar":
                        writer.Write((byte)0xE7);
                        writer.Write((short)(2 * column.Length));
                        writer.Write(Collation);
                        break;
                    case "varchar":
                        writer.Write((byte)0xA7);
                        writer.Write((short)column.Length);
                        writer.Write(Collation);
                        break;
                    default:
                        writer.Write((byte)0xA5);
                        writer.Write((short)column.Length);
                        break;
                }

                writer.Write((byte)column.Name.Length);
                writer.Write(column.Name.ToCharArray());
            }
        }

        private static void WriteRow(BinaryWriter writer, Column[] columns, params object[] values)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < columns.Length; i++)
            {
                byte[] bytes = values[i] is string ? Encoding.Unicode.GetBytes((string)values[i]) : values[i] as byte[];
                if (columns[i].Type == "int")
                {
                    writer.Write((byte)4);
                    writer.Write((int)values[i]);
                }
                else
                {
                    writer.Write((short)(bytes == null ? -1 : bytes.Length));
                    writer.Write(bytes ?? new byte[0]);
                }
            }
        }

        /// <param name="status">0x01 more results follow, 0x10 the count is valid, 0x20 attention.</param>
        private static void WriteDone(BinaryWriter writer, int status, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write((short)status);
            writer.Write((short)0);
            writer.Write(rowCount);
        }

        /// <returns>The message's data, joined from its packets, or null when the client closed.</returns>
        private static byte[] ReadMessage(Stream stream, out int type)
        {
            var data = new MemoryStream();
            type = 0;
            byte[] header;
            do
            {
                header = ReadBytes(stream, 8);
                if (header == null)
                {
                    return null;
                }

                type = header[0];
                byte[] body = ReadBytes(stream, ((header[2] << 8) | header[3]) - 8);
                data.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);

            return data.ToArray();
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(bytes, read, count - read)) == 0)
                {
                    return null;
                }
            }

            return bytes;
        }

        /// <summary>
        /// Sends a tabular result in packets of at most 4096 bytes.
        /// </summary>
        private static void WriteMessage(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                // Packets are always cut at 4096 bytes and carry session id 0; SQL Server uses the
                // packet size agreed at login and the session's own id.
                int length = Math.Min(data.Length - offset, 4096 - 8);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private class Column
        {
            public Column(string name, string type, int length)
            {
                this.Name = name;
                this.Type = type.ToLowerInvariant();
                this.Length = length;
            }

            public string Name { get; }

            public string Type { get; }

            public int Length { get; }
        }
    }
}
