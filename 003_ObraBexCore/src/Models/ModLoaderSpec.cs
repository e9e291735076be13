/*
 * Immutable record pairing a loader kind with its version string.
 */
namespace ObraBex.Core.Models;

public sealed record ModLoaderSpec(
    ModLoaderKind Kind,
    string Version);
