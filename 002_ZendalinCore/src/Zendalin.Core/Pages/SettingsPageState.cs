/*
 * Turns a preference snapshot into what the settings page shows, and turns page choices back into
 * new snapshots. Static members build localized text through T. They map dictation gestures and
 * translation targets to and from their stored strings. They cycle the dictation gesture, skipping
 * any gesture whose keys ShortcutConflicts says another action already owns. They also gate rows
 * on Entitlements through FeatureGate. Instance members read fixed preference keys, each with its
 * own fallback, and the With methods return a new record built around the snapshot that
 * Preferences.With returns.
 */
using Zendalin.Core.Dictate;
using Zendalin.Core.I18n;
using Zendalin.Core.Preferences;
using Zendalin.Core.Input;
using Zendalin.Core.Pro;
using Zendalin.Core.Ask;
using static Zendalin.Core.I18n.L;

namespace Zendalin.Core.Pages;

/// <summary>
/// 设置页的纯逻辑。</summary>
/// <remarks>
/// 为了让单元测试能直接断言，两类值共用一个类型：
/// - 静态部分（文案、显不显示哪一行）不依赖任何用户数据；
/// - 动态部分（各开关、目标语言、界面语言）取传入的偏好——这才是会在磁盘上变的那部分。
/// </remarks>
public sealed record SettingsPageState(PreferenceSnapshot Preferences)
{
    /// <summary>
    /// These labels skip T, so they read the same in every interface language.
    /// DictateGestureTitle's fallback and DictateKeycapGroups spell the same keys as their own
    /// literals, so editing this constant alone leaves them unchanged.
    /// </summary>
    public const string ShortcutRowValue = "Ctrl+Win";
    /// <summary>
    /// Same text as ShortcutRowValue but a separate constant, so the shortcut row value and this
    /// gesture title can be changed independently.
    /// </summary>
    public const string DictateGestureCtrlWinTitle = "Ctrl+Win";
    /// <summary>
    /// Not passed through T, so the name is not translated.
    /// </summary>
    public const string AboutNameRowTitle = "Zendalin";

    // MARK: - 静态文案

    public static string Title => T("设置");
    /// <summary>
    /// Section headings are getters, not stored fields, so each read calls T again and follows
    /// whatever interface language L holds at that moment.
    /// </summary>
    public static string ShortcutSectionTitle => T("键盘快捷键");
    public static string LanguageSectionTitle => T("语言");
    public static string DictationSectionTitle => T("听写");
    // 交互声音和录音时压低音量是这块的子开关，不是单独的一节。
    public static string AudioSectionTitle => T("音频");
    public static string AppBehaviorSectionTitle => T("应用行为");

    /// <summary>「开机时启动」那一行。</summary>
    public static string LaunchAtLoginRowTitle => T("开机时启动");
    /// <summary>
    /// ShowLaunchAtLoginRow is always true, so this subtitle is always shown with its row.
    /// </summary>
    public static string LaunchAtLoginRowSubtitle => T("登录 Windows 后自动在托盘运行");
    public static string ContextSectionTitle => T("上下文");
    public static string AboutSectionTitle => T("关于");

    /// <summary>听写手势是「双击 Ctrl」时，那一行的标题。</summary>
    public static string DictateGestureDoubleTapTitle => T("双击 Ctrl");

    /// <summary>听写手势那一行的说明。</summary>
    public static string DictateGestureSubtitle =>
        T("轻按 Ctrl+Win 开始和停止听写；弹出开始菜单的话，在「⋯」里改用「双击 Ctrl」。");

    /// <summary>听写手势那一行的下一步——改用「双击 Ctrl」。</summary>
    public static string DictateSwitchToDoubleTapTitle => T("改用「{0}」", DictateGestureDoubleTapTitle);

    /// <summary>
    /// 听写手势 → 偏好字符串。串联动一个就对不上旧版本写在磁盘里的值，所以集中在这里。
    /// </summary>
    public static string ToPersisted(DictateGesture gesture) => gesture switch
    {
        DictateGesture.DoubleTapCtrl => "doubleTapCtrl",
        DictateGesture.Custom => "custom",
        DictateGesture.Disabled => "disabled",
        _ => "ctrlWin",
    };

    /// <summary>
    /// 偏好字符串 → 听写手势。只认那三个词（不分大小写、去掉首尾空白），其余都回到默认。
    /// </summary>
    public static DictateGesture ParseDictateGesture(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "doubletapctrl" => DictateGesture.DoubleTapCtrl,
        "custom" => DictateGesture.Custom,
        "disabled" => DictateGesture.Disabled,
        _ => DictateGesture.CtrlWin,
    };

    /// <summary>
    /// 设置页摆出来的那条——`custom` 却没录到那一条时按默认摆，否则那一行是空白。
    /// </summary>
    public static DictateGesture EffectiveDictateGesture(DictateGesture stored, KeyboardShortcut? custom) =>
        stored == DictateGesture.Custom && custom == null ? DictateGesture.CtrlWin : stored;

