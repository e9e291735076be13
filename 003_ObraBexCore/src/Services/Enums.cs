namespace ObraBex.Core.Services;

/// <summary>Why a sign-in failed, so callers can branch without parsing the message.</summary>
public enum AuthenticationFailure
{
    ActionFailed,
    UnknownError,
    ProviderUnavailable,
    NoXboxAccount,
    AccountUnavailable,
    ChildAccountManagement,
    ClientRejected,
    AccountDenied,
    ServiceError,
    NotOwned,
    ProfileUnavailable,
}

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
