using System;
using System.Collections.Generic;

namespace ObraBex.Minecraft.Meta;

/// <summary>
/// Merges a child and parent <see cref="VersionMetadata"/>. The child values win for
/// scalar fields. The child Libraries are placed in front of the parent Libraries.
/// The parent Arguments lists are followed by the child Arguments lists.
/// </summary>
public static class VersionMerger
{
    /// <summary>
    /// Merges <paramref name="child"/> on top of <paramref name="parent"/>.
    /// </summary>
    public static VersionMetadata Merge(VersionMetadata parent, VersionMetadata child)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(child);

        // The result inherits from whatever the parent inherits from, so a resolver walks one
        // ancestor per merge; Id always comes from the child, even when it is null.
        var merged = new VersionMetadata
        {
            Id = child.Id,
            Type = child.Type ?? parent.Type,
            MainClass = child.MainClass ?? parent.MainClass,
            InheritsFrom = parent.InheritsFrom,
            Assets = child.Assets ?? parent.Assets,
            AssetIndex = child.AssetIndex ?? parent.AssetIndex,
            Downloads = child.Downloads ?? parent.Downloads,
            ClientJarVersionId = child.Downloads is not null
                ? child.EffectiveClientJarVersionId
                : parent.EffectiveClientJarVersionId,
            JavaVersion = child.JavaVersion ?? parent.JavaVersion,
            Logging = child.Logging ?? parent.Logging,
            Libraries = [.. child.Libraries, .. parent.Libraries],
            Arguments = MergeArguments(parent.Arguments, child.Arguments),
            LegacyMinecraftArguments = child.LegacyMinecraftArguments
                ?? parent.LegacyMinecraftArguments,
            ReleaseTime = child.ReleaseTime == default ? parent.ReleaseTime : child.ReleaseTime,
        };

        return merged;
    }

    private static LaunchArguments? MergeArguments(LaunchArguments? parent, LaunchArguments? child)
    {
        if (parent is null)
        {
            return child;
        }

        if (child is null)
        {
            return parent;
        }

        // Each list keeps the parent entries first, so child arguments are appended after the
        // parent's for Game, Jvm and DefaultUserJvm.
        return new LaunchArguments(
            Game: Concat(parent.Game, child.Game),
            Jvm: Concat(parent.Jvm, child.Jvm),
            DefaultUserJvm: Concat(parent.DefaultUserJvm, child.DefaultUserJvm));
    }

    private static IReadOnlyList<ArgumentEntry>? Concat(
        IReadOnlyList<ArgumentEntry>? first,
        IReadOnlyList<ArgumentEntry>? second)
    {
        if (first is null)
        {
            return second;
        }

        // When both lists are null the result stays null rather than becoming an empty list.
        return second is null ? first : [.. first, .. second];
    }
}
