namespace ObraBex.Core.Services;

/// <summary>What one synchronisation pass does with a managed file.</summary>
public enum ManagedFileAction
{
    /// <summary>The file is in place and as expected.</summary>
    None,

    /// <summary>The file is missing and is fetched.</summary>
    Download,

    /// <summary>The last install laid down another version of the file; the new one is fetched.</summary>
    Replace,

    /// <summary>The file is damaged: it is moved aside and fetched again.</summary>
    Quarantine,

    /// <summary>The last install laid the file down, and the manifest no longer lists it.</summary>
    RemoveOrphan,
}
