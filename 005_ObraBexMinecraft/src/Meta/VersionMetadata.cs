using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ObraBex.Minecraft.Meta;

/// <summary>
/// A download entry (sha1, size, url, path, id, totalSize) used by both
/// version-level downloads and library artifacts.
/// </summary>
public sealed record DownloadEntry(
    string? Sha1,
    long Size,
    Uri? Url,
    string? Path = null,
    string? Id = null,
    long TotalSize = 0)
{
    /// <summary>
    /// Gets the SHA-1 checksum of the target file.
    /// </summary>
    [JsonPropertyName("sha1")]
    public string? Sha1 { get; init; } = Sha1;

    /// <summary>
    /// Gets the file size in bytes.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; init; } = Size;

    /// <summary>
    /// Gets the remote URL to download from.
    /// </summary>
    [JsonPropertyName("url")]
    public Uri? Url { get; init; } = Url;

    /// <summary>
    /// Gets the relative path used for the download.
    /// </summary>
    [JsonPropertyName("path")]
    public string? Path { get; init; } = Path;

    /// <summary>
    /// Gets the entry id.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; init; } = Id;

    /// <summary>
    /// Gets the total size in bytes.
    /// </summary>
    [JsonPropertyName("totalSize")]
    public long TotalSize { get; init; } = TotalSize;
}

/// <summary>
/// Client and Server are null when the JSON omits that side.
/// </summary>
public sealed record VersionDownloads(DownloadEntry? Client, DownloadEntry? Server)
{
    /// <summary>
    /// JSON names are lower camel case, set explicitly so that deserializing does not depend on
    /// serializer naming options.
    /// </summary>
    [JsonPropertyName("client")]
    public DownloadEntry? Client { get; init; } = Client;

    [JsonPropertyName("server")]
    public DownloadEntry? Server { get; init; } = Server;
}

/// <summary>
/// MajorVersion reads as 0 when the JSON has no majorVersion value.
/// </summary>
public sealed record JavaVersionRequirement(string? Component, int MajorVersion)
{
    [JsonPropertyName("component")]
    public string? Component { get; init; } = Component;

    [JsonPropertyName("majorVersion")]
    public int MajorVersion { get; init; } = MajorVersion;
}

/// <summary>
/// Logging setup; only the client section is read.
/// </summary>
public sealed record LoggingSection(LoggingClient? Client)
{
    [JsonPropertyName("client")]
    public LoggingClient? Client { get; init; } = Client;
}

/// <summary>
/// Argument, File and Type are each null when missing from the JSON, so callers must check each one
/// before use.
/// </summary>
public sealed record LoggingClient(
    string? Argument,
    DownloadEntry? File,
    string? Type)
{
    [JsonPropertyName("argument")]
    public string? Argument { get; init; } = Argument;

    /// <summary>
    /// File reuses DownloadEntry, so a logging config file carries the same sha1, size and url
    /// fields as other downloads.
    /// </summary>
    [JsonPropertyName("file")]
    public DownloadEntry? File { get; init; } = File;

    [JsonPropertyName("type")]
    public string? Type { get; init; } = Type;
}

/// <summary>
/// Library descriptor.
/// </summary>
public sealed record Library(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("downloads")] LibraryDownloads? Downloads,
    [property: JsonPropertyName("url")] Uri? Url,
    [property: JsonPropertyName("sha1")] string? Sha1,
    [property: JsonPropertyName("size")] long? Size,
    [property: JsonPropertyName("rules")] IReadOnlyList<Rule>? Rules);

/// <summary>
/// Library downloads section (artifact only).
/// </summary>
public sealed record LibraryDownloads(
    [property: JsonPropertyName("artifact")] DownloadEntry? Artifact);
