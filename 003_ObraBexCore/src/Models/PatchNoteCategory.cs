namespace ObraBex.Core.Models;

/// <summary>What part of the pack a patch note is about.</summary>
public enum PatchNoteCategory
{
    Modpack,
    Launcher,
    Server,
}
