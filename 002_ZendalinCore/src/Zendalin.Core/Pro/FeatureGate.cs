/*
 * Resolves each Feature to On, Locked or Off from the server entitlements, and maps features to
 * the wire keys used there. StateOf checks the entitlements.features map by Id first and keeps a
 * value only if Parse accepts it. Otherwise ResolveState reads the legacy history fields, and then
 * DefaultState supplies the fallback. Hotkey actions reach the same path through ForHotkey.
 * ShowsEntry and ShowsProBadge turn a state into visibility, and IsRejection spots the server
 * error codes that should trigger a quota refresh.
 */
using Zendalin.Core.Input;

namespace Zendalin.Core.Pro;

/// <summary>
/// 功能开关。
///
/// entitlements 里没有某个功能的键 → 回退默认状态（<see cref="DefaultState"/>）；
/// 有键才以键为准——这样服务端漏发新功能字段不至于"全员丢功能"。
///
/// 这是唯一一个机读功能开关键的地方。
/// 新增功能＝① 加一个 <see cref="Feature"/> ② 在 <see cref="DefaultState"/> 定默认
/// ③ 接 <see cref="ForHotkey"/> 或在调用点读 <see cref="StateOf(Feature, Entitlements?)"/>。
/// </summary>
public static class FeatureGate
{
    /// <summary>
    /// 功能标识（与服务端 entitlements.features 的键名逐字相同）。
    /// </summary>
    public enum Feature
    {
        /// <summary>
        /// Member order matches the All list and the Id switch. A new member needs an Id entry, or
        /// Id throws ArgumentOutOfRangeException, and it must also be added to All to be listed.
        /// </summary>
        VoiceFlowGlow,
        VoiceWaveGlow,
        VoiceAgent,
        SayIt,
        Translation,
        KnowledgeBase,
        HistorySync,
        HistoryExport,
        WebSearch,
        ImageUnderstanding,
        Memory,
        DictionaryLearning,
        Announcements,
        SettingsSync,
        ClipboardSync,
        AccountDeletion,
        FeedbackForm,
        LiveCaptions,
        OfflineDictation,
        VoiceFocus,
        T1PlusContext,
    }

    /// <summary>功能状态。<see cref="On"/> 用户侧显示正常入口；<see cref="Locked"/> 显示入口但点了弹 Pro；<see cref="Off"/> 干净地藏起来。</summary>
    public enum State { On, Locked, Off }

    /// <summary>键值与服务端 entitlements.features 一一对应。</summary>
    public static string Id(Feature feature) => feature switch
    {
        Feature.VoiceFlowGlow => "voiceFlowGlow",
        Feature.VoiceWaveGlow => "voiceWaveGlow",
        Feature.VoiceAgent => "voiceAgent",
        Feature.SayIt => "sayIt",
        Feature.Translation => "translation",
        Feature.KnowledgeBase => "knowledgeBase",
        Feature.HistorySync => "historySync",
        Feature.HistoryExport => "historyExport",
        Feature.WebSearch => "webSearch",
        Feature.ImageUnderstanding => "imageUnderstanding",
        Feature.Memory => "memory",
        Feature.DictionaryLearning => "dictionaryLearning",
        Feature.Announcements => "announcements",
        Feature.SettingsSync => "settingsSync",
        Feature.ClipboardSync => "clipboardSync",
        Feature.AccountDeletion => "accountDeletion",
        Feature.FeedbackForm => "feedbackForm",
        Feature.LiveCaptions => "liveCaptions",
        Feature.OfflineDictation => "offlineDictation",
        Feature.VoiceFocus => "voiceFocus",
        Feature.T1PlusContext => "t1PlusContext",
        _ => throw new ArgumentOutOfRangeException(nameof(feature), feature, null),
    };

    public const string ProBadgeText = "Pro";

    /// <summary>功能明细。</summary>
    public static IReadOnlyList<Feature> All { get; } =
        [
            Feature.VoiceFlowGlow,
            Feature.VoiceWaveGlow,
            Feature.VoiceAgent,
            Feature.SayIt,
            Feature.Translation,
            Feature.KnowledgeBase,
            Feature.HistorySync,
            Feature.HistoryExport,
            Feature.WebSearch,
            Feature.ImageUnderstanding,
            Feature.Memory,
            Feature.DictionaryLearning,
            Feature.Announcements,
            Feature.SettingsSync,
            Feature.ClipboardSync,
            Feature.AccountDeletion,
            Feature.FeedbackForm,
            Feature.LiveCaptions,
            Feature.OfflineDictation,
            Feature.VoiceFocus,
            Feature.T1PlusContext,
        ];

    /// <summary>
    /// This mode string feeds DefaultState. Only VoiceWaveGlow gives "off". Every other feature
    /// gives "all", which DefaultState turns into On. So StateOf(Translation, null) is On, while
    /// StateOf(VoiceWaveGlow, null) is Off.
    /// </summary>
    public static string DefaultMode(Feature feature) => feature switch
    {
        // 唤醒词呼吸灯当前随音量条/语音按键显示逻辑下线；Pro 权威菜单默认不展示。
        Feature.VoiceWaveGlow => "off",
        _ => "all",
    };

