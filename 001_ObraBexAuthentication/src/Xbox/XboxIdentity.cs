namespace ObraBex.Authentication.Xbox;

/// <summary>The Xbox half of the Java sign-in: what Minecraft's own account server trades for a game session.</summary>
public sealed record XboxIdentity(string XstsToken, string UserHash, string? Xuid, DateTimeOffset ExpiresAtUtc)
{
    /// <summary>The <c>identityToken</c> the Minecraft account server expects: both halves joined.</summary>
    public string IdentityToken => $"XBL3.0 x={UserHash};{XstsToken}";

    // The generated ToString walks every property and would print both tokens.
    /// <inheritdoc />
    public override string ToString() => $"XboxIdentity(xuid {Xuid ?? "?"}, expires {ExpiresAtUtc:u})";
}
