/*
 * Holds a map from data kind to server revision, built either from key/value pairs or by reading
 * the dataRevs object of a JSON payload. Callers read single revisions with Of, list the reported
 * kinds in the fixed order of UserDataKinds.All, and compare against a ledger of handled revisions
 * to find kinds whose revision moved. Equality and hashing go by content, so two instances holding
 * the same pairs are equal whatever order the pairs arrived in.
 */
using System.Text.Json;

namespace Zendalin.Core.UserData;

/// <summary>
/// Per-kind server revisions from a `dataRevs` object.
/// Unknown kinds and non-integer values are skipped when parsing.
/// </summary>
public sealed class UserDataRevs : IEquatable<UserDataRevs>
{
    public static readonly UserDataRevs Empty = new(new Dictionary<UserDataKind, long>());

    readonly Dictionary<UserDataKind, long> _revs;

    UserDataRevs(Dictionary<UserDataKind, long> revs) => _revs = revs;

    public static UserDataRevs From(IEnumerable<KeyValuePair<UserDataKind, long>> revs)
    {
        var dict = new Dictionary<UserDataKind, long>();
        // Repeated kinds are allowed; the last pair for a kind wins.
        foreach (var (kind, rev) in revs)
            dict[kind] = rev;
        return new UserDataRevs(dict);
    }

    /// <summary>Parses a `dataRevs` object; returns null when the field is absent or not an object.</summary>
    public static UserDataRevs? TryParse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("dataRevs", out var dataRevs)
            || dataRevs.ValueKind != JsonValueKind.Object)
            return null;

        var dict = new Dictionary<UserDataKind, long>();
        foreach (var property in dataRevs.EnumerateObject())
        {
            if (UserDataKinds.FromWire(property.Name) is not { } kind)
                continue;
            // A quoted value such as "5" is skipped here; a fraction or a number outside the long
            // range fails TryGetInt64 and is skipped too.
            if (property.Value.ValueKind != JsonValueKind.Number)
                continue;
            if (!property.Value.TryGetInt64(out var rev))
                continue;
            dict[kind] = rev;
        }

        return new UserDataRevs(dict);
    }

    public long? Of(UserDataKind kind) =>
        _revs.TryGetValue(kind, out var rev) ? rev : null;

    public long? Settings => Of(UserDataKind.Settings);

    public IReadOnlyList<UserDataKind> Known =>
        [.. UserDataKinds.All.Where(_revs.ContainsKey)];

    /// <summary>
    /// Kinds among <paramref name="kinds"/> that have a server rev differing from the rev the ledger
    /// has recorded as handled.
    /// </summary>
    public IReadOnlyList<UserDataKind> ChangedKinds(
        UserDataSyncLedger handled,
        IEnumerable<UserDataKind> kinds)
    {
        // Filtering UserDataKinds.All against a set keeps the result in that fixed order and free
        // of duplicates, even if kinds repeats.
        var set = kinds.ToHashSet();
        return [.. UserDataKinds.All.Where(kind =>
            set.Contains(kind)
            && Of(kind) is { } server
            && handled.HandledOf(kind) != server)];
    }

    public bool Equals(UserDataRevs? other) =>
        other is not null
        && _revs.Count == other._revs.Count
        && _revs.All(pair => other._revs.TryGetValue(pair.Key, out var rev) && rev == pair.Value);

    public override bool Equals(object? obj) => Equals(obj as UserDataRevs);

    public override int GetHashCode()
    {
        var hash = 0;
        // XOR does not depend on enumeration order, which matches Equals ignoring order.
        foreach (var (kind, rev) in _revs)
            hash ^= HashCode.Combine(kind, rev);
        return hash;
    }

    public override string ToString() =>
        "{" + string.Join(", ", Known.Select(kind => $"{UserDataKinds.WireName(kind)}: {_revs[kind]}")) + "}";
}
