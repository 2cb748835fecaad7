/*
 * Declares the fixed table of synced settings and a separate list of keys kept on one device. Each
 * entry is one positional SettingDefinition construction, so a value's meaning comes from its
 * slot: key, SettingValueType, default as JSON text, then the remaining slots. Defaults are JSON
 * literals: enum and string defaults carry their own quotes ("\"en\""), bools and ints are bare,
 * and lists are JSON arrays such as "[]". No key in DeviceOnly also appears in All, so the two
 * sets never overlap.
 */
namespace Zendalin.Core.Settings;

/// Managed settings keys with their value types, JSON defaults, allowed values,
/// bounds, supported platforms, change hooks and feature flags, plus the keys
/// that stay device-local.
public static class SettingsRegistry {
    /// <summary>
    /// A compile-time constant, so assemblies that reference it embed the value 1 when they are
    /// built and must be rebuilt to see a change.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Each enum default is one of its own listed choices; for example, pinyin.scheme defaults to
    /// quanpin from quanpin, xiaohe, ziranma and t9. keyboard.candidateFontSize defaults to 18,
    /// between the 16 and 22 in its two numeric slots. Platform lists use only the tokens ios,
    /// android, mac, windows and harmony, so translate.desktopTarget, with its extra auto choice,
    /// exists only on mac and windows, while translate.target covers the other three. Several
    /// entries share a hook name: rebuildPinyin follows the scheme, the fuzzy switch and the fuzzy
    /// pairs alike. translate.favorites is the only entry with a choice list in the fifth slot and
    /// a 3 in the eighth.
    /// </summary>
    public static readonly SettingDefinition[] All = [
        new("app.uiLanguage", SettingValueType.Enum, "\"system\"", ["system", "zh-Hans", "zh-Hant", "en", "ja", "ko", "vi"], [], null, null, null, ["ios", "android", "mac", "windows", "harmony"], "relocalize", null),
        new("translate.target", SettingValueType.Enum, "\"en\"",
            ["zh", "en", "zh-Hant", "ja", "ko", "fr", "es", "pt", "de", "it", "ru", "ar", "th", "vi", "id", "ms", "nl", "pl", "tr", "uk", "cs", "da", "fi", "hr", "hu", "nb", "ro", "sv"], [], null, null, null, ["ios", "android", "harmony"], null, null),
        new("translate.favorites", SettingValueType.StringList, "[\"en\"]", [],
            ["zh", "en", "zh-Hant", "ja", "ko", "fr", "es", "pt", "de", "it", "ru", "ar", "th", "vi", "id", "ms", "nl", "pl", "tr", "uk", "cs", "da", "fi", "hr", "hu", "nb", "ro", "sv"], null, null, 3, ["ios", "android", "harmony"], null, null),
        new("translate.desktopTarget", SettingValueType.Enum, "\"auto\"",
            ["auto", "zh", "en", "zh-Hant", "ja", "ko", "fr", "es", "pt", "de", "it", "ru", "ar", "th", "vi", "id", "ms", "nl", "pl", "tr", "uk", "cs", "da", "fi", "hr", "hu", "nb", "ro", "sv"], [], null, null, null, ["mac", "windows"], null, null),
        new("dictation.cjkLatinSpace", SettingValueType.Bool, "true", [], [], null, null, null, ["ios", "android", "mac", "windows", "harmony"], null, null),
        new("dictation.joiner", SettingValueType.Bool, "true", [], [], null, null, null, ["ios", "android", "mac", "windows", "harmony"], null, null),
        new("dictation.noPunctuation", SettingValueType.Bool, "false", [], [], null, null, null, ["ios", "android", "mac", "windows", "harmony"], null, null),
        new("history.retention", SettingValueType.Enum, "\"forever\"",
            ["forever", "days30", "days7", "off"], [], null, null, null, ["ios", "android", "mac", "windows", "harmony"], "confirmBeforeShrink", null),
        new("keyboard.list", SettingValueType.StringList, "[\"voice\",\"chinese\",\"english\"]", [], [], null, null, null, ["ios", "android", "harmony"], "filterAvailableKeyboards", null),
        new("keyboard.rememberLast", SettingValueType.Bool, "true", [], [], null, null, null, ["ios", "android", "harmony"], null, null),
        new("keyboard.numberPad", SettingValueType.Bool, "false", [], [], null, null, null, ["ios", "android", "harmony"], null, null),
        new("keyboard.dismissButton", SettingValueType.Bool, "false", [], [], null, null, null, ["ios", "android", "harmony"], null, null),
        new("keyboard.soulButton", SettingValueType.Bool, "false", [], [], null, null, null, ["ios", "android", "harmony"], null, "voiceSoulShortcutToggle"),
        new("keyboard.inputMethodSwitch", SettingValueType.Bool, "false", [], [], null, null, null, ["ios", "android"], null, "inputMethodSwitch"),
        new("keyboard.sayItSide", SettingValueType.Enum, "\"left\"", ["left", "right"], [], null, null, null, ["ios", "android", "harmony"], null, null),
        new("keyboard.voiceLayout", SettingValueType.Enum, "\"standard\"", ["standard", "mini"], [], null, null, null, ["ios", "android"], null, "voiceMiniLayout"),
        new("keyboard.letterSwipeUp", SettingValueType.Bool, "false", [], [], null, null, null, ["ios", "android"], null, "letterSwipeUp"),
        new("keyboard.spaceHoldToTalk", SettingValueType.Bool, "false", [], [], null, null, null, ["ios", "android"], null, "spaceHoldToTalk"),
        new("keyboard.englishAutoCapitalize", SettingValueType.Bool, "true", [], [], null, null, null, ["ios", "android", "harmony"], null, null),
        new("keyboard.smartCorrection", SettingValueType.Bool, "true", [], [], null, null, null, ["ios", "android", "harmony"], null, null),
        new("keyboard.nextWord", SettingValueType.Bool, "true", [], [], null, null, null, ["ios", "android", "harmony"], null, null),
        new("keyboard.candidateFontSize", SettingValueType.Int, "18", [], [], 16, 22, null, ["ios", "android", "harmony"], null, null),
        new("keyboard.keySound", SettingValueType.Bool, "true", [], [], null, null, null, ["ios", "android"], null, null),
        new("keyboard.haptics", SettingValueType.Bool, "true", [], [], null, null, null, ["ios", "android"], null, null),
        new("keyboard.vietnameseToneStyle", SettingValueType.Enum, "\"new\"", ["new", "old"], [], null, null, null, ["ios", "android", "harmony"], null, "vietnameseKeyboard"),
        new("pinyin.scheme", SettingValueType.Enum, "\"quanpin\"",
            ["quanpin", "xiaohe", "ziranma", "t9"], [], null, null, null, ["ios", "android", "harmony"], "rebuildPinyin", null),
        new("pinyin.englishWords", SettingValueType.Bool, "true", [], [], null, null, null, ["ios", "android", "harmony"], null, "pinyinEnglishWords"),
        new("pinyin.fuzzyEnabled", SettingValueType.Bool, "false", [], [], null, null, null, ["ios", "android", "harmony"], "rebuildPinyin", null),
        new("pinyin.fuzzyPairs", SettingValueType.StringList, "[]", [], [], null, null, null, ["ios", "android", "harmony"], "rebuildPinyin", null),
        new("textCard.theme", SettingValueType.Enum, "\"pearl\"", ["pearl", "paper"], [], null, null, null, ["ios", "android"], null, "textCard"),
        new("textCard.signature", SettingValueType.Bool, "true", [], [], null, null, null, ["ios", "android"], null, "textCardSignature"),
        new("textCard.keywords", SettingValueType.Bool, "true", [], [], null, null, null, ["ios", "android"], null, "textCardKeywords"),
        new("desktop.interactionSounds", SettingValueType.Bool, "true", [], [], null, null, null, ["mac", "windows"], null, null),
        new("desktop.muteWhileDictating", SettingValueType.Bool, "true", [], [], null, null, null, ["mac", "windows"], null, null),
    ];

    /// Device-local keys (keyboard size/split/feedback, microphone, desktop
    /// shortcuts/login, location+calendar, iOS return mode, GUI-only states).
    public static readonly string[] DeviceOnly = [
        "keyboard.size", "keyboard.split",
        "keyboard.feedbackLevels", "audio.microphone",
        "desktop.shortcuts", "desktop.launchAtLogin",
        "ask.locationCalendar", "history.syncEnabled", "ios.returnMode",
        "keyboard.lastSurface", "keyboard.recents",
        "app.onboarding", "keyboard.skin", "keyboard.emojiTones",
        "keyboard.theme", "ask.appContext", "app.uiState",
    ];
}
