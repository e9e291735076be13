using System.Text.Json.Serialization;

namespace ObraBex.Minecraft.Java;

/// <summary>
/// Per-architecture file listing inside a JDK runtime manifest. Every
/// path is a forward-slash relative path inside the runtime directory
/// and lists whether it is a regular file, directory, or symlink.
/// </summary>
public sealed record JavaRuntimeFileListing(
    [property: JsonPropertyName("files")] IReadOnlyDictionary<string, JavaRuntimeEntry> Files);

/// <summary>One entry in a runtime file listing.</summary>
/// <param name="Type">One of <c>file</c>, <c>directory</c>, or <c>link</c>.</param>
/// <param name="Downloads">Download variants; <c>null</c> for directories and links.</param>
/// <param name="Executable">POSIX executable bit.</param>
/// <param name="Target">Symlink target; non-null only for <c>type == "link"</c>.</param>
public sealed record JavaRuntimeEntry(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("downloads")] JavaEntryDownloads? Downloads,
    [property: JsonPropertyName("executable")] bool Executable,
    [property: JsonPropertyName("target")] string? Target)
{
    /// <summary>True if this entry is a regular file.</summary>
    public bool IsFile => string.Equals(this.Type, "file", StringComparison.Ordinal);

    /// <summary>True if this entry is a directory.</summary>
    public bool IsDirectory => string.Equals(this.Type, "directory", StringComparison.Ordinal);

    /// <summary>True if this entry is a symlink.</summary>
    public bool IsLink => string.Equals(this.Type, "link", StringComparison.Ordinal);
}

/// <summary>
/// Download variants for a runtime file: the raw file and an optional
/// LZMA-compressed one.
/// </summary>
public sealed record JavaEntryDownloads(
    [property: JsonPropertyName("raw")] JavaFileDownload Raw,
    [property: JsonPropertyName("lzma")] JavaFileDownload? Lzma);

/// <summary>Hash + size + URL triple for a runtime download.</summary>
public sealed record JavaFileDownload(
    [property: JsonPropertyName("sha1")] string Sha1,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("url")] Uri Url);
