using Zendalin.Core.Pages;

namespace Zendalin.Core.UserData;

/// <summary>
/// Kinds not matched below fall to an empty list. Example: Pages([Dictionary, Phrases, Souls])
/// gives [Context, Souls, Account].
/// </summary>
public static class UserDataPageRefresh
{
    /// <summary>
    /// Which sidebar rows should refresh when this kind syncs. Settings and history refresh no page.
    /// </summary>
    public static IReadOnlyList<ShellItem> Pages(UserDataKind kind) => kind switch
    {
        UserDataKind.Dictionary or UserDataKind.Phrases or UserDataKind.Knowledge
            => [ShellItem.Context],
        UserDataKind.Memories => [ShellItem.Profile],
        UserDataKind.Souls => [ShellItem.Souls, ShellItem.Account],
        UserDataKind.Skills => [ShellItem.Skills],
        _ => [],
    };

    /// <summary>Union across kinds, order stable and deduplicated (e.g. both Account and Souls for souls).</summary>
    public static IReadOnlyList<ShellItem> Pages(IEnumerable<UserDataKind> kinds) =>
        [.. kinds.SelectMany(Pages).Distinct()];

    /// <summary>Which context tab a kind maps to, when switching into the context page (null = keep current tab).</summary>
    public static ContextMode? ContextSegment(UserDataKind kind) => kind switch
    {
        UserDataKind.Dictionary => ContextMode.Dictionary,
        UserDataKind.Phrases => ContextMode.Phrases,
        UserDataKind.Knowledge => ContextMode.Knowledge,
        _ => null,
    };
}