    /// <summary>
    /// 听写手势那一行的键帽。<c>custom</c> 没搭配录下来的快捷键时退而按默认显示。
    /// </summary>
    public static string DictateGestureTitle(DictateGesture gesture, KeyboardShortcut? custom = null) => gesture switch
    {
        DictateGesture.Disabled => T("未绑定"),
        DictateGesture.DoubleTapCtrl => DictateGestureDoubleTapTitle,
        DictateGesture.Custom when custom != null => custom.DisplayText,
        _ => "Ctrl+Win",
    };

    /// <summary>点一下切下一种语义：Ctrl+Win → 双击 Ctrl → `Custom`（录过新快捷键时）→ Ctrl+Win……</summary>
    public static DictateGesture NextDictateGesture(DictateGesture current, bool hasCustomShortcut) => current switch
    {
        DictateGesture.CtrlWin => DictateGesture.DoubleTapCtrl,
        DictateGesture.DoubleTapCtrl when hasCustomShortcut => DictateGesture.Custom,
        _ => DictateGesture.CtrlWin,
    };

    /// <summary>
    /// 下一种语义已经给别的快捷键用掉时跳过去；第一个被占的记进 <paramref name="blocked"/>。
    /// 转一圈都不行就留在当前语义。
    /// </summary>
    public static DictateGesture NextDictateGesture(
        DictateGesture current, KeyboardShortcut? custom, HotkeyBindings bindings,
        out (DictateGesture gesture, HotkeyAction owner)? blocked)
    {
        // blocked starts empty and only the first occupied candidate is kept, so the message names
        // the gesture the user would have landed on next.
        blocked = null;
        // Walk from current, feeding each candidate back into the two-argument overload so both
        // overloads share one cycle order.
        var candidate = current;
        // The cycle has at most three members, so three steps visit every other gesture once. From
        // CtrlWin with a custom shortcut, the candidates are DoubleTapCtrl, then Custom, then
        // CtrlWin.
        for (var i = 0; i < 3; i++)
        {
            // Only whether a custom shortcut exists matters to the cycle, so Custom is offered
            // only after one has been recorded.
            candidate = NextDictateGesture(candidate, custom != null);
            // Getting back to the start means every other gesture was taken, so current is kept,
            // though blocked may already be set from an earlier step. Without a custom shortcut,
            // CtrlWin goes to DoubleTapCtrl and then back to CtrlWin, returning here on the second
            // step.
            if (candidate == current) return current;
            // GestureOwner gives the action already using that gesture's keys, or null; a free
            // candidate is returned at once.
            if (ShortcutConflicts.GestureOwner(candidate, custom, bindings) is not { } owner) return candidate;
            // ??= keeps the first clash, so later taken candidates do not overwrite it.
            blocked ??= (candidate, owner);
        }
        // Reached when current is not in the cycle, for example Disabled with a custom shortcut.
        // The candidates are then CtrlWin, DoubleTapCtrl and Custom, none of which equals
        // Disabled, so if all three are taken the gesture stays Disabled.
        return current;
    }

    /// <summary>切听写手势时被占用后的那条提示。</summary>
    public static string DictateGestureBlockedText(DictateGesture gesture, HotkeyAction owner) =>
        T("「{0}」和「{1}」的快捷键撞了，先把「{1}」改成别的键", DictateGestureTitle(gesture), ActionTitle(owner));

    /// <summary>录制快捷键时状态那一行的提示文字。</summary>
    public static string ShortcutCapturingHint =>
        T("按下新的快捷键（如单按右 Ctrl、右 Alt，或 Ctrl+Alt、Ctrl+Alt+D、F9）；按 Esc 取消。");

    /// <summary>录到的快捷键如何就地解决的那条提示，没有问题时返回空字符串。</summary>
    /// <remarks>
    /// 一次只出一条——几行堆在状态行下面只会把真正的问题挤掉。
    /// </remarks>
    public static string ShortcutProblemText(ShortcutProblem problem, KeyboardShortcut shortcut) => problem switch
    {
        ShortcutProblem.Empty => T("没有录到按键"),
        ShortcutProblem.UnsupportedKey => T("只支持字母、数字、空格和 F1–F24"),
        ShortcutProblem.NeedsMoreModifiers => shortcut.IsModifierOnly
            ? T("只按「{0}」一个键太容易误触，请同时按两个修饰键（如 Ctrl+Alt），或改用单按右 Ctrl", shortcut.DisplayText)
            : T("「{0}」会和别的软件的快捷键撞上，请配两个修饰键（如 Ctrl+Alt+{1}），或改用 F1–F24",
                shortcut.DisplayText, shortcut.Key),
        ShortcutProblem.ReservedBySystem => T("「{0}」是 Windows 自己在用的组合，换一个", shortcut.DisplayText),
        _ => "",
    };

