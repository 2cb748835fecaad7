using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zendalin.Core.Preferences;

/// <summary>
/// Immutable string-keyed preference values. Missing or blank values fall back through the
/// typed accessors.
/// </summary>
public sealed class PreferenceSnapshot
{
    /// <summary>
    /// Never mutated after construction. Every change builds a new dictionary, so a shared instance
    /// is only ever read.
    /// </summary>
    private readonly Dictionary<string, string> values;

    private PreferenceSnapshot(Dictionary<string, string> values)
    {
        this.values = values;
    }

    /// <summary>A snapshot with no persisted values.</summary>
    public static PreferenceSnapshot Empty { get; } = new(new Dictionary<string, string>());

    /// <summary>A snapshot of the given values.</summary>
    public static PreferenceSnapshot From(IReadOnlyDictionary<string, string>? values)
    {
        // Null and empty input both return the one shared Empty instance.
        if (values == null || values.Count == 0) return Empty;
        // The values are copied, so later edits to the caller's dictionary do not reach this
        // snapshot. Keys compare ordinally.
        var copy = new Dictionary<string, string>(values.Count, StringComparer.Ordinal);
        foreach (var (key, value) in values) copy[key] = value;
        return new PreferenceSnapshot(copy);
    }

    /// <summary>Snapshot of the persisted values.</summary>
    public IReadOnlyDictionary<string, string> Values => values;

    /// <summary>String value or fallback.</summary>
    public string? String(string key, string? fallback = null) =>
        values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;

    /// <summary>Boolean value or fallback.</summary>
    public bool Bool(string key, bool fallback)
    {
        // A key that is present but null falls back, like a missing key.
        if (!values.TryGetValue(key, out var raw) || raw == null) return fallback;
        var value = raw.Trim();
        // Trimmed "true"/"false" parse in any letter case, and "1"/"0" are also read. For example,
        // " TRUE " gives true; "yes" gives the fallback.
        if (bool.TryParse(value, out var parsed)) return parsed;
        if (value == "1") return true;
        if (value == "0") return false;
        return fallback;
    }

    /// <summary>Copy with one string value.</summary>
    public PreferenceSnapshot With(string key, string value) =>
        new(new Dictionary<string, string>(values, StringComparer.Ordinal) { [key] = value });

    /// <summary>Copy with one boolean value.</summary>
    public PreferenceSnapshot With(string key, bool value) => With(key, value ? "true" : "false");

    /// <summary>Copy with one integer value.</summary>
    public PreferenceSnapshot With(string key, int value) => With(key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>Copy without one persisted value.</summary>
    public PreferenceSnapshot Without(string key)
    {
        // This returns the same instance when there is nothing to remove, so a reference check in
        // Update sees no change and skips the save.
        if (!values.ContainsKey(key)) return this;
        var copy = new Dictionary<string, string>(values, StringComparer.Ordinal);
        copy.Remove(key);
        return new PreferenceSnapshot(copy);
    }

    /// <summary>Keys that differ between two snapshots, in ordinal order.</summary>
    public static IReadOnlyList<string> ChangedKeys(PreferenceSnapshot before, PreferenceSnapshot after)
    {
        var changed = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (key, value) in after.values)
            if (!before.values.TryGetValue(key, out var old) || !string.Equals(old, value, StringComparison.Ordinal))
                changed.Add(key);
        // The second pass picks up keys that are present before and removed in after.
        foreach (var key in before.values.Keys)
            if (!after.values.ContainsKey(key)) changed.Add(key);
        return [.. changed];
    }

    /// <summary>Apply only keys that differ between two snapshots onto this one.</summary>
    public PreferenceSnapshot WithChangesFrom(PreferenceSnapshot before, PreferenceSnapshot after)
    {
        // Only keys the change touched override this snapshot; other keys set here survive.
        // Example: before {a=1}, after {a=2}, this {a=1,b=3} gives {a=2,b=3}.
        var changedKeys = ChangedKeys(before, after);
        if (changedKeys.Count == 0) return this;

        var values = new Dictionary<string, string>(this.values, StringComparer.Ordinal);
        foreach (var key in changedKeys)
        {
            // A changed key that is absent from after was removed, so it is removed here too.
            if (after.values.TryGetValue(key, out var value)) values[key] = value;
            else values.Remove(key);
        }
        return new PreferenceSnapshot(values);
    }
}
