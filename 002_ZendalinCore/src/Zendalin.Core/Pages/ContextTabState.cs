/*
 * Holds the tab picked on a combined context page and maps each mode to a display label and to a
 * fixed storage string saved under PersistenceKey. A null or unknown stored value falls back to
 * the dictionary tab. Gated also falls back to that tab when the knowledge tab is selected but its
 * feature state is not On.
 */
using Zendalin.Core.I18n;
using Zendalin.Core.Pro;

namespace Zendalin.Core.Pages;

/// <summary>统一「资料」页的本机上次选 Tab。</summary>
public sealed record ContextTabState(ContextMode Mode)
{
    public const string PersistenceKey = "zendalin.context.selectedMode";
    public static string Title => L.T("资料");
    public static string PickerLabel => L.T("类型");

    public static ContextMode DefaultMode => ContextMode.Dictionary;

    public static string Label(ContextMode mode) => mode switch
    {
        ContextMode.Dictionary => L.T("词典"),
        ContextMode.Phrases => L.T("常用语"),
        ContextMode.Clipboard => L.T("剪贴板"),
        _ => L.T("知识库"),
    };

    /// <summary>
    /// Keep this in step with FromPersisted. Any mode not listed, including Knowledge, is written
    /// as "knowledge", which reads back as Knowledge.
    /// </summary>
    public static string ToPersisted(ContextMode mode) => mode switch
    {
        ContextMode.Dictionary => "dictionary",
        ContextMode.Phrases => "phrases",
        ContextMode.Clipboard => "clipboard",
        _ => "knowledge",
    };

    public static ContextMode FromPersisted(string? raw) => raw switch
    {
        "dictionary" => ContextMode.Dictionary,
        "phrases" => ContextMode.Phrases,
        "clipboard" => ContextMode.Clipboard,
        "knowledge" => ContextMode.Knowledge,
        _ => DefaultMode,
    };

    public bool ShowShellAddButton => Mode is ContextMode.Dictionary or ContextMode.Phrases;

    // 供应端由这里推导入口态，而不是各端自行猜测 Pro 徽章或可用性。
    public static bool ShowKnowledgeTab(FeatureGate.State knowledge)
        => FeatureGate.ShowsEntry(knowledge);

    public static bool KnowledgeTabLocked(FeatureGate.State knowledge)
        => FeatureGate.ShowsProBadge(knowledge);

    /// <summary>
    /// For example, Mode Knowledge with any state other than On gives a copy whose Mode is
    /// Dictionary. Every other mode comes back unchanged, whatever the state.
    /// </summary>
    public ContextTabState Gated(FeatureGate.State knowledge) => (Mode, knowledge) switch
    {
        (ContextMode.Knowledge, not FeatureGate.State.On) => this with { Mode = DefaultMode },
        _ => this,
    };
}
