// A stand-in for the legacy SQL Server, which can't be had on these machines. It is no SQL
// Server: it speaks just enough of the TDS protocol (version 7.4) for System.Data.SqlClient to log
// in and run SQL batches, runs each batch on a SQLite file through Microsoft.Data.Sqlite and sends
// back the rows that SQLite returns. No encryption, authentication, RPC or transactions.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace LegacySqlServer;

public sealed class TdsServer : IDisposable
{
    private const int PacketSize = 4096;
    /// <summary>
    /// Every decimal column is announced as decimal(18,4) and each value is rounded to four places,
    /// whatever SQLite declared; SQL Server reports each column's own precision and scale.
    /// </summary>
    private const byte DecimalPrecision = 18;
    private const byte DecimalScale = 4;
    // LCID 1033, case-insensitive, sort id 52: SQL_Latin1_General_CP1_CI_AS.
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private static readonly DateTime SqlEpoch = new(1900, 1, 1);

    private readonly string connectionString;
    private readonly TcpListener listener;

    public TdsServer(string sqliteFile, int port)
    {
        connectionString = new SqliteConnectionStringBuilder { DataSource = sqliteFile }.ToString();
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Creates the legacy tables of legacy-schema.sql (copied beside the program) in a SQLite file.
    /// </summary>
    public static void CreateDatabase(string sqliteFile)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sqliteFile }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "legacy-schema.sql"));
        command.ExecuteNonQuery();
    }

    public void Start()
    {
        listener.Start();
        _ = AcceptAsync();
    }

    public void Dispose() => listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        await using (var sqlite = new SqliteConnection(connectionString))
        {
            sqlite.Open();
            NetworkStream stream = client.GetStream();
            try
            {
                while (await ReadMessageAsync(stream) is (byte type, byte[] message))
                {
                    byte[] reply = type switch
                    {
                        0x12 => PreloginReply(),
                        0x10 => LoginReply(),
                        0x01 => RunBatch(sqlite, message),
                        // Attention: acknowledged with DONE_ATTN, as every batch has already been
                        // answered whole.
                        0x06 => Done(0x0020, 0, 0),
                        _ => ErrorReply($"TDS message type 0x{type:X2} is not supported by this stand-in"),
                    };
                    await WriteMessageAsync(stream, reply);
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
        }
    }

    private static async Task<(byte Type, byte[] Message)?> ReadMessageAsync(NetworkStream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            try
            {
                await stream.ReadExactlyAsync(header);
            }
            catch (EndOfStreamException)
            {
                return null;
            }

            var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            await stream.ReadExactlyAsync(payload);
            message.Write(payload);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], message.ToArray());
            }
        }
    }

    private static async Task WriteMessageAsync(NetworkStream stream, byte[] reply)
    {
        byte packetId = 1;
        int offset = 0;
        do
        {
            int length = Math.Min(PacketSize - 8, reply.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + length == reply.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            reply.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
            await stream.WriteAsync(packet);
            offset += length;
        }
        while (offset < reply.Length);
    }

    private static byte[] PreloginReply()
    {
        // Option table (token, big-endian offset and length), 0xFF, then the option data:
        // VERSION, ENCRYPTION = 0x02 (not supported, so no TLS is started) and MARS off.
        return new byte[]
        {
            0x00, 0x00, 0x10, 0x00, 0x06,
            0x01, 0x00, 0x16, 0x00, 0x01,
            0x04, 0x00, 0x17, 0x00, 0x01,
            0xFF,
            0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00,
            0x02,
            0x00,
        };
    }

    private static byte[] LoginReply()
    {
        var reply = new TokenWriter();
        // The login message is never read, so whatever database the client asks for, the reply
        // switches it to legacy; SQL Server would open the requested database or fail the login.
        reply.EnvChange(1, BVarChar("legacy"), BVarChar("master"));
        reply.EnvChange(7, [(byte)Collation.Length, .. Collation], [0]);
        reply.EnvChange(4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));

        byte[] programName = BVarChar("LegacySqlServer stand-in");
        reply.Byte(0xAD);
        reply.UInt16((ushort)(1 + 4 + programName.Length + 4));
        reply.Byte(0x01);
        reply.Bytes([0x74, 0x00, 0x00, 0x04]);
        reply.Bytes(programName);
        reply.Bytes([0x0F, 0x00, 0x07, 0xD0]);
        reply.Bytes(Done(0x0000, 0, 0));
        return reply.ToArray();
    }

    private byte[] RunBatch(SqliteConnection sqlite, byte[] message)
    {
        // ALL_HEADERS comes first; its first number is its own total length.
        int headersLength = BinaryPrimitives.ReadInt32LittleEndian(message);
        string sql = Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
        var reply = new TokenWriter();
        try
        {
            using SqliteCommand command = sqlite.CreateCommand();
            command.CommandText = sql;
            using SqliteDataReader reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                {
                    WriteResult(reader, reply);
                }
            }
            while (reader.NextResult());

            // One DONE closes the whole batch, where SQL Server sends one per statement. Its count
            // is SQLite's RecordsAffected, floored at 0 because that can be -1.
            reply.Bytes(Done(0x0010, 0, Math.Max(reader.RecordsAffected, 0)));
            return reply.ToArray();
        }
        catch (SqliteException exception)
        {
            return ErrorReply(exception.Message);
        }
    }

    private static void WriteResult(SqliteDataReader reader, TokenWriter reply)
    {
        // The column types come from the declared types in SQLite; a computed column has none,
        // and its first value's type decides (ROW_NUMBER() gives INTEGER, sent as bigint).
        var columnTypes = new string[reader.FieldCount];
        var body = new TokenWriter();
        long rowCount = 0;
        bool typesKnown = false;
        while (reader.Read())
        {
            if (!typesKnown)
            {
                ReadColumnTypes(reader, columnTypes);
                typesKnown = true;
            }

            body.Byte(0xD1);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                WriteValue(body, columnTypes[i], reader.IsDBNull(i) ? null : reader, i);
            }

            rowCount++;
        }

        if (!typesKnown)
        {
            ReadColumnTypes(reader, columnTypes);
        }

        reply.Byte(0x81);
        reply.UInt16((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            reply.UInt32(0);
            reply.UInt16(0x0001);
            WriteTypeInfo(reply, columnTypes[i]);
            reply.Bytes(BVarChar(reader.GetName(i)));
        }

        reply.Bytes(body.ToArray());
        reply.Bytes(Done(0x0010 | 0x0001, 0xC1, rowCount));
    }

    private static void ReadColumnTypes(SqliteDataReader reader, string[] columnTypes)
    {
        for (int i = 0; i < columnTypes.Length; i++)
        {
            columnTypes[i] = reader.GetDataTypeName(i).ToLowerInvariant() switch
            {
                "int" => "int",
                "bigint" or "integer" => "bigint",
                "decimal" or "numeric" => "decimal",
                "float" or "real" => "float",
                "datetime" => "datetime",
                "bit" => "bit",
                "varbinary" or "blob" => "varbinary",
                _ => "nvarchar",
            };
        }
    }

    private static void WriteTypeInfo(TokenWriter writer, string columnType)
    {
        switch (columnType)
        {
            case "int": writer.Bytes([0x26, 4]); break;
            case "bigint": writer.Bytes([0x26, 8]); break;
            case "decimal": writer.Bytes([0x6A, 17, DecimalPrecision, DecimalScale]); break;
            case "float": writer.Bytes([0x6D, 8]); break;
            case "datetime": writer.Bytes([0x6F, 8]); break;
            case "bit": writer.Bytes([0x68, 1]); break;
            // Every varbinary and nvarchar column is announced with a maximum of 8000 bytes,
            // whatever length was declared.
            case "varbinary": writer.Byte(0xA5); writer.UInt16(8000); break;
            default: writer.Byte(0xE7); writer.UInt16(8000); writer.Bytes(Collation); break;
        }
    }

    private static void WriteValue(TokenWriter writer, string columnType, SqliteDataReader? reader, int i)
    {
        bool variableLength = columnType is "nvarchar" or "varbinary";
        if (reader is null)
        {
            if (variableLength)
            {
                writer.UInt16(0xFFFF);
            }
            else
            {
                writer.Byte(0);
            }

            return;
        }

        switch (columnType)
        {
            case "int":
                writer.Byte(4);
                writer.UInt32((uint)(int)reader.GetInt64(i));
                break;
            case "bigint":
                writer.Byte(8);
                writer.UInt64((ulong)reader.GetInt64(i));
                break;
            case "decimal":
                decimal value = Math.Round(reader.GetDecimal(i), DecimalScale, MidpointRounding.AwayFromZero);
                int[] bits = decimal.GetBits(Math.Abs(decimal.Truncate(value * 10_000m)));
                writer.Byte(17);
                writer.Byte((byte)(value < 0 ? 0 : 1));
                writer.UInt32((uint)bits[0]);
                writer.UInt32((uint)bits[1]);
                writer.UInt32((uint)bits[2]);
                writer.UInt32(0);
                break;
            case "float":
                writer.Byte(8);
                writer.UInt64((ulong)BitConverter.DoubleToInt64Bits(reader.GetDouble(i)));
                break;
            case "datetime":
                DateTime dateTime = reader.GetDateTime(i);
                writer.Byte(8);
                writer.UInt32((uint)(dateTime.Date - SqlEpoch).Days);
                writer.UInt32((uint)Math.Round(dateTime.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
                break;
            case "bit":
                writer.Byte(1);
                writer.Byte((byte)(reader.GetBoolean(i) ? 1 : 0));
                break;
            case "varbinary":
                byte[] bytes = reader.GetFieldValue<byte[]>(i);
                writer.UInt16((ushort)bytes.Length);
                writer.Bytes(bytes);
                break;
            default:
                byte[] text = Encoding.Unicode.GetBytes(reader.GetString(i));
                writer.UInt16((ushort)text.Length);
                writer.Bytes(text);
                break;
        }
    }

    private static byte[] ErrorReply(string text)
    {
        byte[] messageText = Encoding.Unicode.GetBytes(text);
        byte[] serverName = BVarChar("LegacySqlServer");
        var reply = new TokenWriter();
        reply.Byte(0xAA);
        reply.UInt16((ushort)(4 + 1 + 1 + 2 + messageText.Length + serverName.Length + 1 + 4));
        // Every failure goes out as error 50000, state 1, severity 16, with SQLite's message text;
        // SQL Server sends each error's own number and severity.
        reply.UInt32(50000);
        reply.Byte(1);
        reply.Byte(16);
        reply.UInt16((ushort)text.Length);
        reply.Bytes(messageText);
        reply.Bytes(serverName);
        reply.Byte(0);
        reply.UInt32(1);
        reply.Bytes(Done(0x0002, 0, 0));
        return reply.ToArray();
    }

    private static byte[] Done(ushort status, ushort command, long rowCount)
    {
        var done = new TokenWriter();
        done.Byte(0xFD);
        done.UInt16(status);
        done.UInt16(command);
        done.UInt64((ulong)rowCount);
        return done.ToArray();
    }

    private static byte[] BVarChar(string text) => [(byte)text.Length, .. Encoding.Unicode.GetBytes(text)];

    /// <summary>
    /// Little-endian writer for the tokens of one reply (BinaryWriter always writes little-endian).
    /// </summary>
    private sealed class TokenWriter
    {
        private readonly MemoryStream stream = new();
        private readonly BinaryWriter writer;

        public TokenWriter() => writer = new BinaryWriter(stream);

        public void Byte(byte value) => writer.Write(value);

        public void Bytes(ReadOnlySpan<byte> value) => writer.Write(value);

        public void UInt16(ushort value) => writer.Write(value);

        public void UInt32(uint value) => writer.Write(value);

        public void UInt64(ulong value) => writer.Write(value);

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UInt16((ushort)(1 + newValue.Length + oldValue.Length));
            Byte(type);
            Bytes(newValue);
            Bytes(oldValue);
        }

        public byte[] ToArray() => stream.ToArray();
    }
}
