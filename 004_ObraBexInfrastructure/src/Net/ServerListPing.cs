/*
 * Builds and reads the packets of the Minecraft server list ping, a status exchange and an echo
 * check done over one stream. BuildStatusRequest returns the handshake and status request as two
 * frames back to back, ReadStatusJsonAsync reads the reply's JSON and ParseStatus pulls players,
 * version and description out of it. BuildPing and ReadPongAsync take the same cookie, and the
 * pong must echo it exactly. Each read method consumes exactly one framed packet through
 * ReadPacketAsync, so reads must follow the order in which the server sends packets. All members
 * are static and share no state beyond the constants.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace ObraBex.Infrastructure.Net;

/// <summary>
/// The packets of the Minecraft server list ping: a handshake in the status state, the status
/// request and its JSON reply, and the ping whose cookie the pong echoes. Every packet is framed
/// by a VarInt length and starts with a VarInt packet id.
/// </summary>
internal static class ServerListPing
{
    /// <summary>The protocol number sent in the handshake; -1 asks the server for its own.</summary>
    private const int ProtocolVersion = -1;

    /// <summary>
    /// Written as the handshake's last field; the value 1 moves the connection into the status
    /// state, where the status request and ping are understood.
    /// </summary>
    private const int NextStateStatus = 1;

    /// <summary>Largest reply accepted; a real status reply is a few kilobytes.</summary>
    private const int MaxPacketLength = 1 << 20;

    /// <summary>What the status reply says about the server.</summary>
    public sealed record StatusReply(int? PlayersOnline, int? PlayerLimit, string? VersionName, string? Motd);

    /// <summary>The handshake (packet 0x00, next state status) followed by the status request.</summary>
    public static byte[] BuildStatusRequest(string host, int port)
    {
        // Both checks run before any bytes are built, so a bad host or port never yields a partial
        // packet.
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        if (port is < 1 or > 65535)
        {
            throw new ArgumentException($"{port} is not a valid port.", nameof(port));
        }

        // The handshake body is built unframed first, because its VarInt length prefix can only be
        // written once the body's size is known.
        var handshake = new List<byte>();
        WriteVarInt(handshake, 0x00);
        // -1 is cast to uint inside WriteVarInt, so it goes out as the five bytes FF FF FF FF 0F.
        WriteVarInt(handshake, ProtocolVersion);
        var hostBytes = Encoding.UTF8.GetBytes(host);
        // The length prefix counts UTF-8 bytes, not characters, so a host with non-ASCII letters
        // gets a longer prefix than its string length.
        WriteVarInt(handshake, hostBytes.Length);
        handshake.AddRange(hostBytes);
        // The port is an unsigned 16-bit big-endian value, for example 25565 = 0x63DD is written
        // as 0x63 then 0xDD.
        handshake.Add((byte)(port >> 8));
        handshake.Add((byte)port);
        WriteVarInt(handshake, NextStateStatus);

        var packets = new List<byte>();
        Frame(packets, handshake);
        // The status request is packet 0x00 with no fields, so its whole frame is the two bytes 01
        // 00.
        Frame(packets, [0x00]);
        return [.. packets];
    }

    /// <summary>The ping packet (0x01) carrying the cookie.</summary>
    public static byte[] BuildPing(long cookie)
    {
        // The body is the id 0x01 plus eight cookie bytes, so its frame starts with the length 9.
        var body = new List<byte> { 0x01 };
        var value = new byte[sizeof(long)];
        BinaryPrimitives.WriteInt64BigEndian(value, cookie);
        body.AddRange(value);
        var packet = new List<byte>();
        Frame(packet, body);
        return [.. packet];
    }

    /// <summary>Reads the status reply packet and returns its JSON text.</summary>
    public static async Task<string> ReadStatusJsonAsync(Stream stream, CancellationToken cancellationToken)
    {
        // ReadPacketAsync has already decoded the packet id, and offset points just past it.
        var (id, body, offset) = await ReadPacketAsync(stream, cancellationToken).ConfigureAwait(false);
        if (id != 0x00)
        {
            throw new InvalidDataException($"Expected a status reply, got packet {id}.");
        }

        // The JSON is a VarInt byte count followed by UTF-8 text; a negative count or one running
        // past the body means the text was truncated or malformed.
        var length = ReadVarInt(body, ref offset);
        if (length < 0 || offset + length > body.Length)
        {
            throw new InvalidDataException("The status reply's text is cut short.");
        }

        return Encoding.UTF8.GetString(body, offset, length);
    }

    /// <summary>Reads the pong and checks it echoes <paramref name="cookie"/>.</summary>
    public static async Task ReadPongAsync(Stream stream, long cookie, CancellationToken cancellationToken)
    {
        var (id, body, offset) = await ReadPacketAsync(stream, cancellationToken).ConfigureAwait(false);
        // After the id, the pong body must hold exactly the eight cookie bytes, no more and no
        // fewer.
        if (id != 0x01 || body.Length - offset != sizeof(long))
        {
            throw new InvalidDataException($"Expected a pong, got packet {id}.");
        }

        if (BinaryPrimitives.ReadInt64BigEndian(body.AsSpan(offset)) != cookie)
        {
            throw new InvalidDataException("The pong did not echo the ping's cookie.");
        }
    }

    /// <summary>
    /// Reads players, version and description; the description is a plain string or a text
    /// component whose <c>text</c> and <c>extra</c> parts are joined.
    /// </summary>
    public static StatusReply ParseStatus(string json)
    {
        // Malformed JSON makes Parse throw before any field is read; the document is disposed when
        // the method returns.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The status reply is not a JSON object.");
        }

        int? online = null, limit = null;
        // A missing or non-object players entry leaves both counts null rather than failing the
        // whole reply.
        if (root.TryGetProperty("players", out var players) && players.ValueKind == JsonValueKind.Object)
        {
            online = ReadInt(players, "online");
            limit = ReadInt(players, "max");
        }

        string? version = null;
        if (root.TryGetProperty("version", out var versionElement) && versionElement.ValueKind == JsonValueKind.Object
            && versionElement.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
        {
            version = name.GetString();
        }

        // The description may be a string, an array or a text component; ReadText reduces any of
        // these to plain text.
        string? motd = root.TryGetProperty("description", out var description) ? ReadText(description) : null;
        return new StatusReply(online, limit, version, motd);
    }

    /// <summary>
    /// Yields null when the property is absent or its number has a fraction or falls outside Int32.
    /// </summary>
    private static int? ReadInt(JsonElement parent, string property) =>
        parent.TryGetProperty(property, out var value) && value.TryGetInt32(out var number) ? number : null;

    private static string? ReadText(JsonElement component)
    {
        // Recurses through text components. An object yields its text followed by its extra, and
        // an array concatenates its elements. Other kinds yield null, which Concat and Append
        // treat as empty. For example, {"text":"A","extra":[{"text":"B"},"C"]} gives "ABC".
        switch (component.ValueKind)
        {
            case JsonValueKind.String:
                return component.GetString();
            case JsonValueKind.Array:
                return string.Concat(component.EnumerateArray().Select(ReadText));
            case JsonValueKind.Object:
                var text = new StringBuilder();
                if (component.TryGetProperty("text", out var own))
                {
                    text.Append(ReadText(own));
                }

                if (component.TryGetProperty("extra", out var extra))
                {
                    text.Append(ReadText(extra));
                }

                return text.ToString();
            default:
                return null;
        }
    }

    private static async Task<(int Id, byte[] Body, int Offset)> ReadPacketAsync(Stream stream, CancellationToken cancellationToken)
    {
        var length = await ReadVarIntAsync(stream, cancellationToken).ConfigureAwait(false);
        // A length of at least 1 is required because the body must hold the packet id. The upper
        // bound keeps a bogus length from making the reader allocate more than 1 MiB.
        if (length is < 1 or > MaxPacketLength)
        {
            throw new InvalidDataException($"A packet of {length} bytes is not valid.");
        }

        var body = new byte[length];
        // ReadExactlyAsync throws EndOfStreamException if the connection ends before the body is
        // filled.
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        var offset = 0;
        var id = ReadVarInt(body, ref offset);
        return (id, body, offset);
    }

    private static void Frame(List<byte> output, IReadOnlyCollection<byte> body)
    {
        WriteVarInt(output, body.Count);
        output.AddRange(body);
    }

    private static void WriteVarInt(List<byte> output, int value)
    {
        // Working on a uint makes the shift logical, so negative values end after five bytes
        // instead of keeping their sign bits. For example, 300 is written as AC 02.
        var remaining = (uint)value;
        do
        {
            var b = (byte)(remaining & 0x7F);
            remaining >>= 7;
            // The high bit marks that another byte follows and is set on every byte except the
            // last.
            output.Add(remaining != 0 ? (byte)(b | 0x80) : b);
        }
        while (remaining != 0);
    }

    private static int ReadVarInt(byte[] buffer, ref int offset)
    {
        var result = 0;
        for (var shift = 0; ; shift += 7)
        {
            // The shifts 0, 7, 14, 21 and 28 allow five bytes; a sixth byte would reach 35 and is
            // rejected.
            if (shift >= 35)
            {
                throw new InvalidDataException("A VarInt is longer than five bytes.");
            }

            if (offset >= buffer.Length)
            {
                throw new InvalidDataException("A VarInt is cut short.");
            }

            var b = buffer[offset++];
            // Groups arrive least significant first; for the bytes AC 02 this gives 0x2C | (2 <<
            // 7) = 300.
            result |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                return result;
            }
        }
    }

    private static async Task<int> ReadVarIntAsync(Stream stream, CancellationToken cancellationToken)
    {
        var result = 0;
        // The stream is read one byte at a time so that no byte past the VarInt is consumed before
        // the packet body is read.
        var one = new byte[1];
        for (var shift = 0; ; shift += 7)
        {
            if (shift >= 35)
            {
                throw new InvalidDataException("A VarInt is longer than five bytes.");
            }

            // ReadAsync returns 0 only at end of stream, which here means the server closed the
            // connection.
            if (await stream.ReadAsync(one, cancellationToken).ConfigureAwait(false) == 0)
            {
                throw new EndOfStreamException("The server closed the connection.");
            }

            result |= (one[0] & 0x7F) << shift;
            if ((one[0] & 0x80) == 0)
            {
                return result;
            }
        }
    }
}
