// Stands in for the pack's Minecraft server, as far as the launcher sees it: answers the server
// list ping (handshake, status request, ping and pong) on a TCP port.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ObraBex.StandIns;

public sealed class MinecraftServer(int playersOnline) : IDisposable
{
    private TcpListener? _listener;

    public int Port => ((IPEndPoint)_listener!.LocalEndpoint).Port;

    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener!.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => AnswerAsync(client));
        }
    }

    private async Task AnswerAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var handshake = await ReadPacketAsync(stream).ConfigureAwait(false);
                if (handshake[0] != 0x00 || handshake[^1] != 0x01)
                {
                    return; // only the status state is served
                }

                if ((await ReadPacketAsync(stream).ConfigureAwait(false))[0] != 0x00)
                {
                    return;
                }

                var status = Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["version"] = new JsonObject { ["name"] = Mojang.MinecraftVersion, ["protocol"] = 767 },
                    ["players"] = new JsonObject { ["max"] = 50, ["online"] = playersOnline },
                    ["description"] = new JsonObject { ["text"] = "ObraBex ", ["extra"] = new JsonArray(new JsonObject { ["text"] = "stand-in server" }) },
                }.ToJsonString());
                await WritePacketAsync(stream, [0x00, .. VarInt(status.Length), .. status]).ConfigureAwait(false);

                var ping = await ReadPacketAsync(stream).ConfigureAwait(false);
                if (ping[0] == 0x01)
                {
                    await WritePacketAsync(stream, ping).ConfigureAwait(false); // the pong echoes the cookie
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException)
            {
            }
        }
    }

    private static byte[] VarInt(int value)
    {
        var bytes = new List<byte>();
        var remaining = (uint)value;
        do
        {
            var b = (byte)(remaining & 0x7F);
            remaining >>= 7;
            bytes.Add(remaining != 0 ? (byte)(b | 0x80) : b);
        }
        while (remaining != 0);
        return [.. bytes];
    }

    private static async Task<byte[]> ReadPacketAsync(Stream stream)
    {
        int length = 0, shift = 0, b;
        do
        {
            b = stream.ReadByte();
            if (b < 0 || shift > 28)
            {
                throw new InvalidDataException("bad packet length");
            }

            length |= (b & 0x7F) << shift;
            shift += 7;
        }
        while ((b & 0x80) != 0);
        if (length is < 1 or > 65536)
        {
            throw new InvalidDataException("bad packet length");
        }

        var body = new byte[length];
        await stream.ReadExactlyAsync(body).ConfigureAwait(false);
        return body;
    }

    private static async Task WritePacketAsync(Stream stream, byte[] body) =>
        await stream.WriteAsync((byte[])[.. VarInt(body.Length), .. body]).ConfigureAwait(false);

    public void Dispose() => _listener?.Stop();
}