    /// <summary>
    /// 该功能无显式开关时的默认状态。
    /// "off" → <see cref="State.Off"/>；"pro" → <see cref="State.Locked"/>；其余 → <see cref="State.On"/>。
    /// </summary>
    public static State DefaultState(Feature feature) => DefaultMode(feature) switch
    {
        "off" => State.Off,
        "pro" => State.Locked,
        _ => State.On,
    };

    /// <summary>服务端下发值 → 状态。未知值返回 null（调用方应当视为"没给这个键"、走回退）。</summary>
    public static State? Parse(string? wire) => wire switch
    {
        "on" => State.On,
        "locked" => State.Locked,
        "off" => State.Off,
        _ => null,
    };

    /// <summary>
    /// 按 (功能, 权益) 求状态：优先读 <c>entitlements.features</c> map；缺键或未知值回退
    /// <see cref="DefaultState"/>。<paramref name="entitlements"/> 为 <c>null</c>（未登录 / 未取到快照）等价于 free。
    /// </summary>
    public static State StateOf(Feature feature, Entitlements? entitlements)
    {
        // When entitlements is null, features is null and the map lookup is skipped. For example,
        // {"translation":"locked"} returns Locked. {"translation":"maybe"} fails Parse and falls
        // through, just like a missing key.
        var features = entitlements?.Features;
        if (features is not null
            && features.TryGetValue(Id(feature), out var raw)
            && Parse(raw) is { } byName)
            return byName;

        // Legacy fields are read only when the map gave no usable value, so a parsed map entry
        // always overrides them. A null from ResolveState falls back to DefaultState.
        var resolved = ResolveState(feature, entitlements);
        return resolved ?? DefaultState(feature);
    }

    /// <summary>是否完整可用（即 <see cref="State.On"/>）。</summary>
    public static bool IsOn(Feature feature, Entitlements? entitlements)
        => StateOf(feature, entitlements) == State.On;

    /// <summary>
    /// 旧字段兼容。historySync：historySync 与 historySyncAvailable 都缺 → null；historySyncAvailable 不为 true → Off；
    /// 否则 historySync 为 true → On，其余 Locked。historyExport：有值时 true → On、false → Locked，缺 → null。
    /// </summary>
    private static State? ResolveState(Feature feature, Entitlements? entitlements)
    {
        // Without an entitlements block there are no legacy fields, so the caller falls back to
        // the default.
        if (entitlements is null)
            return null;

        switch (feature)
        {
            case Feature.HistorySync:
                {
                    // With both fields absent, the server sent nothing about history sync, so the
                    // default applies (On).
                    if (entitlements.HistorySync is null && entitlements.HistorySyncAvailable is null)
                        return null;
                    // Any value other than true counts as unavailable, including null. For
                    // example, HistorySync=true with HistorySyncAvailable=null gives Off.
                    if (entitlements.HistorySyncAvailable != true)
                        return State.Off;
                    // Sync is available here. HistorySync false or null gives Locked, meaning it
                    // is shown but needs Pro.
                    return entitlements.HistorySync == true
                        ? State.On
                        : State.Locked;
                }

            case Feature.HistoryExport:
                // true gives On and false gives Locked. A missing value returns null, so StateOf
                // uses DefaultState, which is On for HistoryExport.
                return entitlements.HistoryExport is { } export
                    ? (export ? State.On : State.Locked)
                    : null;

            // No other feature has legacy fields, so only the map or the default decides it.
            default:
                return null;
        }
    }

    /// <summary>
    /// 热键动作 → 对应功能开关。Ask → sayIt；Translate → translation；VoiceDialog → voiceAgent；其余动作没有对应开关，返回 null。
    /// </summary>
    public static Feature? ForHotkey(HotkeyAction action) => action switch
    {
        HotkeyAction.Ask => Feature.SayIt,
        HotkeyAction.Translate => Feature.Translation,
        HotkeyAction.VoiceDialog => Feature.VoiceAgent,
        _ => null,
    };

    /// <summary>按热键动作对应的功能开关求状态（无对应开关的动作一律 <see cref="State.On"/>）。</summary>
    public static State StateOf(HotkeyAction action, Entitlements? entitlements)
        => ForHotkey(action) is { } feature ? StateOf(feature, entitlements) : State.On;

    /// <summary>是否显示入口（<see cref="State.Off"/> 即"当作没有"藏起来）——菜单项 / 按钮可见性统一用这个。</summary>
    public static bool ShowsEntry(State state) => state != State.Off;

    /// <summary>是否显示 Pro 徽标（<see cref="State.Locked"/> 这个"显示但要开通"才挂徽标）。</summary>
    public static bool ShowsProBadge(State state) => state == State.Locked;

    /// <summary>
    /// 服务端这次返回的错误码是不是一条"功能状态有变"的专用码——客户端据此立刻刷一次额度快照。
    /// 只看码本身，不碰文案。
    /// </summary>
    public static bool IsRejectionCode(string? code)
        => code is "feature_off" or "pro_required";

    /// <inheritdoc cref="IsRejectionCode"/>
    public static bool IsRejection(Exception error)
        => error is BackendException { Error: { } backendError } && IsRejectionCode(backendError.Code);
}
