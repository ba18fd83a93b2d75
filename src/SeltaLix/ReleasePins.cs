using System.Text.RegularExpressions;
using LantaBex;

namespace SeltaLix;

/// <summary>
/// The deliberately small immutable subset of an accepted manifest used by a
/// prepared game profile. An editable installation may have a legacy single
/// archive without a load-order field; the verified public contract must be a
/// bounded, uniquely ordered release.
/// </summary>
internal sealed class ReleasePins
{
    internal sealed record Pin(string Name, string Sha, string Key, long Size);

    internal readonly string ManifestSha;
    internal readonly Pin[] Files;
    internal readonly long TotalSize;

    private ReleasePins(string manifest, Pin[] files, long total)
    {
        ManifestSha = manifest;
        Files = files;
        TotalSize = total;
    }

    /// <summary>
    /// DoesNotReturnIf lets the compiler treat each checked value as non-null after a passing Need.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value)
    {
        if (!value)
        {
            throw new InvalidOperationException("RELEASE_SET_PIN_REQUIRED");
        }
    }

    internal static ReleasePins Snapshot(Release release)
    {
        Need(release != null);
        var manifest = release.ManifestSha;
        // A set release must supply a file list and a load order; a non-set release may only carry
        // a single archive.
        var strict = release.IsSet;
        Need(LaunchSafety.IsSha(manifest));
        if (strict)
        {
            Need(release.Files != null);
        }
        // Snapshot the archive list once and derive launch order and
        // identity checks from this immutable pin set.
        var archives = Core.Archives(release).ToArray();
        // Between 1 and 64 archives; none and an unbounded list are both refused.
        Need(archives.Length is >= 1 and <= 64);

        var pins = new Dictionary<string, Pin>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var record in archives)
        {
            Need(record != null);
            // The 4 GiB cap below makes malformed callers fail
            // closed before future disk work.
            var name = record.Name;
            var sha = record.Sha;
            var key = record.Key;
            var size = record.Size;
            // The name must embed the first 12 hex characters of its own hash and the storage key
            // must be exactly objects/{sha}/{name}, so a name cannot point at other content.
            Need(LaunchSafety.IsSha(sha) && size > 0 && size <= 4L << 30
                && name is { Length: <= 100 }
                && Regex.IsMatch(name, @"\Alab_custom_[a-z0-9_-]+_"
                    + sha[..12] + @"\.tre\z", RegexOptions.CultureInvariant)
                && name.IndexOf("gunslinger", StringComparison.OrdinalIgnoreCase) < 0
                && key == "objects/" + sha + "/" + name);
            // Names are unique case-insensitively; a duplicate fails instead of replacing the
            // earlier pin.
            Need(pins.TryAdd(name, new Pin(name, sha, key, size)));
            // checked turns an overflow into an exception; the running total is capped at 32 GiB.
            total = checked(total + size);
            Need(total <= 32L << 30);
        }

        string[] order;
        if (strict)
        {
            Need(release.LoadOrder != null);
            // The load order is cloned so a later change to the release cannot alter this
            // snapshot.
            order = (string[])release.LoadOrder.Clone();
        }
        else
        {
            // An editable current install may launch its only archive without
            // a load-order array.
            Need(archives.Length == 1);
            order = new[] { pins.Values.Single().Name };
        }
        Need(order.Length == pins.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new Pin[order.Length];
        for (var i = 0; i < order.Length; i++)
        {
            // Every order entry is non-null, appears once and names a pin, so with equal lengths
            // the order is a permutation of the archives.
            Need(order[i] != null && seen.Add(order[i]) && pins.ContainsKey(order[i]));
            var pin = pins[order[i]];
            // The dictionary ignores case, so this also requires the exact casing of the pinned
            // name.
            Need(pin.Name == order[i]);
            ordered[i] = pin;
        }
        return new ReleasePins(manifest, ordered, total);
    }
}
