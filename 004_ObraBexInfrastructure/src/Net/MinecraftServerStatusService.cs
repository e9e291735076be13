using Microsoft.Extensions.Logging;
using ObraBex.Core.Models;
using ObraBex.Core.Services;

namespace ObraBex.Infrastructure.Net;

/// <summary>
/// Determines whether a Minecraft server is online by performing a server
/// list ping (SLP) handshake.
/// </summary>
/// <remarks>
/// SLP is the read-only protocol the server list uses; it asks "are you
/// there and how busy" and never logs in or executes anything. It is plain
/// TCP carrying a handful of small packets, so no Minecraft client library
/// is needed.
/// </remarks>
public sealed class MinecraftServerStatusService : IServerStatusService
{
    private readonly ILogger<MinecraftServerStatusService> _logger;

    /// <summary>
    /// How long the whole handshake may take. A server that is on the
    /// network but does not answer must not leave the screen blocked.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <exception cref="ArgumentNullException"/>
    public MinecraftServerStatusService(ILogger<MinecraftServerStatusService> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>
    /// Queries the server. Connection failures come back as
    /// <see cref="ServerStatus.Offline"/>: a status screen showing many
    /// servers at once must never fail because one of them is down.
    /// </summary>
    public async Task<ServerStatus> QueryAsync(
        ServerDefinition server,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(server);

        using CancellationTokenSource deadline =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One deadline covers connect, status and ping together, so a server answering slowly at
        // each step still ends within Timeout.
        deadline.CancelAfter(Timeout);
        CancellationToken token = deadline.Token;

        try
        {
            using var tcp = new System.Net.Sockets.TcpClient { NoDelay = true };
            await tcp.ConnectAsync(server.Host, server.Port, token).ConfigureAwait(false);

            System.Net.Sockets.NetworkStream stream = tcp.GetStream();
            await using (stream.ConfigureAwait(false))
            {
                await stream.WriteAsync(
                    ServerListPing.BuildStatusRequest(server.Host, server.Port),
                    token).ConfigureAwait(false);

                string json = await ServerListPing.ReadStatusJsonAsync(stream, token)
                    .ConfigureAwait(false);
                ServerListPing.StatusReply reply = ServerListPing.ParseStatus(json);

                // Runs after the status reply on the same connection; a null result still yields
                // an online status.
                TimeSpan? latency = await MeasurePingAsync(stream, token).ConfigureAwait(false);

                // A missing player count or version is logged as -1 or "?" but passed on as null
                // in the result.
                StatusLog.Online(
                    _logger, server.Address, reply.PlayersOnline ?? -1,
                    reply.PlayerLimit ?? -1, reply.VersionName ?? "?");

                return new ServerStatus(
                    IsOnline: true,
                    PlayersOnline: reply.PlayersOnline,
                    PlayerLimit: reply.PlayerLimit,
                    Ping: latency,
                    VersionName: reply.VersionName,
                    Motd: reply.Motd,
                    CheckedUtc: DateTimeOffset.UtcNow);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw; // the caller asked to stop, that is not an answer about the server
        }
        catch (Exception ex) when (
            ex is System.Net.Sockets.SocketException or ArgumentException or IOException
                or InvalidDataException or System.Text.Json.JsonException or OperationCanceledException)
        {
            string reason = Describe(ex);
            StatusLog.Offline(_logger, server.Address, reason);
            return ServerStatus.Offline(DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Times the ping/pong exchange. A server that answered the status
    /// exchange but not the ping is still online — its player count is real
    /// even if latency could not be measured.
    /// </summary>
    private static async Task<TimeSpan?> MeasurePingAsync(
        System.Net.Sockets.NetworkStream stream,
        CancellationToken token)
    {
        // A random cookie so the pong can be matched to this ping rather than to stray bytes on
        // the stream.
        long cookie = BitConverter.ToInt64(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(sizeof(long)));

        try
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            await stream.WriteAsync(ServerListPing.BuildPing(cookie), token).ConfigureAwait(false);
            await ServerListPing.ReadPongAsync(stream, cookie, token).ConfigureAwait(false);
            return clock.Elapsed;
        }
        catch (Exception ex) when (
            ex is IOException or InvalidDataException or System.Net.Sockets.SocketException
                or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// The order matters: a cancel reads as a timeout, and an address error keeps its message so
    /// the log shows what was wrong.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        OperationCanceledException => "no answer within the time limit",
        ArgumentException => "the server address is not valid (" + ex.Message + ")",
        System.Net.Sockets.SocketException socket => socket.SocketErrorCode.ToString(),
        _ => ex.Message
    };
}

/// <summary>
/// Log events for <see cref="MinecraftServerStatusService"/>, source-generated
/// so a poll cycle over every server does no formatting when logging is off.
/// </summary>
internal static partial class StatusLog
{
    [LoggerMessage(
        EventId = 1501,
        Level = LogLevel.Debug,
        Message = "{Server} is online: {Online}/{Max} players, {Version}")]
    public static partial void Online(
        ILogger logger, string server, int online, int max, string version);

    [LoggerMessage(
        EventId = 1502,
        Level = LogLevel.Information,
        Message = "{Server} did not answer a status ping: {Reason}")]
    public static partial void Offline(ILogger logger, string server, string reason);
}
