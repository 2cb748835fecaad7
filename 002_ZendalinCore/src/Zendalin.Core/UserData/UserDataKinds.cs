namespace Zendalin.Core.UserData;

/// <summary>
/// Wire-name mapping for the user data kinds. Names this app does not know map to null.
/// </summary>
public static class UserDataKinds
{
    /// <summary>The kinds this app knows by wire name (unknown server kinds are skipped).</summary>
    public static readonly IReadOnlyList<UserDataKind> All =
    [
        UserDataKind.Settings,
        UserDataKind.Dictionary,
        UserDataKind.Phrases,
        UserDataKind.Knowledge,
        UserDataKind.Memories,
        UserDataKind.Souls,
        UserDataKind.Skills,
        UserDataKind.History,
    ];

    /// <summary>
    /// These names are what the server sends; FromWire matches against them, so a kind added here
    /// must also be listed in All.
    /// </summary>
    public static string WireName(UserDataKind kind) => kind switch
    {
        UserDataKind.Settings => "settings",
        UserDataKind.Dictionary => "dictionary",
        UserDataKind.Phrases => "phrases",
        UserDataKind.Knowledge => "knowledge",
        UserDataKind.Memories => "memories",
        UserDataKind.Souls => "souls",
        UserDataKind.Skills => "skills",
        UserDataKind.History => "history",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// Ordinal, case-sensitive match over All, so "Settings" or an unlisted name returns null
    /// rather than throwing.
    /// </summary>
    public static UserDataKind? FromWire(string name)
    {
        foreach (var kind in All)
        {
            if (string.Equals(WireName(kind), name, StringComparison.Ordinal))
                return kind;
        }
        return null;
    }
}