    /// <summary>录到的是单按 Shift 时多那一句提醒，把副作用告诉用户；其它组合返回 <c>null</c>。</summary>
    public static string? ShortcutCaution(KeyboardShortcut shortcut) =>
        shortcut.IsLoneShift
            ? T("输入法也用 Shift 切换中英文的话，会跟着一起切换，可以在输入法设置里关掉")
            : null;

    /// <summary>这个键已经绑给别的动作时的那条提示。</summary>
    public static string ShortcutTakenText(string action) =>
        T("这个键已经绑给「{0}」了", action);

    /// <summary>
    /// 「恢复默认」会撞上的那条提示。听写手势不在 <see cref="HotkeyBindings"/> 里，
    /// 对话和翻译的默认键却可能落到它那颗键上，所以一起看。只出一条，没有问题时返回 <c>null</c>。
    /// </summary>
    public static string? RestoreDefaultsProblem(
        HotkeyBindings defaults, DictateGesture dictateGesture, KeyboardShortcut? dictateCustom)
    {
        // Actions are checked in HotkeyBindings.Actions order and the first problem wins, so only
        // one message is ever shown. The defaults set is passed as the bindings, so each default
        // key is compared with the other defaults and the dictation gesture, not with what the
        // user has bound now.
        foreach (var action in HotkeyBindings.Actions)
            if (RestoreDefaultProblem(action, defaults, dictateGesture, dictateCustom) is { } problem)
                return problem;
        // Null means every default can be restored without a clash.
        return null;
    }

    /// <summary>
    /// 问条默认键放回 <paramref name="action"/> 会不会跟别的动作撞——会返回提示，不会返回
    /// <c>null</c>。
    /// </summary>
    public static string? RestoreDefaultProblem(
        HotkeyAction action, HotkeyBindings bindings,
        DictateGesture dictateGesture, KeyboardShortcut? dictateCustom)
    {
        // def is this action's own default key, looked up from the static table rather than from
        // bindings.
        var def = HotkeyBindings.Defaults[action];
        // The action is passed along with its key so Owner can tell whose key it is. A non-null
        // owner fills {2}, which the message uses twice: once as the holder of the key and once as
        // the action to change first.
        return ShortcutConflicts.Owner(def, action, bindings, dictateGesture, dictateCustom) is { } owner
            ? T("「{0}」的默认键 {1} 已经绑给「{2}」了，先改掉「{2}」的快捷键",
                ActionTitle(action), def.DisplayText, ActionTitle(owner))
            : null;
    }

    /// <summary>这个动作现在用的是不是它自己的默认键——只看这一个动作的快捷键，别的动作的绑定不牵连。</summary>
    public static bool IsUsingDefaultShortcut(HotkeyAction action, HotkeyBindings bindings)
    {
        // Only this action's list is read; other actions' bindings do not affect the answer.
        var current = bindings.For(action);
        // The list pattern matches exactly one shortcut. An empty list gives false, and so do two
        // shortcuts even when one of them is the default.
        return current is [var only] && only == HotkeyBindings.Defaults[action];
    }

    /// <summary>
    /// 听写手势那一行画成一圈圈键帽。<see cref="DictateGesture.CtrlWin"/> 拆成 Ctrl 和 Win 两颗——它们
    /// 本来就是两个键；双击 Ctrl 是一颗。自定义取 <paramref name="custom"/> 里的每一个快捷键——跟
    /// <see cref="DictateGestureTitle"/> 同一个回退规则：没录到就落回 Ctrl+Win。
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> DictateKeycapGroups(
        DictateGesture gesture, IReadOnlyList<KeyboardShortcut> custom) => gesture switch
    {
        DictateGesture.Disabled => [],
        DictateGesture.DoubleTapCtrl => [[DictateGestureDoubleTapTitle]],
        DictateGesture.Custom when custom.Count > 0 => custom.Select(s => s.KeycapLabels).ToList(),
        _ => [["Ctrl", "Win"]],
    };

    /// <summary>
    /// 快捷键区那一行的副标题。听写单独一套，因为它不走 <see cref="HotkeyBindings"/>；
    /// 其余动作没有绑定时显示「未绑定」。
    /// </summary>
    public static string ShortcutRowSubtitleFor(HotkeyAction action, DictateGesture dictateGesture, KeyboardShortcut? first) =>
        action != HotkeyAction.Dictate && first == null
            ? T("未绑定")
            : action switch
        {
            HotkeyAction.Dictate => dictateGesture switch
            {
                DictateGesture.Disabled => T("未绑定"),
                DictateGesture.DoubleTapCtrl => T("双击 Ctrl 开始和停止听写。"),
                DictateGesture.Custom when first != null => T("轻按 {0} 开始和停止听写。", first.DisplayText),
                _ => DictateGestureSubtitle,
            },
            HotkeyAction.Ask => T("按下 {0} 开始和停止说说。", first!.DisplayText),
            HotkeyAction.Translate => T("按下 {0} 开始和停止翻译。", first!.DisplayText),
            HotkeyAction.VoiceDialog => T("按下 {0} 呼出小Ni 语音对话,再按收起。", first!.DisplayText),
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
        };

