/*
 * Reads the update.json manifest and the changelog.json list into records, and turns free-text
 * release notes into short highlight lists. A manifest is accepted only when every field has the
 * right JSON type and shape. It then provides the exact bytes its signature covers, and a
 * newer-than test that follows UpdateCheck.Evaluate's version-then-build rule. Changelog parsing
 * goes ParseList, then ParseEntry for each element, then ReleaseNotes.Highlights when notes is a
 * single string. The resulting entries are what UpdateCheck.Evaluate filters by platform and
 * version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Zendalin.Core.Update
{
    /// <summary>
    /// The update.json manifest: the installer's version, build, byte size, download URL and SHA-256, plus a
    /// signature over those five fields.
    /// </summary>
    public sealed record UpdateManifest(string Version, string Build, long Size, string Url, string Sha256, string Signature)
    {
        /// <summary>Null unless every field is present with its type, the version parses and sha256 is 64 hex digits.</summary>
        public static UpdateManifest? Parse(string json)
        {
            // Malformed JSON throws JsonException, which becomes null; the using disposes the
            // document on every path.
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                string? version = Text(root, "version");
                string? build = Text(root, "build");
                string? url = Text(root, "url");
                string? sha256 = Text(root, "sha256");
                string? signature = Text(root, "signature");
                // Text treats a missing, non-string or empty field as null. The sha256 value must
                // be exactly 64 ASCII hex characters, in either case.
                if (version is null || UpdateCheck.ParseVersion(version) is null
                    || build is null || url is null || signature is null
                    || sha256 is not { Length: 64 } || !sha256.All(char.IsAsciiHexDigit))
                    return null;
                // The size must be a JSON number that fits a long and is above zero; a quoted
                // "123" or a fractional 1.5 is rejected.
                if (!root.TryGetProperty("size", out var sizeElement)
                    || sizeElement.ValueKind != JsonValueKind.Number
                    || !sizeElement.TryGetInt64(out long size) || size <= 0)
                    return null;
                return new UpdateManifest(version, build, size, url, sha256, signature);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>The signed bytes: version, build, size, url and sha256 joined by '\n', as UTF-8.</summary>
        public byte[] SigningPayloadBytes() =>
            Encoding.UTF8.GetBytes(string.Join("\n", Version, Build,
                Size.ToString(System.Globalization.CultureInfo.InvariantCulture), Url, Sha256));

        /// <summary>A higher version, or the same version with a higher numeric build.</summary>
        public bool IsNewerThan(string currentVersion, string currentBuild)
        {
            // Both labels are normalized first, so suffixes such as "-beta" are ignored and an
            // unparseable label means "not newer".
            var current = UpdateCheck.ParseVersion(currentVersion);
            var latest = UpdateCheck.ParseVersion(Version);
            if (current is null || latest is null) return false;
            int order = UpdateCheck.Compare(latest, current);
            // Example: "2.0" against "1.9.9" returns true here without looking at builds. With
            // equal versions, Build "15" against an installed "14" is newer, and a non-numeric
            // build on either side is not.
            if (order != 0) return order > 0;
            return int.TryParse(Build, out int build) && int.TryParse(currentBuild, out int installed) && build > installed;
        }

        /// <summary>
        /// Unlike ChangelogEntry.Optional, an empty string counts as missing here.
        /// </summary>
        private static string? Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                && value.GetString() is { Length: > 0 } text ? text : null;
    }

    /// <summary>
    /// Build, Date and Status hold null when the JSON lacks them as strings, and Notes is never
    /// null.
    /// </summary>
    public sealed record ChangelogEntry(
        string Platform, string Version, string Build, string Date, string Status,
        IReadOnlyList<string> Notes)
    {
        /// <summary>
        /// Read the bundled changelog.json. Entries missing platform/version are skipped (no update without those
        /// fields); notes may be an array or a bullet-list string; missing build/date/status become null, tolerated.
        /// </summary>
        public static IReadOnlyList<ChangelogEntry> ParseList(string json)
        {
            System.Text.Json.JsonDocument document;
            try
            {
                // Parsing happens outside the using so a parse failure can return early; once
                // parsed, the document is disposed below.
                document = JsonDocument.Parse(json);
            }
            catch (JsonException)
            {
                return Array.Empty<ChangelogEntry>();
            }
            using (document)
            {
                // Any unexpected shape, such as a non-object root or a missing or non-array
                // "entries", gives an empty list, never null.
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return Array.Empty<ChangelogEntry>();
                if (!document.RootElement.TryGetProperty("entries", out var entriesElement)
                    || entriesElement.ValueKind != JsonValueKind.Array)
                    return Array.Empty<ChangelogEntry>();
                var entries = new List<ChangelogEntry>();
                foreach (var element in entriesElement.EnumerateArray())
                {
                    var entry = ParseEntry(element);
                    // Bad elements are skipped one by one, so a single broken entry does not
                    // discard the rest.
                    if (entry is not null) entries.Add(entry);
                }
                return entries;
            }
        }

        private static ChangelogEntry? ParseEntry(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object) return null;
            string? platform = Optional(element, "platform");
            string? version = Optional(element, "version");
            // The version is not validated here; Evaluate later skips entries whose version does
            // not parse.
            if (platform is null || version is null) return null;
            var notes = new List<string>();
            if (element.TryGetProperty("notes", out var notesElement))
            {
                if (notesElement.ValueKind == JsonValueKind.Array)
                {
                    // Non-string array items are dropped silently.
                    foreach (var item in notesElement.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.String) notes.Add(item.GetString() ?? "");
                }
                else if (notesElement.ValueKind == JsonValueKind.String)
                {
                    // A single notes string is reduced to its highlights rather than kept whole.
                    notes.AddRange(ReleaseNotes.Highlights(notesElement.GetString() ?? ""));
                }
            }
            return new ChangelogEntry(platform, version, Optional(element, "build"), Optional(element, "date"),
                Optional(element, "status"), notes);
        }

        private static string? Optional(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
            return value.GetString();
        }
    }

    public static class ReleaseNotes
    {
        /// <summary>
        /// Markers are matched against the lowercased line, so English markers are written in
        /// lowercase, with both straight and curly apostrophes.
        /// </summary>
        private static readonly string[] updateHeadingMarkers = { "本次更新", "what's new", "what’s new" };
        private static readonly string[] usageHeadingMarkers = { "近期更新", "用得顺手", "用得順手", "recent updates", "enjoying" };

        /// <summary>
        /// Short release highlights for upgrade UI: the "what changed" items after an update heading (or a leading
        /// title line), stopping at the first blank line, at pasted usage notes, or where a bullet list ends.
        /// </summary>
        public static IReadOnlyList<string> Highlights(string notes)
        {
            // Handles CRLF, lone CR and LF endings alike, and trims every line so bullet checks
            // see the first visible character.
            var lines = notes.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                .Select(line => line.Trim()).ToList();
            int headingIndex = lines.FindIndex(line => HasMarker(line, updateHeadingMarkers));
            // Everything up to and including the update heading is dropped.
            if (headingIndex >= 0) lines = lines.Slice(headingIndex + 1, lines.Count - headingIndex - 1);
            else
            {
                int firstLine = lines.FindIndex(line => line.Length > 0);
                // Without a heading, a leading non-bullet line is treated as a title when bullets
                // follow anywhere or it ends in an ASCII or full-width colon. For example,
                // "Fixes:\n- a\n- b" yields ["a", "b"].
                if (firstLine >= 0
                    && !IsBullet(lines[firstLine])
                    && (lines.Skip(firstLine + 1).Any(IsBullet)
                        || lines[firstLine].EndsWith(':') || lines[firstLine].EndsWith('：')))
                {
                    lines = lines.Slice(firstLine + 1, lines.Count - firstLine - 1);
                }
            }
            var cleaned = new List<string>();
            bool usesBullets = false;
            foreach (string raw in lines)
            {
                if (raw.Length == 0)
                {
                    // Blank lines before the first item are skipped; a blank line after one ends
                    // the list.
                    if (cleaned.Count > 0) break;
                    continue;
                }
                if (HasMarker(raw, usageHeadingMarkers)) break;
                // The first kept line sets the mode. In bullet mode the first non-bullet line
                // stops the list, while plain mode still accepts bullet lines.
                if (cleaned.Count == 0) usesBullets = IsBullet(raw);
                else if (usesBullets && !IsBullet(raw)) break;
                // Strips one marker character, so a bare "-" becomes empty and is not added.
                string item = IsBullet(raw) ? raw[1..].Trim() : raw;
                if (item.Length > 0) cleaned.Add(item);
            }
            return cleaned;
        }

        private static bool IsBullet(string line)
        {
            if (line.Length == 0) return false;
            // Only '*', '-' and '•' in the first position count as bullet markers.
            return line[0] switch { '*' or '-' or '•' => true, _ => false };
        }

        /// <summary>
        /// Lowercases the line for each marker and matches only at its start.
        /// </summary>
        private static bool HasMarker(string line, string[] markers) =>
            markers.Any(marker => line.ToLowerInvariant().StartsWith(marker, StringComparison.Ordinal));
    }
}
