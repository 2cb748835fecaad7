/*
 * Merges one setting's local and server state into a decision: the value it should hold, whether
 * to push, whether the server value was adopted, and how the baseline moves. The rules are checked
 * in a fixed order, and the first match wins. They are a local change, an invalid server value, a
 * present server value, a first-time explicit local choice, and finally the fallback.
 */
namespace Zendalin.Core.Settings;

/// <summary>一项设置如何和云端对齐：该推上去吗、云端那份该收下吗、基线记多少。</summary>
public sealed record SettingResolution(
    string Value,
    bool Push,
    bool AdoptRemote,
    SettingBaseUpdate Base);

/// <summary>把一项设置的「本地这份」和「云端这份」合起来 —— <b>纯逻辑</b>，结果看 <see cref="SettingResolution"/>。</summary>
/// <remarks>
/// <para>本地在这一轮开始后动过，或和已记下的基线不同，就算本地有改动：云端没有这项或值不同才推。</para>
/// <para>本地没动时：云端那份在这台机器上不合法就不收；合法就收下并记为基线。</para>
/// <para>云端没有这项、也没记过基线，而本地是用户明确选的值 → 推上去，推成后再记基线。</para>
/// </remarks>
public static class SettingsSyncResolver
{
    /// <summary>
    /// Example: with base "1", localAtStart "1", localNow "2" and server "1", the local change
    /// pushes "2" with AfterPush. If the server already held "2", nothing is pushed and the
    /// baseline is kept.
    /// </summary>
    public static SettingResolution Resolve(
        bool baseKnown,
        string? @base,
        string localAtStart,
        string localNow,
        bool localExplicit,
        bool serverHas,
        string? server,
        bool serverValidHere)
    {
        // 本地这一轮动过，或和记下的基线不一样 → 云端没有或不同就推。
        if (!Same(localNow, localAtStart) || (baseKnown && !Same(localNow, @base)))
        {
            var ships = !serverHas || !Same(localNow, server);
            return new(localNow, ships, false, ships ? SettingBaseUpdate.AfterPush : SettingBaseUpdate.Keep);
        }

        // 云端那份在这台机器上不合法 → 不收，基线不动。
        if (serverHas && !serverValidHere) return new(localNow, false, false, SettingBaseUpdate.Keep);
        // Only reached when the server value is valid here and local is unchanged. AdoptRemote is
        // set only if the text differs, and the baseline records the server value either way.
        if (serverHas) return new(server!, false, !Same(server, localNow), SettingBaseUpdate.Record);

        // 云端从未记过这项、本地也没记过基线，而本地是用户明确选的 → 推上去，推成后再记基线。
        if (!baseKnown && localExplicit) return new(localNow, true, false, SettingBaseUpdate.AfterPush);

        // 其余：本地照旧，基线记成本地这份。
        return new(localNow, false, false, SettingBaseUpdate.Record);
    }

    /// <summary>
    /// Ordinal comparison means equal values match only when both sides are canonical text; two
    /// nulls compare equal.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.Ordinal);
}
