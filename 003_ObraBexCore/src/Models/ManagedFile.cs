/*
 * Immutable record describing one file by name, relative path, source URL, expected hash, size,
 * version and category.
 */
using ObraBex.Core.IO;

namespace ObraBex.Core.Models;

public sealed record ManagedFile(
    string Name,
    SafeRelativePath Path,
    Uri Url,
    FileHash Hash,
    long SizeInBytes,
    string Version,
    bool Required,
    ManagedFileCategory Category,
    string? Description = null);
