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
