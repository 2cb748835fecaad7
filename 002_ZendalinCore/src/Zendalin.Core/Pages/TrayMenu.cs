/*
 * Builds the tray menu as a flat list of items, split into sections by separators: open and add
 * word, voice dialog, dictation with ask and translate, soul and microphone, settings and updates,
 * quit. Gated drops or locks the voice dialog, ask and translate items through FeatureGate, so a
 * section can end up empty. The assembly loop then skips empty sections, so separators only ever
 * sit between two non-empty sections.
 */
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Pro;

namespace Zendalin.Core.Pages;

/// <summary>
/// The tray-menu item arrangement.
/// </summary>
public static class TrayMenu
{
    /// <summary>
    /// These are expression-bodied properties, so L.T runs on every read and the titles follow the
    /// current language.
    /// </summary>
    public static string OpenTitle => L.T("打开 Zendalin");
    public static string AddDictionaryWordTitle => L.T("将词汇添加到词典");
    public static string VoiceDialogTitle => L.T("和小Ni 说话");
    public static string DictateTitle => L.T("听写");
    public static string AskTitle => L.T("说说");
    public static string TranslateTitle => L.T("翻译");
    public static string SoulTitle => L.T("灵魂");
    public static string MicrophoneTitle => L.T("选择麦克风");
    public static string CheckForUpdatesTitle => L.T("检查更新");
    public static string SettingsTitle => L.T("设置");
    public static string QuitTitle => L.T("退出 Zendalin");

    /// <param name="dictateShortcut">听写显示的快捷键文案 —— 听写不属于 <see
    /// cref="HotkeyBindings"/>（那是应用内热键），显示的是**全局**听写键；这个键随配置变化会走
    /// <c>HotkeyReloaded</c> 重建热键，但不会重建托盘文案，所以拆开显示时**必须传当前值**，不能用
    /// 常量。</param>
    /// <param name="entitlements">Pro 能力判定。<c>和小Ni 说话</c>/<c>说说</c>/<c>翻译</c>
    /// 由 <see cref="FeatureGate"/> 判定：不显示入口的整项不出，要升级的项尾注换成 Pro 并加锁。
    /// <c>听写</c>/<c>灵魂</c> 不受它管。</param>
    public static IReadOnlyList<TrayMenuItem> Items(
        HotkeyBindings bindings, string marketingVersion,
        string? dictateShortcut = null, Entitlements? entitlements = null)
    {
        // Only bindings is required; a null version string, shortcut or entitlements still yields
        // a full list.
        ArgumentNullException.ThrowIfNull(bindings);

        // Each inner list is one section. Its order here is the on-screen order.
        IReadOnlyList<TrayMenuItem>[] groups =
        [
            new[]
            {
                new TrayMenuItem(TrayCommand.OpenMainWindow, OpenTitle),
                new TrayMenuItem(TrayCommand.AddDictionaryWord, AddDictionaryWordTitle),
            },
            [
                .. Gated(new TrayMenuItem(TrayCommand.VoiceDialog, VoiceDialogTitle,
                    bindings.Primary(HotkeyAction.VoiceDialog)?.DisplayText ?? L.T("未绑定")),
                    HotkeyAction.VoiceDialog, entitlements),
            ],
            [
                new TrayMenuItem(TrayCommand.Dictate, DictateTitle, dictateShortcut ?? "Ctrl+Win"),
                .. Gated(new TrayMenuItem(TrayCommand.Ask, AskTitle,
                    bindings.Primary(HotkeyAction.Ask)?.DisplayText ?? L.T("未绑定")),
                    HotkeyAction.Ask, entitlements),
                .. Gated(new TrayMenuItem(TrayCommand.Translate, TranslateTitle,
                    bindings.Primary(HotkeyAction.Translate)?.DisplayText ?? L.T("未绑定")),
                    HotkeyAction.Translate, entitlements),
            ],
            new TrayMenuItem[]
            {
                new(TrayCommand.SelectSoul, SoulTitle),
                new(TrayCommand.SelectMicrophone, MicrophoneTitle),
            },
            new[]
            {
                new TrayMenuItem(TrayCommand.OpenSettings, SettingsTitle),
                new TrayMenuItem(TrayCommand.CheckForUpdates, CheckForUpdatesTitle, marketingVersion),
            },
            new[]
            {
                new TrayMenuItem(TrayCommand.Quit, QuitTitle),
            },
        ];

        var items = new List<TrayMenuItem>();
        // Filtering out empty sections before adding separators prevents a leading separator or
        // two in a row. For example, if voice dialog is hidden, the list goes from the add-word
        // item straight to one separator and then dictation.
        foreach (var group in groups.Where(group => group.Count > 0))
        {
            if (items.Count > 0)
                items.Add(TrayMenuItem.Separator);
            items.AddRange(group);
        }

        return items;
    }

    /// <summary>受 Pro 能力管的一项：不显示入口就整项不出，要升级就尾注 Pro 并加锁
    /// （<see cref="FeatureGate"/>）。</summary>
    static IEnumerable<TrayMenuItem> Gated(TrayMenuItem item, HotkeyAction action, Entitlements? entitlements)
    {
        // The state is computed per action, so each gated item is judged on its own.
        var state = FeatureGate.StateOf(action, entitlements);
        if (!FeatureGate.ShowsEntry(state)) yield break;

        // The with expression returns a modified copy. It replaces the shortcut trailer with Pro
        // and marks the item locked.
        yield return FeatureGate.ShowsProBadge(state)
            ? item with { Trailing = "Pro", IsLocked = true }
            : item;
    }
}
