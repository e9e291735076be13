namespace ObraBex.Updater;

/// <summary>
/// Where the launcher looks for its own updates. The feed is fetched over HTTP
/// and is only trusted once its signature checks out.
/// </summary>
public sealed class UpdateOptions
{
    /// <summary>
    /// Name of the configuration section holding these settings; the registration and the settings
    /// file must use this same name.
    /// </summary>
    public const string SectionName = "Updates";

    /// <summary>
    /// The URL of the signed launcher feed. Must sit on a host that the
    /// launcher's URL allow list accepts: an update feed pointing elsewhere is
    /// rejected before it is ever read.
    /// </summary>
    public string? FeedUrl { get; set; }

    /// <summary>
    /// The version the launcher considers itself to be, overriding the assembly version.
    /// Normal operation uses the running assembly's own version.
    /// </summary>
    public string? CurrentVersionOverride { get; set; }
}