    /// <summary>一个快捷键动作的名称——拿来说「这个键已经绑给 X 了」。</summary>
    public static string ActionTitle(HotkeyAction action) => action switch
    {
        HotkeyAction.Dictate => T("听写"),
        HotkeyAction.Ask => T("说说"),
        HotkeyAction.Translate => T("翻译"),
        HotkeyAction.VoiceDialog => T("小Ni"),
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
    };

    /// <summary>
    /// 快捷键区要摆出来的那几行，带上权益决定的 PRO 角标：权益不显示入口的动作那一行本身
    /// 就不在这里。
    /// </summary>
    public static IReadOnlyList<(HotkeyAction action, bool showsProBadge)> ShortcutRows(Entitlements entitlements) =>
        [.. HotkeyBindings.Actions
            .Select(a => (a, state: FeatureGate.StateOf(a, entitlements)))
            .Where(r => FeatureGate.ShowsEntry(r.state))
            .Select(r => (r.a, FeatureGate.ShowsProBadge(r.state)))];

    /// <summary>
    /// 翻译目标语言那一行在不在：翻译的权益不显示入口时整行不看。
    /// </summary>
    public static bool ShowTranslationRow(Entitlements entitlements) =>
        FeatureGate.ShowsEntry(FeatureGate.StateOf(FeatureGate.Feature.Translation, entitlements));

    // MARK: - 语言文案

    /// <summary>那一行的标题。</summary>
    public static string TranslationRowTitle => T("翻译目标语言");
    /// <summary>那一行的默认副标题。</summary>
    public static string TranslationRowSubtitle => T("未指定语言时的默认");

    /// <summary>界面语言那一行的标题。</summary>
    public static string UiLanguageRowTitle => T("界面语言");

    /// <summary>界面语言那一行不需要重启时的副标题。</summary>
    public static string UiLanguageRowSubtitle => T("界面显示语言");

    /// <summary>
    /// 「跟随系统」那一项的标签。它用了 <c>null</c> 那一格，没有 IETF 标签，只能走这里。
    /// </summary>
    public static string UiLanguageFollowSystemTitle => T("跟随系统");

    /// <summary>选了跟当前界面不同的语言时那一行的副标题。</summary>
    public static string UiLanguageRestartHint => T("重启 Zendalin 后生效");

    /// <summary>
    /// 语言菜单的逐项：<c>null</c> 那一格表示「跟随系统」，菜单直接读它。
    /// </summary>
    public static IReadOnlyList<AppLanguage?> UiLanguageOptions =>
        new AppLanguage?[] { null }.Concat(L.AvailableLanguages.Select(l => (AppLanguage?)l)).ToArray();

    /// <summary>下拉菜单和那一行 value 摆出来的字。</summary>
    public static string UiLanguageDisplayName(AppLanguage? language) =>
        (language is { } l ? AppLanguages.NativeName(l) : null) ?? UiLanguageFollowSystemTitle;

    /// <summary>
    /// 那一行副标题。<paramref name="choice"/> 解析出来的语言和 <see cref="L.Language"/> 对不上就说
    /// 要重启——这时用户在下拉菜单上选的和现在界面上的不是同一个语言。
    /// </summary>
    public static string UiLanguageSubtitle(AppLanguage? choice, IEnumerable<string> systemTags) =>
        L.ResolveCurrent(choice, systemTags, L.AvailableLanguages.Select(AppLanguages.Tag).ToArray(),
            AppLanguages.Tag(L.Language))
        != L.Language
            ? UiLanguageRestartHint
            : UiLanguageRowSubtitle;

    /// <summary>那一行的标题。</summary>
    public static string MicrophoneRowTitle => T("麦克风");
    /// <summary>
    /// Matches MicrophoneButtonTitle, which treats a null, empty or whitespace id as automatic. It
    /// then shows the automatic label followed by the default device name when that name is known.
    /// </summary>
    public static string MicrophoneRowSubtitle => T("留空则跟随系统默认设备");
    /// <summary>下拉菜单第一项。</summary>
    public static string MicrophoneAutomaticTitle => T("自动");

    /// <summary>麦克风按钮上的字：选了设备就是设备名，否则「自动 · 系统默认设备」。</summary>
    public static string MicrophoneButtonTitle(string? id, string? defaultName) =>
        !string.IsNullOrWhiteSpace(id) ? id! :
        string.IsNullOrWhiteSpace(defaultName) ? MicrophoneAutomaticTitle : $"{MicrophoneAutomaticTitle} · {defaultName}";

