using ObraBex.Core.Services;

namespace ObraBex.Authentication.Xbox;

/// <summary>A failure of the Xbox half of the sign-in, carrying the reason rather than just an exception type.</summary>
public sealed class XboxAuthenticationException : InvalidOperationException
{
    /// <summary>Reports a failure with its domain reason attached.</summary>
    public XboxAuthenticationException(AuthenticationFailure failure, string message) : base(message) => Failure = failure;

    /// <summary>Reports a failure with its domain reason and wraps the call that hit it.</summary>
    public XboxAuthenticationException(AuthenticationFailure failure, string message, Exception inner)
        : base(message, inner) => Failure = failure;

    /// <summary>Reports a failure of no more specific kind.</summary>
    public XboxAuthenticationException(string message) : base(message) { }

    /// <summary>Reports a failure of no more specific kind, wrapping the call that hit it.</summary>
    public XboxAuthenticationException(string message, Exception inner) : base(message, inner) { }

    /// <summary>Reports a failure of no more specific kind with a generic message.</summary>
    public XboxAuthenticationException() : base("Xbox Live authentication failed.") { }

    /// <summary>The domain reason, so callers can branch without parsing the message.</summary>
    public AuthenticationFailure Failure { get; } = AuthenticationFailure.ActionFailed;
}
