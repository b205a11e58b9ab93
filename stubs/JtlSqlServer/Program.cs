// Stand-in für den SQL Server der JTL-Wawi, der hier nicht zu haben ist.
// Start: dotnet JtlSqlServer.dll <port> <benutzer> <passwort> <seed.sql>   (hört nur auf 127.0.0.1)
// Spricht so viel TDS, wie System.Data.SqlClient zum Anmelden und für SQL-Batches braucht:
// PRELOGIN (ohne Verschlüsselung), LOGIN7 (nur Benutzer/Passwort vom Start, sonst Fehler 18456),
// SQL-Batch: der Text läuft in SQLite auf einer In-Memory-Datenbank aus der Seed-Datei;
// Ergebnisse gehen als COLMETADATA/ROW/DONE zurück, SQLite-Fehler als ERROR-Token.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

if (args.Length < 4 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("Aufruf: JtlSqlServer <port> <benutzer> <passwort> <seed.sql>");
    return 2;
}

// Batches run as SQLite SQL on an in-memory database seeded from the file, not as T-SQL as on SQL
// Server. All sessions share this one connection.
var database = new SqliteConnection("Data Source=:memory:");
database.Open();
using (var seed = database.CreateCommand())
{
    seed.CommandText = File.ReadAllText(args[3]);
    seed.ExecuteNonQuery();
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"JtlSqlServer-Stand-in hört auf 127.0.0.1,{port}");

while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    var session = new TdsSession(client.GetStream(), args[1], args[2], database);
    new Thread(() =>
    {
        try { session.Run(); }
        catch (Exception ex) when (ex is IOException or EndOfStreamException) { }
        finally { client.Dispose(); }
    }) { IsBackground = true }.Start();
}

/// <summary>Eine Client-Verbindung: liest TDS-Nachrichten und beantwortet sie.</summary>
class TdsSession(Stream stream, string user, string password, SqliteConnection database)
{
    const byte Reply = 0x04;
    const int PacketSize = 4096;

    public void Run()
    {
        while (true)
        {
            (byte type, byte[] data) = ReadMessage();
            switch (type)
            {
                case 0x12: Send(PreLoginReply()); break;
                case 0x10: Send(LoginReply(data)); break;
                case 0x01: Send(BatchReply(data)); break;
                case 0x06: Send(Done(0x0020, 0, 0)); break;
                // Any message type not handled above, including remote procedure calls that SQL
                // Server accepts, gets an error reply instead.
                default: Send(Error(2812, $"TDS-Pakettyp 0x{type:X2} wird vom Stand-in nicht unterstützt", 16), Done(0x0002, 0, 0)); break;
            }
        }
    }