    /// <summary>那一行的标题。</summary>
    public static string AppearanceRowTitle => T("外观");
    /// <summary>
    /// Translated through T on each read, like the other row texts.
    /// </summary>
    public static string AppearanceRowSubtitle => T("浅色、深色或跟随系统");

    /// <summary>「交互声音」那一行的标题。</summary>
    public static string InteractionSoundsRowTitle => T("交互声音");
    /// <summary>
    /// IsInteractionSoundsApplied is true, so RowSubtitle returns this text without PendingNote.
    /// InteractionSounds falls back to on when the key was never stored.
    /// </summary>
    public static string InteractionSoundsRowSubtitle => T("开始/停止时播放提示音");

    /// <summary>「录音时压低音量」那一行的标题。</summary>
    public static string MuteWhileDictatingRowTitle => T("语音输入时压低音量");
    /// <summary>
    /// Pairs with MuteWhileDictating, which also falls back to on when nothing is stored.
    /// </summary>
    public static string MuteWhileDictatingRowSubtitle => T("录音时自动把其他声音调小，录完恢复");

    /// <summary>「中英文之间加空格」那一行的标题。</summary>
    public static string DictationCjkLatinSpaceRowTitle => T("中英文之间加空格");
    /// <summary>
    /// The current value comes from DictationFormat.FromPreferences, not from a key read directly
    /// in this record.
    /// </summary>
    public static string DictationCjkLatinSpaceRowSubtitle => T("中文与英文、数字之间留一个空格");

    /// <summary>「续说时补标点」那一行的标题。</summary>
    public static string DictationJoinerRowTitle => T("续说时补标点");
    /// <summary>
    /// IsDictationJoinerEditable is false while no-punctuation is on, so this row is greyed out in
    /// that case.
    /// </summary>
    public static string DictationJoinerRowSubtitle => T("接着上一句往下说时，在开头补上逗号");

    /// <summary>「不带标点」那一行的标题。</summary>
    public static string DictationNoPunctuationRowTitle => T("不带标点");
    /// <summary>
    /// Turning this on makes the joiner row read-only through IsDictationJoinerEditable, while the
    /// stored joiner value itself is left as it was.
    /// </summary>
    public static string DictationNoPunctuationRowSubtitle => T("听写结果不出标点，用空格隔开");

    /// <summary>那一行的标题。</summary>
    public static string LocationRowTitle => T("位置");
    /// <summary>
    /// LocationEnabled falls back to off, so location stays off until the user flips the switch.
    /// </summary>
    public static string LocationRowSubtitle => T("用于回答天气、附近、地址");

    // MARK: - 自动获取屏幕内容

    /// <summary>
    /// 「自动获取 APP 上下文」那一行的标题和说明。
    /// </summary>
    public static string AppContextRowTitle => T("自动获取 APP 上下文");
    /// <summary>
    /// The toggle shows as checked only when the image-understanding gate is exactly On and
    /// AppContextEnabled is true. The stored value on its own falls back to on.
    /// </summary>
    public static string AppContextRowSubtitle => T("截取当前窗口作参考");

    /// <summary>那一行落在哪一档——跟随图片理解的权益。</summary>
    public static FeatureGate.State AppContextGate(Entitlements entitlements) =>
        FeatureGate.StateOf(FeatureGate.Feature.ImageUnderstanding, entitlements);

    /// <summary>
    /// Shares AppContextGate with AppContextRowLocked. A state that shows the entry together with a
    /// PRO badge therefore yields a visible but locked row, whose toggle reads unchecked unless
    /// that state is On.
    /// </summary>
    public static bool ShowAppContextRow(Entitlements entitlements) =>
        FeatureGate.ShowsEntry(AppContextGate(entitlements));

    /// <summary>
    /// 需要 PRO 的时候那一行的开关锁住不让动——升级提示已经写在行尾那枚 PRO 角标上了。
    /// </summary>
    public static bool AppContextRowLocked(Entitlements entitlements) =>
        FeatureGate.ShowsProBadge(AppContextGate(entitlements));

    /// <summary>「剪贴板」那一行的标题。</summary>
    public static string ClipboardRowTitle => T("剪贴板");
    /// <summary>
    /// Also passes through T on each read; IsAppContextApplied and the other applied flags here are
    /// fixed true, so RowSubtitle adds no pending note to them.
    /// </summary>
    public static string ClipboardRowSubtitle => T("复制的内容会被自动参考");

    // MARK: - 关于那组

    /// <summary>
    /// 官网那一行的标题和值。值是 <see cref="WebsiteLinks"/> 算出来的那个域名。
    /// </summary>
    public static string AboutWebsiteRowTitle => T("官网");
    /// <summary>
    /// Computed by WebsiteLinks.Host() on every read, while AboutWebsiteUrl reads
    /// WebsiteLinks.Home, so the shown host and the opened link come from the same source.
    /// </summary>
    public static string AboutWebsiteRowValue => WebsiteLinks.Host();

