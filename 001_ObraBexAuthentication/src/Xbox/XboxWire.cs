namespace ObraBex.Authentication.Xbox;

/// <summary>
/// The relying parties the sign-in hops depend on, gathered into one internal place so each
/// is stated exactly once.
/// </summary>
internal static class XboxWire
{
    /// <summary>
    /// The relying party Xbox Live user tokens are issued for.
    /// </summary>
    public const string XboxLiveRelyingParty = "http://auth.xboxlive.com";

    /// <summary>
    /// The relying party an XSTS token is requested for when it is to be exchanged with
    /// Minecraft Services.
    /// </summary>
    public const string MinecraftRelyingParty = "rp://api.minecraftservices.com/";
}
