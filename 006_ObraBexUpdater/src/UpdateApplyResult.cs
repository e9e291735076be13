namespace ObraBex.Updater;

/// <summary>
/// The outcome of applying an update.
/// </summary>
/// <param name="Succeeded">True when the new version runs; false when it was rolled back.</param>
/// <param name="Message">An account of what happened.</param>
public sealed record UpdateApplyResult(bool Succeeded, string? Message)
{
    /// <summary>
    /// One shared instance for every success; its Message is always null.
    /// </summary>
    public static UpdateApplyResult Healthy { get; } = new(true, null);

    /// <summary>
    /// Always reports failure, so Succeeded is false for every result built here.
    /// </summary>
    public static UpdateApplyResult RolledBack(string message) => new(false, message);
}