    /// <summary>那一行背后的链接。</summary>
    public static string AboutWebsiteUrl => WebsiteLinks.Home;

    /// <summary>
    /// 点开官网那颗按钮的标题。
    /// </summary>
    public static string AboutWebsiteButtonTitle => T("打开");

    /// <summary>「帮助与反馈」那一行的标题。</summary>
    public static string FeedbackRowTitle => T("帮助与反馈");
    /// <summary>「帮助与反馈」那一行按钮的标题「打开」。</summary>
    public static string FeedbackButtonTitle => T("打开");

    /// <summary>
    /// 反馈入口是否打开反馈页——跟随反馈页的权益。
    /// </summary>
    public static bool FeedbackOpensForm(Entitlements entitlements) =>
        FeatureGate.IsOn(FeatureGate.Feature.FeedbackForm, entitlements);

    // MARK: - 检查更新那组

    /// <summary>
    /// 发行页的地址。本模块固定走这里，不走 appcast 的 downloadUrl。
    /// </summary>
    public static string DownloadPageUrl => WebsiteLinks.Download;

    /// <summary>检查更新那一行的标题。</summary>
    public static string CheckUpdateRowTitle => T("检查更新");
    /// <summary>
    /// Button text before a check starts. CheckUpdateCheckingText replaces it while a check is
    /// running, and CheckUpdateDownloadButtonTitle replaces it when a newer version is found.
    /// </summary>
    public static string CheckUpdateButtonTitle => T("检查");
    /// <summary>点了开始查、还没出结果的时候把那颗按钮换成这句。</summary>
    public static string CheckUpdateCheckingText => T("正在检查…");
    /// <summary>
    /// Text for a finished check that found nothing newer.
    /// </summary>
    public static string CheckUpdateUpToDateText => T("已是最新版本");
    /// <summary>有新版本时把那颗按钮换成的「更新」。打开发行页，走浏览器。</summary>
    public static string CheckUpdateDownloadButtonTitle => T("更新");
    /// <summary>
    /// 查到新版本时在那一行摆出来的文案。
    /// </summary>
    public static string CheckUpdateAvailableText(string version) => T("有新版本 {0}", version);

    // MARK: - 调试文案

    /// <summary>那一分区的标题。</summary>
    public static string DebugSectionTitle => T("调试");

    /// <summary>
    /// 调试区要不要显示出来：只在调试构建里显示。Release 包里不渲染这一分区，
    /// 后端切换开关（<see cref="UseLocalBackendRowTitle"/>）也就不会出现在用户能看到的面上。
    /// </summary>
    public static bool ShowDebugGroup(bool isDebugBuild) => isDebugBuild;

    /// <summary>调试区的注脚。</summary>
    public static string DebugSectionFooter => T("仅调试用。改完要重启应用才生效。");

    /// <summary>「使用本地后端」那一行的标题。</summary>
    public static string UseLocalBackendRowTitle => T("使用本地后端");

    /// <summary>「本地后端地址」那一行的标题。</summary>
    public static string LocalBackendUrlRowTitle => T("本地后端地址");

    // MARK: - 权限控制

    /// <summary>
    /// Windows 不展示「日历绑定」：摆不出真实能力的开关就不放。
    /// </summary>
    public bool ShowCalendarRow => false;

    /// <summary>
    /// Windows 不展示「Dock 栏图标」：这个开关在 Windows 上不控制任何东西。
    /// </summary>
    public bool ShowDockIconRow => false;

    /// <summary>
    /// Windows 展示「开机时启动」（<see cref="LaunchAtLoginRowTitle"/>）。
    /// </summary>
    public bool ShowLaunchAtLoginRow => true;

    /// <summary>
    /// Windows 的检查更新是手动的——只读 appcast、外链到发行页，不下载、不安装、不改自身文件。
    /// </summary>
    public bool ShowCheckUpdateRow => true;

    /// <summary>
    /// 「暂存，后续版本生效」的注脚。
    /// </summary>
    public static string PendingNote => T("（暂存，后续版本生效）");

    /// <summary>麦克风这一行有没有真的生效。Windows 已把麦克风传给内置听写引擎，这一行不显示暂存注脚。</summary>
    public bool IsMicrophoneApplied => true;

    /// <summary>「本地后端地址」那一行有没有真的接通。对话链路读 <see cref="LocalBackendUrl"/>。</summary>
    public bool IsLocalBackendApplied => true;

    /// <summary>翻译目标语言那一行有没有真的生效。</summary>
    public bool IsTranslationApplied => true;

    /// <summary>交互声音那一行有没有真的生效。Windows 已由听写/说说会话读取，这一行不显示暂存注脚。</summary>
    public bool IsInteractionSoundsApplied => true;

    /// <summary>录音时压低音量那一行有没有真的生效。跟交互声音一样，已由听写会话读取。</summary>
    public bool IsMuteWhileDictatingApplied => true;

