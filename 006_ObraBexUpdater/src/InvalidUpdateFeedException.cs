using System;

namespace ObraBex.Updater;

/// <summary>
/// A launcher update feed was refused before anything was installed: it is not signed by
/// the trusted key, is the wrong kind of document or version, or names a file that looks
/// wrong. The message says which.
/// </summary>
public sealed class InvalidUpdateFeedException : InvalidOperationException
{
    /// <summary>Creates the exception with a message.</summary>
    /// <param name="message">A message that describes the error.</param>
    public InvalidUpdateFeedException(string message)
        : base("The launcher update was refused: " + message) { }

    /// <summary>Creates the exception with a message and the error that caused it.</summary>
    /// <param name="message">A message that describes the error.</param>
    /// <param name="inner">The error that caused the exception.</param>
    public InvalidUpdateFeedException(string message, Exception inner)
        : base("The launcher update was refused: " + message, inner) { }

    /// <summary>Creates the exception with a default message.</summary>
    public InvalidUpdateFeedException()
        : base("The launcher update was refused.") { }
}
