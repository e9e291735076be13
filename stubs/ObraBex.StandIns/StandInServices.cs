// Stands in for everything outside the launcher at once: starts the web hosts and the Minecraft
// server together, for the program below and for tests.
using System.Net;
using System.Net.Sockets;

namespace ObraBex.StandIns;

/// <summary>The running stand-ins.</summary>
public sealed class StandInServices : IDisposable
{
    private readonly Site _site = new();
    private readonly MinecraftServer _server;
    private readonly Signer _signer;

    private StandInServices(int httpPort, int pingPort, string updateVersion)
    {
        _signer = new Signer(Signer.DefaultKeyPath);
        _server = new MinecraftServer(playersOnline: 7);
        new SignIn(SignIn.DefaultAccountsPath).Register(_site);
        Mojang.Register(_site);
        Fabric.Register(_site);
        new PackServer(_signer, updateVersion).Register(_site);
        HttpPort = httpPort == 0 ? FreePort() : httpPort;
        _site.Start(HttpPort);
        _server.Start(pingPort);
    }

    public int HttpPort { get; }

    public int PingPort => _server.Port;

    /// <summary>Where a host is served: <c>http://127.0.0.1:port/host</c>.</summary>
    public string BaseUrl(string host) => $"http://127.0.0.1:{HttpPort}/{host}";

    /// <summary>Every host served, for HostOverrides.</summary>
    public static IReadOnlyList<string> Hosts { get; } =
    [
        "user.auth.xboxlive.com", "xsts.auth.xboxlive.com", "api.minecraftservices.com",
        "piston-meta.mojang.com", "piston-data.mojang.com", "libraries.minecraft.net", "resources.download.minecraft.net",
        "meta.fabricmc.net", "maven.fabricmc.net", PackServer.Host,
    ];

    /// <summary>Starts on the given ports; 0 picks free ones.</summary>
    public static StandInServices Start(int httpPort = 0, int pingPort = 0, string updateVersion = "1.1.0") =>
        new(httpPort, pingPort, updateVersion);

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        _site.Dispose();
        _server.Dispose();
        _signer.Dispose();
    }
}