    /// <summary>中英文之间加空格、续说时补标点、不带标点这三行有没有真的生效。已由听写会话读取。</summary>
    public bool IsDictationFormatApplied => true;

    /// <summary>位置行已经接入可用工具；不再显示暂存。</summary>
    public bool IsLocationApplied => true;

    /// <summary>自动获取 APP 上下文已由「说说」发送时截图并读取；跟随权益开关。</summary>
    public bool IsAppContextApplied => true;

    /// <summary>
    /// 一行的副标题——暂存的那些带上注脚："…" + <see cref="PendingNote"/>。
    /// </summary>
    public static string RowSubtitle(string baseText, bool applied) => applied ? baseText : baseText + PendingNote;

    /// <summary>当前的目标语言，读不到或没配时回落到「自动」。</summary>
    public TranslationTarget Translation => ParseTranslation(
        Preferences.String("zendalin.windows.translationTargetLanguage"));

    /// <summary>当前的界面语言选择；读不到或没配时回落到「跟随系统」。</summary>
    public AppLanguage? UiLanguage => AppLanguages.FromTag(
        Preferences.String("zendalin.windows.uiLanguage"));

    /// <summary>麦克风：当前选择的设备名；读 Windows 专用键 <c>zendalin.windows.preferredMicrophoneId</c>。</summary>
    public string? PreferredMicrophoneId => Preferences.String("zendalin.windows.preferredMicrophoneId");

    /// <summary>交互声音的当前值；读不到或没存过时默认开启。</summary>
    public bool InteractionSounds => Preferences.Bool("zendalin.windows.interactionSounds", fallback: true);

    /// <summary>录音时压低音量的当前值；读不到或没存过时默认开启。</summary>
    public bool MuteWhileDictating => Preferences.Bool("zendalin.windows.muteWhileDictating", fallback: true);

    /// <summary>
    /// 听写的排版，从偏好里读出来。
    /// </summary>
    public Zendalin.Core.Dictate.DictationFormat DictationFormat =>
        Zendalin.Core.Dictate.DictationFormat.FromPreferences(Preferences);

    /// <summary>
    /// 中英文之间加空格。
    /// </summary>
    public bool DictationCjkLatinSpace => DictationFormat.CjkLatinSpace;

    /// <summary>「续说时补标点」的当前值。</summary>
    public bool DictationJoiner => DictationFormat.Joiner;

    /// <summary>「不带标点」的当前值。</summary>
    public bool DictationNoPunctuation => DictationFormat.NoPunctuation;

    /// <summary>不带标点开着时「续说时补标点」灰掉。</summary>
    public bool IsDictationJoinerEditable => !DictationNoPunctuation;

    /// <summary>
    /// 位置的开关；读不到或没存过时默认关闭——没人动过这个开关的情况下位置不发送，
    /// 权限是用户点开关才去要的。
    /// </summary>
    public bool LocationEnabled => Preferences.Bool("zendalin.windows.locationEnabled", fallback: false);

    /// <summary>开关值；读不到或没存过就是开着。</summary>
    public bool AppContextEnabled => Preferences.Bool("zendalin.windows.appContextEnabled", fallback: true);

    /// <summary>开关眼下摆出来的值：权益没开就当没开过。</summary>
    public bool AppContextToggleChecked(Entitlements entitlements) =>
        AppContextGate(entitlements) == FeatureGate.State.On && AppContextEnabled;

    /// <summary>调试里的「使用本地后端」开关；读不到或没存过时默认关。</summary>
    public bool UseLocalBackend => Preferences.Bool("zendalin.debug.useLocalBackend", fallback: false);

    /// <summary>本地后端地址那一行当前写着的值。</summary>
    public string? LocalBackendUrl => Preferences.String("zendalin.debug.localBackendUrl");

    /// <summary>
    /// Stores the code from ToPersisted, which ParseTranslation reads back by exact match. For
    /// example, TraditionalChinese is written as zh-Hant, and Translation then returns
    /// TraditionalChinese again. The with-expression builds a new record, so this record's
    /// Preferences property still refers to the snapshot it had.
    /// </summary>
    public SettingsPageState WithTranslation(TranslationTarget target) => this with
    {
        Preferences = Preferences.With("zendalin.windows.translationTargetLanguage", ToPersisted(target)),
    };

    /// <summary>
    /// 界面语言那一行落下一个选择。
    /// </summary>
    /// <remarks>
    /// 不热生效——<see cref="UiLanguageSubtitle"/> 用
    /// <see cref="L.ResolveCurrent"/> 对比界面上的语言发现不一样就提示重启。
    /// </remarks>
    public SettingsPageState WithUiLanguage(AppLanguage? language) => this with
    {
        Preferences = Preferences.With("zendalin.windows.uiLanguage", language is { } l ? AppLanguages.Tag(l) : ""),
    };

