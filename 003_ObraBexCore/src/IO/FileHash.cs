using System.Security.Cryptography;

namespace ObraBex.Core.IO;

/// <summary>
/// A file digest - an algorithm plus the expected hex string, lower-cased and
/// validated at construction.
/// </summary>
public readonly record struct FileHash
{
    /// <summary>
    /// Only reachable through TryParse and FromBytes, so Value always has the algorithm's exact
    /// length in lower-case hex, except in a default instance.
    /// </summary>
    private FileHash(HashAlgorithmKind algorithm, string value)
    {
        Algorithm = algorithm;
        Value = value;
    }

    /// <summary>The algorithm that produced <see cref="Value"/>.</summary>
    public HashAlgorithmKind Algorithm { get; }

    /// <summary>
    /// The digest as lower-case hex: 40 characters for <see cref="HashAlgorithmKind.Sha1"/>,
    /// 64 for <see cref="HashAlgorithmKind.Sha256"/>.
    /// </summary>
    public string Value { get; }

    /// <summary>Expected hex length for an algorithm.</summary>
    public static int HexLengthOf(HashAlgorithmKind algorithm) => algorithm switch
    {
        HashAlgorithmKind.Sha1 => 40,
        HashAlgorithmKind.Sha256 => 64,
        _ => throw new ArgumentOutOfRangeException(nameof(algorithm)),
    };

    /// <summary>
    /// Parses a hex digest, returning false rather than throwing for anything
    /// that is not exactly the right length of hexadecimal. Whitespace is
    /// trimmed first.
    /// </summary>
    public static bool TryParse(HashAlgorithmKind algorithm, string? value, out FileHash hash)
    {
        // Out parameter must be assigned on every path; callers get the default struct, with a
        // null Value, on failure.
        hash = default;
        // Null, empty and all-whitespace input are rejected here before any length check.
        if (string.IsNullOrWhiteSpace(value)) return false;

        // Trimming happens after the whitespace check, so " abc… " with padding still parses when
        // the inner length is right.
        var span = value.AsSpan().Trim();
        if (span.Length != HexLengthOf(algorithm)) return false;

        foreach (var c in span)
        {
            // Only ASCII 0-9, a-f and A-F pass, which guarantees ToBytes can later decode Value
            // without throwing.
            if (!char.IsAsciiHexDigit(c)) return false;
        }

        // Lower-casing here means two hashes of the same digest compare equal by value, since
        // record equality compares Value as an ordinal string.
        hash = new FileHash(algorithm, span.ToString().ToLowerInvariant());
        return true;
    }

    /// <summary>Parses a hex digest, throwing <see cref="FormatException"/> on a bad one.</summary>
    public static FileHash Parse(HashAlgorithmKind algorithm, string? value) =>
        TryParse(algorithm, value, out var hash)
            ? hash
            : throw new FormatException(
                $"'{value}' is not a valid {algorithm} digest " +
                $"({HexLengthOf(algorithm)} hexadecimal characters expected).");

    /// <summary>Wraps raw digest bytes, e.g. from <c>IncrementalHash.GetHashAndResetCurrentHash</c>.</summary>
    public static FileHash FromBytes(HashAlgorithmKind algorithm, ReadOnlySpan<byte> digest)
    {
        // Digest bytes map to two hex chars each: a SHA-256 digest is 32 bytes, 32 * 2 = 64
        // characters.
        if (digest.Length * 2 != HexLengthOf(algorithm))
        {
            throw new ArgumentException(
                $"A {algorithm} digest is {HexLengthOf(algorithm) / 2} bytes, got {digest.Length}.",
                nameof(digest));
        }

        // Lower-case output keeps bytes-built hashes in the same form as parsed ones.
        return new FileHash(algorithm, Convert.ToHexStringLower(digest));
    }

    /// <summary>This hash as raw bytes.</summary>
    public byte[] ToBytes() => Convert.FromHexString(Value);

    /// <summary>
    /// Constant-time comparison against raw digest bytes.
    /// <see cref="CryptographicOperations.FixedTimeEquals"/> returns false at once
    /// on a length mismatch.
    /// </summary>
    public bool Matches(ReadOnlySpan<byte> computed) =>
        CryptographicOperations.FixedTimeEquals(computed, ToBytes());

    /// <inheritdoc cref="Matches(ReadOnlySpan{byte})"/>
    public bool Matches(FileHash other) =>
        Algorithm == other.Algorithm &&
        CryptographicOperations.FixedTimeEquals(ToBytes(), other.ToBytes());

    /// <summary>The bare hex string.</summary>
    public override string ToString() => Value;
}
