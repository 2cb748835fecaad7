using Zendalin.Core.History;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Preferences;

namespace Zendalin.Core.Settings;

/// <summary>Adapters for the settings Windows already owns in different storage keys: UI language, the desktop translation target, history retention, plus a few behavior switches that map straight onto a preference (kept here as identity adapters so the whole catalogue has one codec and one comparison rule).</summary>
public static class WindowsSettingAdapters
{
    /// <summary>The persisted UI-language value meaning "follow the system" — what Windows already stores when no explicit language is set.</summary>
    public const string FollowSystem = "system";

    /// <summary>
    /// This must stay above ById and SyncedKeys: static initializers run in textual order, and both
    /// read All, which would still be null if this came later.
    /// </summary>
    private static readonly IReadOnlyList<SettingAdapter> Adapters = Build();

    /// <summary>Every adapter — these form the preference-stored subset of the catalogue.</summary>
    public static IReadOnlyList<SettingAdapter> All => Adapters;

    /// <returns>The adapter for the given definition id.</returns>
    public static SettingAdapter For(string id) => ById.GetValueOrDefault(id);

    /// <summary>
    /// ToDictionary throws on a duplicate id, so each adapter id must be unique. For returns the
    /// default for an unknown id.
    /// </summary>
    private static readonly Dictionary<string, SettingAdapter> ById = All.ToDictionary(static adapter => adapter.Id, StringComparer.Ordinal);
    private static readonly HashSet<string> SyncedKeys = All.Select(static adapter => adapter.PreferenceKey).ToHashSet(StringComparer.Ordinal);

    /// <param name="preferenceKey">A `zendalin.windows.*` key.</param>
    /// <returns>Whether the app syncs that key (some of its settings are machine-local — window geometry, the service endpoints, feature flags — and stay out entirely).</returns>
    public static bool IsSyncedKey(string preferenceKey) => SyncedKeys.Contains(preferenceKey);

    /// <returns>The ids of catalogued settings whose synced key differs between two snapshots.</returns>
    public static IReadOnlyList<string> ChangedIds(PreferenceSnapshot before, PreferenceSnapshot after)
        => PreferenceSnapshot.ChangedKeys(before, after).Where(IsSyncedKey).Select(static key => All.First(adapter => adapter.PreferenceKey == key).Id).ToList();

    /// <summary>
    /// First throws if the registry lacks the id, which fails the whole type's initialization, so
    /// every id used below must be registered.
    /// </summary>
    private static SettingDefinition Definition(string id) => SettingsRegistry.All.First(definition => definition.Id == id);

    private static IReadOnlyList<SettingAdapter> Build() => [UiLanguage(), TranslationTarget(), Toggle("dictation.cjkLatinSpace", "zendalin.windows.dictationCjkLatinSpace", true), Toggle("dictation.joiner", "zendalin.windows.dictationJoiner", true), Toggle("dictation.noPunctuation", "zendalin.windows.dictationNoPunctuation", false), Retention(), Toggle("desktop.interactionSounds", "zendalin.windows.interactionSounds", true), Toggle("desktop.muteWhileDictating", "zendalin.windows.muteWhileDictating", true)];

    /// <summary>
    /// An unknown or blank stored tag reads as FollowSystem. Writing FollowSystem stores an empty
    /// string, and only "system" or an available language passes validation.
    /// </summary>
    private static SettingAdapter UiLanguage() => new(Definition("app.uiLanguage"), "zendalin.windows.uiLanguage", static ctx => AppLanguages.FromTag(ctx.String("zendalin.windows.uiLanguage")) is { } language ? SettingValues.String(AppLanguages.Tag(language)) : SettingValues.String(FollowSystem), static ctx => ctx.Values.ContainsKey("zendalin.windows.uiLanguage"), static (ctx, sv) => ctx.With("zendalin.windows.uiLanguage", SettingValues.AsString(sv) is { } tag && tag != FollowSystem ? tag : ""), static sv => SettingValues.AsString(sv) is { } tag && (tag == FollowSystem || AppLanguages.FromTag(tag) is { } language && L.AvailableLanguages.Contains(language)));
    /// <summary>
    /// A stored value counts as set only if it survives parse-then-persist unchanged, so
    /// non-canonical text reads as unset. Writes are normalized the same way.
    /// </summary>
    private static SettingAdapter TranslationTarget() => new(Definition("translate.desktopTarget"), "zendalin.windows.translationTargetLanguage", ctx => SettingValues.String(SettingsPageState.ToPersisted(SettingsPageState.ParseTranslation(ctx.String("zendalin.windows.translationTargetLanguage")))), ctx => ctx.String("zendalin.windows.translationTargetLanguage") is { } t && SettingsPageState.ToPersisted(SettingsPageState.ParseTranslation(t)) == t, static (ctx, sv) => ctx.With("zendalin.windows.translationTargetLanguage", SettingsPageState.ToPersisted(SettingsPageState.ParseTranslation(SettingValues.AsString(sv)))), static sv => SettingValues.AsString(sv) is { } s && SettingsPageState.ToPersisted(SettingsPageState.ParseTranslation(s)) == s);
    /// <summary>
    /// No value validator here. The extra comparer flags a remote policy that shortens retention.
    /// </summary>
    private static SettingAdapter Retention() => new(Definition("history.retention"), "zendalin.windows.history.retention", ctx => SettingValues.String(HistoryRetention.ToPersisted(HistoryRetention.Parse(ctx.String("zendalin.windows.history.retention")))), ctx => ctx.String("zendalin.windows.history.retention") is { } t && HistoryRetention.ToPersisted(HistoryRetention.Parse(t)) == t, static (ctx, sv) => ctx.With("zendalin.windows.history.retention", HistoryRetention.ToPersisted(HistoryRetention.Parse(SettingValues.AsString(sv)))), null, static (local, remote) => RetentionShrinks(HistoryRetention.Parse(SettingValues.AsString(local)), HistoryRetention.Parse(SettingValues.AsString(remote))));
    /// <returns>Whether moving from the local retention policy to the remote one shortens how long entries live — the cue to purge now rather than waiting for the next history change.</returns>
    public static bool RetentionShrinks(HistoryRetentionPeriod local, HistoryRetentionPeriod remote) => Days(remote) < Days(local);
    /// <summary>
    /// Any period other than 30 or 7 days counts as unlimited, so moving from Days30 to Days7
    /// shrinks (7 &lt; 30).
    /// </summary>
    private static int Days(HistoryRetentionPeriod period) => period switch { HistoryRetentionPeriod.Days30 => 30, HistoryRetentionPeriod.Days7 => 7, _ => int.MaxValue };
    /// <summary>
    /// The two reads agree only when a stored value parses as a bool, so an absent or unparseable
    /// key counts as unset. A null write stores the fallback.
    /// </summary>
    private static SettingAdapter Toggle(string id, string key, bool fallback) => new(Definition(id), key, ctx => SettingValues.Bool(ctx.Bool(key, fallback)), ctx => ctx.Bool(key, true) == ctx.Bool(key, false), (ctx, sv) => ctx.With(key, SettingValues.AsBool(sv) ?? fallback));
}
