/*
 * Groups the launcher's settings sections into one immutable record, supplies defaults, and
 * corrects memory limits against system memory by returning an adjusted copy plus a message.
 */
namespace ObraBex.Core.Models;

public sealed record LauncherSettings(
    GeneralSettings General,
    JavaSettings Java,
    MemorySettings Memory,
    VideoSettings Video,
    AdvancedSettings Advanced,
    string? SelectedShaderPack = null)
{
    public static LauncherSettings CreateDefault() =>
        new(
            General: new GeneralSettings(null, LauncherWindowBehaviour.Minimise, "en-US"),
            Java: new JavaSettings(true, null),
            Memory: new MemorySettings(2048, 4096),
            Video: new VideoSettings(1280, 720, false),
            Advanced: new AdvancedSettings());

    public (LauncherSettings Settings, string? Adjustment) WithValidatedMemory(int totalSystemMegabytes)
    {
        var validation = MemoryAllocation.Validate(Memory.MinimumMegabytes, Memory.MaximumMegabytes, totalSystemMegabytes);
        // Valid limits return this same instance with no message; otherwise only Memory is
        // replaced, using the minimum and maximum that the validation supplies.
        return validation.IsValid
            ? (this, null)
            : (this with { Memory = new MemorySettings(validation.MinimumMegabytes, validation.MaximumMegabytes) }, validation.Message);
    }
}