    /// <summary>
    /// The key is written exactly as given, so callers must pass the same key the matching getter
    /// reads, such as zendalin.windows.locationEnabled. Otherwise the getter keeps returning its
    /// fallback.
    /// </summary>
    public SettingsPageState WithBool(string key, bool value) => this with
    {
        Preferences = Preferences.With(key, value),
    };

    /// <summary>写字符串偏好。</summary>
    public SettingsPageState WithString(string key, string value) => this with
    {
        Preferences = Preferences.With(key, value),
    };

    // MARK: - 翻译目标语言

    /// <summary>
    /// 翻译目标语言的中文名称，也是 <see cref="DisplayName"/> 查语言包用的引索。
    /// </summary>
    public static string WireName(TranslationTarget target) => target switch
    {
        TranslationTarget.Automatic => "自动",
        TranslationTarget.Chinese => "中文",
        TranslationTarget.English => "英语",
        TranslationTarget.TraditionalChinese => "繁体中文",
        TranslationTarget.Japanese => "日语",
        TranslationTarget.Korean => "韩语",
        TranslationTarget.French => "法语",
        TranslationTarget.Spanish => "西班牙语",
        TranslationTarget.Portuguese => "葡萄牙语",
        TranslationTarget.German => "德语",
        TranslationTarget.Italian => "意大利语",
        TranslationTarget.Russian => "俄语",
        TranslationTarget.Arabic => "阿拉伯语",
        TranslationTarget.Thai => "泰语",
        TranslationTarget.Vietnamese => "越南语",
        TranslationTarget.Indonesian => "印度尼西亚语",
        TranslationTarget.Malay => "马来语",
        TranslationTarget.Dutch => "荷兰语",
        TranslationTarget.Polish => "波兰语",
        TranslationTarget.Turkish => "土耳其语",
        TranslationTarget.Ukrainian => "乌克兰语",
        TranslationTarget.Czech => "捷克语",
        TranslationTarget.Danish => "丹麦语",
        TranslationTarget.Finnish => "芬兰语",
        TranslationTarget.Croatian => "克罗地亚语",
        TranslationTarget.Hungarian => "匈牙利语",
        TranslationTarget.NorwegianBokmal => "挪威博克马尔语",
        TranslationTarget.Romanian => "罗马尼亚语",
        _ => "瑞典语",
    };

    /// <summary>
    /// 那一行摆出来的字：语言名称按当前界面语言翻译。
    /// </summary>
    public static string DisplayName(TranslationTarget target) => T(WireName(target));

    /// <summary>
    /// 偏好值的持久化用词——下拉菜单和整体重置都落这一份。
    /// </summary>
    public static string ToPersisted(TranslationTarget target) => target switch
    {
        TranslationTarget.Automatic => "auto",
        TranslationTarget.Chinese => "zh",
        TranslationTarget.English => "en",
        TranslationTarget.TraditionalChinese => "zh-Hant",
        TranslationTarget.Japanese => "ja",
        TranslationTarget.Korean => "ko",
        TranslationTarget.French => "fr",
        TranslationTarget.Spanish => "es",
        TranslationTarget.Portuguese => "pt",
        TranslationTarget.German => "de",
        TranslationTarget.Italian => "it",
        TranslationTarget.Russian => "ru",
        TranslationTarget.Arabic => "ar",
        TranslationTarget.Thai => "th",
        TranslationTarget.Vietnamese => "vi",
        TranslationTarget.Indonesian => "id",
        TranslationTarget.Malay => "ms",
        TranslationTarget.Dutch => "nl",
        TranslationTarget.Polish => "pl",
        TranslationTarget.Turkish => "tr",
        TranslationTarget.Ukrainian => "uk",
        TranslationTarget.Czech => "cs",
        TranslationTarget.Danish => "da",
        TranslationTarget.Finnish => "fi",
        TranslationTarget.Croatian => "hr",
        TranslationTarget.Hungarian => "hu",
        TranslationTarget.NorwegianBokmal => "nb",
        TranslationTarget.Romanian => "ro",
        _ => "sv",
    };

    /// <summary>偏好值 → 语义；要求用词完全一致，其余回落到「自动」。</summary>
    public static TranslationTarget ParseTranslation(string? raw)
    {
        // Linear scan in enum order using exact ordinal string equality. Unlike
        // ParseDictateGesture there is no trimming or case folding, so ZH or zh with a leading
        // space does not match.
        foreach (var target in AllTranslations)
            if (ToPersisted(target) == raw) return target;
        // Null, empty and unknown codes all land on Automatic, the same value Translation reports
        // when nothing was ever stored.
        return TranslationTarget.Automatic;
    }

    /// <summary>全部目标语言，摆菜单顺序。</summary>
    public static IReadOnlyList<TranslationTarget> AllTranslations =>
        [.. Enum.GetValues<TranslationTarget>()];
}