    // Pakete bis zum Ende der Nachricht (Status EOM) zusammensetzen
    (byte, byte[]) ReadMessage()
    {
        var data = new MemoryStream();
        byte[] header = new byte[8];
        while (true)
        {
            stream.ReadExactly(header);
            int length = (header[2] << 8) | header[3];
            byte[] body = new byte[length - 8];
            stream.ReadExactly(body);
            data.Write(body);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], data.ToArray());
            }
        }
    }

    void Send(params byte[][] tokens)
    {
        byte[] message = tokens.SelectMany(t => t).ToArray();
        int offset = 0;
        do
        {
            int chunk = Math.Min(PacketSize - 8, message.Length - offset);
            bool last = offset + chunk == message.Length;
            int length = chunk + 8;
            stream.Write([Reply, (byte)(last ? 0x01 : 0x00), (byte)(length >> 8), (byte)length, 0, 0, 1, 0]);
            stream.Write(message, offset, chunk);
            offset += chunk;
        }
        while (offset < message.Length);
        stream.Flush();
    }

    /// <summary>
    /// The reply reports encryption as not supported, so a client that requires encryption cannot
    /// connect, unlike with a SQL Server that offers TLS.
    /// </summary>
    static byte[] PreLoginReply()
    {
        // VERSION (6 Bytes), ENCRYPTION = NOT_SUP (2), INSTOPT = 0, MARS = 0, Ende 0xFF
        byte[] table = [0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF];
        byte[] values = [16, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00];
        return [.. table, .. values];
    }

    byte[] LoginReply(byte[] login)
    {
        string Field(int position)
        {
            int offset = BitConverter.ToUInt16(login, position);
            int chars = BitConverter.ToUInt16(login, position + 2);
            return Encoding.Unicode.GetString(login, offset, chars * 2);
        }

        string loginUser = Field(40);
        int passwordOffset = BitConverter.ToUInt16(login, 44);
        int passwordChars = BitConverter.ToUInt16(login, 46);
        // Passwort entschlüsseln: XOR 0xA5, dann Halbbytes tauschen
        byte[] raw = login.Skip(passwordOffset).Take(passwordChars * 2)
            .Select(b => (byte)(b ^ 0xA5)).Select(b => (byte)(((b & 0x0F) << 4) | (b >> 4))).ToArray();
        string loginPassword = Encoding.Unicode.GetString(raw);

        // Only the single user and password given at startup are accepted, whereas SQL Server
        // checks them against its own logins.
        if (loginUser != user || loginPassword != password)
        {
            return [.. Error(18456, $"Login failed for user '{loginUser}'.", 14), .. Done(0x0002, 0, 0)];
        }

        var ack = new TokenWriter();
        ack.Byte(0x01);
        ack.Bytes([0x74, 0x00, 0x00, 0x04]);
        ack.BVarChar("JtlSqlServer");
        ack.Bytes([16, 0, 0x07, 0xD0]);
        return [.. ack.Token(0xAD), .. Done(0x0000, 0, 0)];
    }

    byte[] BatchReply(byte[] batch)
    {
        int headers = BitConverter.ToInt32(batch, 0);
        string sql = Encoding.Unicode.GetString(batch, headers, batch.Length - headers);
        var reply = new List<byte>();
        try
        {
            lock (database)
            {
                using var command = database.CreateCommand();
                command.CommandText = sql;
                using var reader = command.ExecuteReader();
                do
                {
                    var rows = new List<object?[]>();
                    while (reader.Read())
                    {
                        var row = new object?[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                    if (reader.FieldCount > 0)
                    {
                        reply.AddRange(ResultSet(reader, rows));
                    }
                }
                while (reader.NextResult());
                reply.AddRange(Done(0x0010, 0xC1, reader.RecordsAffected < 0 ? 0 : reader.RecordsAffected));
            }
        }
        catch (SqliteException ex)
        {
            // Every SQLite error is reported as number 50000 with severity 16, whereas SQL Server
            // returns a specific number for each error.
            reply.AddRange(Error(50000, ex.Message, 16));
            reply.AddRange(Done(0x0002, 0, 0));
        }
        return [.. reply];
    }

    // Spaltentyp aus den Werten: nur Ganzzahlen -> bigint, nur Zahlen -> float, sonst nvarchar
    static byte[] ResultSet(SqliteDataReader reader, List<object?[]> rows)
    {
        var meta = new TokenWriter();
        meta.UShort(reader.FieldCount);
        var types = new byte[reader.FieldCount];
        for (int i = 0; i < reader.FieldCount; i++)
        {
            var values = rows.Select(r => r[i]).Where(v => v != null).ToList();
            // Because the type comes from the returned values, a column with only nulls, or with
            // no rows at all, is sent as text. On SQL Server, the declared column type decides.
            types[i] = values.Count > 0 && values.All(v => v is long) ? (byte)0x26
                : values.Count > 0 && values.All(v => v is long or double) ? (byte)0x6D
                : (byte)0xE7;
            meta.UInt(0);
            meta.UShort(0x0001);
            meta.Byte(types[i]);
            if (types[i] == 0xE7)
            {
                meta.UShort(8000);
                meta.Bytes([0x09, 0x04, 0xD0, 0x00, 0x34]);
            }
            else
            {
                meta.Byte(8);
            }
            meta.BVarChar(reader.GetName(i));
        }

        var result = new List<byte> { 0x81 };
        result.AddRange(meta.ToArray());
        foreach (object?[] row in rows)
        {
            var data = new TokenWriter();
            data.Byte(0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                switch (types[i], row[i])
                {
                    case (0xE7, null): data.UShort(0xFFFF); break;
                    case (0xE7, object text):
                        byte[] chars = Encoding.Unicode.GetBytes(Convert.ToString(text, CultureInfo.InvariantCulture) ?? "");
                        data.UShort(chars.Length);
                        data.Bytes(chars);
                        break;
                    case (_, null): data.Byte(0); break;
                    case (0x26, object number): data.Byte(8); data.Bytes(BitConverter.GetBytes((long)number)); break;
                    case (_, object number): data.Byte(8); data.Bytes(BitConverter.GetBytes(Convert.ToDouble(number))); break;
                }
            }
            result.AddRange(data.ToArray());
        }
        result.AddRange(Done(0x0011, 0xC1, rows.Count));
        return [.. result];
    }

    static byte[] Done(int status, int command, long rows)
    {
        var done = new TokenWriter();
        done.Byte(0xFD);
        done.UShort(status);
        done.UShort(command);
        done.Bytes(BitConverter.GetBytes(rows));
        return done.ToArray();
    }

    static byte[] Error(int number, string message, byte severity)
    {
        var error = new TokenWriter();
        error.Bytes(BitConverter.GetBytes(number));
        error.Byte(1);
        error.Byte(severity);
        error.UShort(message.Length);
        error.Bytes(Encoding.Unicode.GetBytes(message));
        error.BVarChar("JtlSqlServer");
        error.BVarChar("");
        error.Bytes(BitConverter.GetBytes(1));
        return error.Token(0xAA);
    }
}

/// <summary>Schreibt TDS-Werte (little-endian).</summary>
class TokenWriter
{
    readonly MemoryStream buffer = new();

    public void Byte(byte value) => buffer.WriteByte(value);
    public void Bytes(byte[] values) => buffer.Write(values);
    public void UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));
    public void UInt(uint value) => Bytes(BitConverter.GetBytes(value));

    public void BVarChar(string text)
    {
        Byte((byte)text.Length);
        Bytes(Encoding.Unicode.GetBytes(text));
    }

    public byte[] ToArray() => buffer.ToArray();

    // Token mit vorangestellter Länge (USHORT)
    public byte[] Token(byte type) => [type, .. BitConverter.GetBytes((ushort)buffer.Length), .. buffer.ToArray()];
}
