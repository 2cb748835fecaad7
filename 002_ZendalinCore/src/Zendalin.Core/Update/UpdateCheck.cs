/*
 * Turns version labels into lists of integers, compares them, and decides whether the changelog
 * offers a Windows update. ParseVersion strips suffixes and keeps a label only if ParseIdentifier
 * accepts it, and Compare works on those lists. Evaluate first picks the best Windows entry: the
 * highest version, with the numeric build breaking ties. It then checks that entry against the
 * running version, and when the versions are equal it needs a numeric build on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Zendalin.Core.Update
{
    public sealed record UpdateAvailability(bool HasUpdate, string? LatestVersion, IReadOnlyList<string> Notes)
    {
        /// <summary>No update published for this platform.</summary>
        public static UpdateAvailability None { get; } = new(false, null, Array.Empty<string>());
    }

    public static class UpdateCheck
    {
        public const string WindowsPlatform = "Windows";

        /// <summary>Normalize a version label to dotted numbers, dropping any '+' build or '-' pre-release suffix; null unless digits only.</summary>
        public static string? ParseVersion(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string value = raw.Trim();
            // The '+' part is cut before the '-' part, so a dash inside build metadata does no
            // harm: "1.2.3-beta+5" becomes "1.2.3-beta" and then "1.2.3".
            int plus = value.IndexOf('+');
            if (plus >= 0) value = value[..plus];
            int dash = value.IndexOf('-');
            if (dash >= 0) value = value[..dash];
            value = value.Trim();
            if (ParseIdentifier(value) is not null) return value;
            return null;
        }

        public static int Compare(string a, string b)
        {
            // A label that will not parse becomes an empty list, which compares like all zeros, so
            // "abc" compares equal to "0".
            var left = ParseIdentifier(ParseVersion(a)) ?? new List<int>();
            var right = ParseIdentifier(ParseVersion(b)) ?? new List<int>();
            // Missing trailing parts count as 0: "1.2" against "1.2.0" gives 0, and "1.2" against
            // "1.2.1" gives -1 at index 2.
            int count = Math.Max(left.Count, right.Count);
            for (int i = 0; i < count; i++)
            {
                int l = i < left.Count ? left[i] : 0;
                int r = i < right.Count ? right[i] : 0;
                if (l != r) return l.CompareTo(r);
            }
            return 0;
        }

        /// <summary>
        /// Pick the Windows entry for the best version available. <paramref name="currentBuild"/> applies only to
        /// an equal version and is deliberately separate from the display version.
        /// </summary>
        public static UpdateAvailability Evaluate(
            IReadOnlyList<ChangelogEntry> entries, string? currentRaw, string? currentBuild = null)
        {
            var current = ParseVersion(currentRaw);
            if (current is null) return UpdateAvailability.None;
            ChangelogEntry? best = null;
            foreach (var entry in entries)
            {
                if (!string.Equals(entry.Platform, WindowsPlatform, StringComparison.OrdinalIgnoreCase)) continue;
                if (ParseVersion(entry.Version) is null) continue;
                // The first Windows entry with a valid version becomes the starting candidate.
                if (best is null) { best = entry; continue; }
                int compared = Compare(entry.Version, best.Version);
                // For equal versions a higher build wins; BuildNumber returns -1 for a non-numeric
                // build, so any numeric build beats it.
                if (compared > 0 || (compared == 0 && BuildNumber(entry) > BuildNumber(best))) best = entry;
            }
            if (best is null) return UpdateAvailability.None;
            int versionOrder = Compare(best.Version, current);
            if (versionOrder < 0) return UpdateAvailability.None;
            if (versionOrder == 0)
            {
                // An equal version counts as an update only when both builds parse and the offered
                // one is higher: best "120" against current "118" gives an update, while a null
                // currentBuild gives None.
                if (!int.TryParse(best.Build, out int buildNumber)) return UpdateAvailability.None;
                if (!int.TryParse(currentBuild, out int currentBuildNumber)) return UpdateAvailability.None;
                if (buildNumber <= currentBuildNumber) return UpdateAvailability.None;
            }
            return new UpdateAvailability(true, best.Version, best.Notes);
        }

        /// <summary>Monotonic build for same-version comparison; -1 when a legacy entry has no clean number.</summary>
        private static int BuildNumber(ChangelogEntry entry) =>
            int.TryParse(entry.Build, out int number) ? number : -1;

        private static List<int>? ParseIdentifier(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string[] parts = raw.Split('.');
            var numbers = new List<int>(parts.Length);
            foreach (var part in parts)
            {
                // Each dot-separated part must parse as a non-negative int, so an empty part, as
                // in "1..2", rejects the whole label.
                if (!int.TryParse(part, out int value) || value < 0) return null;
                numbers.Add(value);
            }
            return numbers.Count == 0 ? null : numbers;
        }
    }
}
