/*
 * Describes an update feed as two immutable records that System.Text.Json maps to and from
 * camelCase member names. The document record carries a kind, a schema version, a version, a
 * publish time, release notes and a list of files, with one file record per entry holding its
 * name, URL, SHA-256 text and size. Both records take every value through a constructor and expose
 * it through init-only properties and a matching Deconstruct.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ObraBex.Updater;

#nullable enable

/// <summary>
/// Record value equality compares Files with the list's own Equals, which for an ordinary List is
/// reference identity, so two documents with equal but separate lists are unequal.
/// </summary>
internal sealed record UpdateFeedDocument
{
    /// <summary>Initializes a new instance of the <see cref="UpdateFeedDocument"/> record.</summary>
    /// <param name="Kind">Value for <see cref="Kind"/>.</param>
    /// <param name="SchemaVersion">Value for <see cref="SchemaVersion"/>.</param>
    /// <param name="Version">Value for <see cref="Version"/>.</param>
    /// <param name="PublishedUtc">Value for <see cref="PublishedUtc"/>.</param>
    /// <param name="ReleaseNotes">Value for <see cref="ReleaseNotes"/>.</param>
    /// <param name="Files">Value for <see cref="Files"/>.</param>
    public UpdateFeedDocument(string? Kind, int SchemaVersion, string? Version, System.DateTimeOffset PublishedUtc, string? ReleaseNotes, System.Collections.Generic.IReadOnlyList<global::ObraBex.Updater.UpdateFeedFile>? Files)
    {
        // The null-forgiving operator lets a null argument through, so Kind, Version, ReleaseNotes
        // and Files can hold null despite their non-nullable types, and code reading them has to
        // allow for that.
        this.Kind = Kind!;
        this.SchemaVersion = SchemaVersion;
        this.Version = Version!;
        this.PublishedUtc = PublishedUtc;
        this.ReleaseNotes = ReleaseNotes!;
        this.Files = Files!;
    }

    /// <summary>
    /// Each attribute fixes the JSON member name, so renaming the C# property does not change the
    /// wire format.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyNameAttribute("kind")]
    public string Kind { get; init; }

    [global::System.Text.Json.Serialization.JsonPropertyNameAttribute("schemaVersion")]
    public int SchemaVersion { get; init; }

    [global::System.Text.Json.Serialization.JsonPropertyNameAttribute("version")]
    public string Version { get; init; }

    [global::System.Text.Json.Serialization.JsonPropertyNameAttribute("publishedUtc")]
    public System.DateTimeOffset PublishedUtc { get; init; }

    [global::System.Text.Json.Serialization.JsonPropertyNameAttribute("releaseNotes")]
    public string ReleaseNotes { get; init; }

    [global::System.Text.Json.Serialization.JsonPropertyNameAttribute("files")]
    public System.Collections.Generic.IReadOnlyList<global::ObraBex.Updater.UpdateFeedFile> Files { get; init; }

    /// <summary>
    /// Yields the six values in constructor order, so positional patterns and tuple deconstruction
    /// line up with the constructor parameters.
    /// </summary>
    public void Deconstruct(out string Kind, out int SchemaVersion, out string Version, out System.DateTimeOffset PublishedUtc, out string ReleaseNotes, out System.Collections.Generic.IReadOnlyList<global::ObraBex.Updater.UpdateFeedFile> Files)
    {
        Kind = this.Kind;
        SchemaVersion = this.SchemaVersion;
        Version = this.Version;
        PublishedUtc = this.PublishedUtc;
        ReleaseNotes = this.ReleaseNotes;
        Files = this.Files;
    }
}

internal sealed record UpdateFeedFile
{
    /// <summary>Initializes a new instance of the <see cref="UpdateFeedFile"/> record.</summary>
    /// <param name="Name">Value for <see cref="Name"/>.</param>
    /// <param name="Url">Value for <see cref="Url"/>.</param>
    /// <param name="Sha256">Value for <see cref="Sha256"/>.</param>
    /// <param name="Size">Value for <see cref="Size"/>.</param>
    public UpdateFeedFile(string? Name, string? Url, string? Sha256, long Size)
    {
        // As in the document record, a null Name, Url or Sha256 is stored unchecked, while Size,
        // being a long, cannot be null.
        this.Name = Name!;
        this.Url = Url!;
        this.Sha256 = Sha256!;
        this.Size = Size;
    }

    [global::System.Text.Json.Serialization.JsonPropertyNameAttribute("name")]
    public string Name { get; init; }

    [global::System.Text.Json.Serialization.JsonPropertyNameAttribute("url")]
    public string Url { get; init; }

    [global::System.Text.Json.Serialization.JsonPropertyNameAttribute("sha256")]
    public string Sha256 { get; init; }

    [global::System.Text.Json.Serialization.JsonPropertyNameAttribute("size")]
    public long Size { get; init; }

    /// <summary>
    /// Output order matches the constructor: name, URL, hash text, size.
    /// </summary>
    public void Deconstruct(out string Name, out string Url, out string Sha256, out long Size)
    {
        Name = this.Name;
        Url = this.Url;
        Sha256 = this.Sha256;
        Size = this.Size;
    }
}
