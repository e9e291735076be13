namespace ObraBex.Core.IO;

/// <summary>The digest algorithms a <see cref="FileHash"/> can carry.</summary>
public enum HashAlgorithmKind
{
    /// <summary>SHA-1, as Mojang and Maven publish it.</summary>
    Sha1,

    /// <summary>SHA-256, as the pack's manifest and the update feed publish it.</summary>
    Sha256,
}
