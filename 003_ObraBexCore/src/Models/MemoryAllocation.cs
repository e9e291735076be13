using System.Globalization;

namespace ObraBex.Core.Models;

/// <summary>
/// The outcome of checking a heap range: valid as given, or corrected values with a message
/// written for a person.
/// </summary>
public sealed record MemoryAllocation(int MinimumMegabytes, int MaximumMegabytes, string? Message)
{
    /// <summary>The smallest heap the game is given.</summary>
    public const int FloorMegabytes = 512;

    /// <summary>Left to the operating system and the launcher, below the machine's memory.</summary>
    public const int ReservedSystemMegabytes = 1024;

    /// <summary>True when the range was accepted unchanged.</summary>
    public bool IsValid => Message is null;

    /// <summary>
    /// Applies the rules in order: both values at least <see cref="FloorMegabytes"/>; the maximum
    /// below the machine's memory by <see cref="ReservedSystemMegabytes"/> (when the machine's
    /// memory is known, that is, above zero); the minimum not above the maximum.
    /// </summary>
    public static MemoryAllocation Validate(int minimumMegabytes, int maximumMegabytes, int totalSystemMegabytes)
    {
        var reasons = new List<string>();
        int minimum = minimumMegabytes, maximum = maximumMegabytes;

        if (minimum < FloorMegabytes)
        {
            minimum = FloorMegabytes;
            reasons.Add(Format("the minimum was raised to {0} MB, the least the game runs with", minimum));
        }

        if (maximum < FloorMegabytes)
        {
            maximum = FloorMegabytes;
            reasons.Add(Format("the maximum was raised to {0} MB, the least the game runs with", maximum));
        }

        var ceiling = Math.Max(FloorMegabytes, totalSystemMegabytes - ReservedSystemMegabytes);
        if (totalSystemMegabytes > 0 && maximum > ceiling)
        {
            maximum = ceiling;
            reasons.Add(Format("the maximum was lowered to {0} MB to leave memory for this computer", maximum));
        }

        if (minimum > maximum)
        {
            minimum = maximum;
            reasons.Add(Format("the minimum was lowered to {0} MB to match the maximum", minimum));
        }

        return reasons.Count == 0
            ? new MemoryAllocation(minimum, maximum, null)
            : new MemoryAllocation(minimum, maximum, string.Join("; ", reasons) + ".");
    }

    private static string Format(string format, int value) =>
        string.Format(CultureInfo.InvariantCulture, format, value);
}
