using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Zendalin.Core.Update
{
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
                document = JsonDocument.Parse(json);
            }
            catch (JsonException)
            {
                return Array.Empty<ChangelogEntry>();
            }
            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return Array.Empty<ChangelogEntry>();
                if (!document.RootElement.TryGetProperty("entries", out var entriesElement)
                    || entriesElement.ValueKind != JsonValueKind.Array)
                    return Array.Empty<ChangelogEntry>();
                var entries = new List<ChangelogEntry>();
                foreach (var element in entriesElement.EnumerateArray())
                {
                    var entry = ParseEntry(element);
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
            if (platform is null || version is null) return null;
            var notes = new List<string>();
            if (element.TryGetProperty("notes", out var notesElement))
            {
                if (notesElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in notesElement.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.String) notes.Add(item.GetString() ?? "");
                }
                else if (notesElement.ValueKind == JsonValueKind.String)
                {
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
        private static readonly string[] updateHeadingMarkers = { "本次更新", "what's new", "what’s new" };
        private static readonly string[] usageHeadingMarkers = { "近期更新", "用得顺手", "用得順手", "recent updates", "enjoying" };

        /// <summary>
        /// Short release highlights for upgrade UI: the "what changed" items after an update heading (or a leading
        /// title line), stopping at the first blank line, at pasted usage notes, or where a bullet list ends.
        /// </summary>
        public static IReadOnlyList<string> Highlights(string notes)
        {
            var lines = notes.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                .Select(line => line.Trim()).ToList();
            int headingIndex = lines.FindIndex(line => HasMarker(line, updateHeadingMarkers));
            if (headingIndex >= 0) lines = lines.Slice(headingIndex + 1, lines.Count - headingIndex - 1);
            else
            {
                int firstLine = lines.FindIndex(line => line.Length > 0);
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
                    if (cleaned.Count > 0) break;
                    continue;
                }
                if (HasMarker(raw, usageHeadingMarkers)) break;
                if (cleaned.Count == 0) usesBullets = IsBullet(raw);
                else if (usesBullets && !IsBullet(raw)) break;
                string item = IsBullet(raw) ? raw[1..].Trim() : raw;
                if (item.Length > 0) cleaned.Add(item);
            }
            return cleaned;
        }

        private static bool IsBullet(string line)
        {
            if (line.Length == 0) return false;
            return line[0] switch { '*' or '-' or '=' => true, _ => false };
        }

        private static bool HasMarker(string line, string[] markers) =>
            markers.Any(marker => line.ToLowerInvariant().StartsWith(marker, StringComparison.Ordinal));
    }
}
