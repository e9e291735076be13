/*
 * Immutable patch note listing a version's changes under one category.
 */
using System.Text.Json.Serialization;

namespace ObraBex.Core.Models;

public sealed record PatchNote(
    PatchNoteCategory Category,
    string Version,
    DateTimeOffset ReleasedUtc,
    IReadOnlyList<string> Changes);
