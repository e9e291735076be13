using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace ObraBex.Minecraft.Rules;

/// <summary>
/// The host an argument or library rule is evaluated against: the operating system, its architecture, its version, and the
/// enabled launch-parameter feature flags.
/// </summary>
public sealed record LaunchEnvironment
{
    /// <summary>Mojang's name for Windows in version manifests.</summary>
    public const string Windows = "windows";

    /// <summary>Mojang's name for macOS in version manifests.</summary>
    public const string MacOs = "osx";

    /// <summary>Mojang's name for Linux in version manifests.</summary>
    public const string Linux = "linux";

    /// <summary>
    /// One shared empty map, so environments made by Current never have null Features.
    /// </summary>
    private static readonly Dictionary<string, bool> EmptyFeatures = new();

    /// <summary>
    /// No argument is checked. RuleEvaluator reads Features whenever a rule lists feature flags, so
    /// Features must not be null then.
    /// </summary>
    public LaunchEnvironment(string OsName, string OsArch, Version OsVersion, IReadOnlyDictionary<string, bool> Features)
    {
        this.OsName = OsName;
        this.OsArch = OsArch;
        this.OsVersion = OsVersion;
        this.Features = Features;
    }

    /// <summary>
    /// init lets a with expression copy an environment with, say, a different OsArch.
    /// </summary>
    public string OsName { get; init; }

    public string OsArch { get; init; }

    public Version OsVersion { get; init; }

    /// <summary>
    /// Record equality compares this dictionary by reference, so two environments whose flags are
    /// equal but held in different dictionaries are not equal.
    /// </summary>
    public IReadOnlyDictionary<string, bool> Features { get; init; }

    /// <summary>
    /// Creates a deconstruction pattern for <see cref="LaunchEnvironment"/> using its own properties.
    /// </summary>
    /// <param name="OsName">Mojang's OS name the rule is expressed against, e.g. "windows".</param>
    /// <param name="OsArch">"x86", "x86_64", or "arm64" for the running process's architecture.</param>
    /// <param name="OsVersion">The OS version as reported by the host, for <c>os.version</c> rules.</param>
    /// <param name="Features">The enabled launch-parameter feature flags.</param>
    public void Deconstruct(out string OsName, out string OsArch, out Version OsVersion, out IReadOnlyDictionary<string, bool> Features)
    {
        OsName = this.OsName;
        OsArch = this.OsArch;
        OsVersion = this.OsVersion;
        Features = this.Features;
    }

    /// <summary>
    /// The host the launcher itself is running on.
    /// </summary>
    /// <param name="features">
    /// The launch-parameter feature flags to enable, or <see langword="null"/> for none.
    /// </param>
    public static LaunchEnvironment Current(IReadOnlyDictionary<string, bool>? features = null)
        => new(
            OsName: CurrentOsName(),
            OsArch: CurrentArch(),
            OsVersion: Environment.OSVersion.Version,
            Features: features ?? EmptyFeatures);

    private static string CurrentOsName()
    {
        if (OperatingSystem.IsWindows())
        {
            return Windows;
        }

        // Every operating system other than Windows and macOS is reported as Linux.
        return OperatingSystem.IsMacOS() ? MacOs : Linux;
    }

    // Manifests name the 32-bit arch "x86" and 64-bit "x86_64". ARM is included for portability.
    private static string CurrentArch() => RuntimeInformation.OSArchitecture switch
    {
        Architecture.X86 => "x86",
        Architecture.Arm => "arm32",
        Architecture.Arm64 => "arm64",
        _ => "x86_64",
    };
}
