using Zendalin.Core.I18n;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>Platform-neutral Souls page state (Pure).
/// Takes preset + custom souls lists + active id. Declares display + inline-editing
/// decisions for each row. "Create new soul" is always shown; the platform gates it
/// with the cap sheet. "Empty custom souls" is footer hint copy + cap logic.</summary>
public sealed record SoulsPageState(
    IReadOnlyList<Soul> Presets,
    IReadOnlyList<Soul> CustomSouls,
    string? ActiveSoulId = null,
    bool IsLoading = false,
    string? SyncError = null,
    bool IsEditing = false)
{
    // ── Page chrome ────────────────────────────────────────────────────────

    public static string Title => L.T("灵魂");

    // ── Preset section ─────────────────────────────────────────────────────

    public static string PresetSectionHeader => L.T("系统");

    // ── Custom (CreateSection) ─────────────────────────────────────────────

    public static string CustomSectionHeader => L.T("自定义");
    public static string SyncingText => L.T("同步中…");
    public static string CreateButtonTitle => L.T("新建灵魂");
    public static string CustomFooterHint => L.T("自定义灵魂保存到云端，换设备也在。");
    public static string SyncErrorPrefix => L.T("云端同步失败：");

    /// <summary>True while loading and no custom souls are known yet.</summary>
    public bool ShowSyncingRow => IsLoading && CustomSouls.Count == 0;

    /// <summary>Always shown; the screen gates the create sheet via the cap.</summary>
    public bool ShowCreateButton => true;

    /// <summary>FreeCapPolicy.CanAdd on the custom souls count — drives the cap sheet.</summary>
    public bool CanAddMore(FreeCapPolicy cap) => cap.CanAdd(CustomSouls.Count);

    /// <summary>Sync error takes precedence, else the footer hint.</summary>
    public string CustomFooterText => SyncError ?? CustomFooterHint;

    /// <summary>True while a sync error is surfaced.</summary>
    public bool IsFooterError => SyncError != null;

    /// <summary>Always enabled (edit lives here).</summary>
    public bool IsEditButtonEnabled => true;

    public string EditButtonTitle => IsEditing ? L.T("完成") : L.T("编辑");

    // ── Per-row rules ──────────────────────────────────────────────────────

    /// <summary>Whether <paramref name="soul"/> is the active one. When ActiveSoulId
    /// is null the default soul (system.natural) is the effective active soul.</summary>
    public bool IsActive(Soul soul) =>
        ActiveSoulId == soul.Id || (ActiveSoulId == null && soul.Id == DefaultSoulId);

    /// <summary>The currently active soul (presets + custom), or null when ActiveSoulId
    /// doesn't resolve to either list.</summary>
    public Soul? ActiveSoul =>
        Presets.Concat(CustomSouls).FirstOrDefault(IsActive);

    /// <summary>Row title: preset names are localized at the display site; user
    /// souls show their literal name.</summary>
    public static string DisplayName(Soul soul) =>
        soul.IsPreset ? L.T(soul.DisplayName) : soul.DisplayName;

    /// <summary>Row subtitle: tagline preferred, else 系统/自定义 by kind.</summary>
    public static string Subtitle(Soul soul)
    {
        if (soul.Tagline == null)
        {
            // Without a tagline, the subtitle falls back to the same 系统/自定义 label used for the
            // section kind.
            return soul.IsPreset ? L.T("系统") : L.T("自定义");
        }
        return soul.IsPreset ? L.T(soul.Tagline) : soul.Tagline;
    }

    /// <summary>Whether the pencil edit button is available for <paramref name="soul"/> —
    /// user souls only (presets are not editable).</summary>
    public static bool ShowEditButton(Soul soul) => soul.IsPreset == false;

    /// <summary>A soul can be deleted only when it is not a preset.</summary>
    public static bool CanDelete(Soul soul) => soul.IsPreset == false;

    /// <summary>Every soul is reorderable.</summary>
    public static bool CanReorder(Soul soul) => true;

    // ── Render branches ────────────────────────────────────────────────────

    public bool ShowCustomList => ShowSyncingRow == false;

    /// <summary>
    /// This also needs SyncError to be null, so an empty list with a sync error shows only the
    /// error footer text.
    /// </summary>
    public bool ShowCustomEmpty =>
        ShowSyncingRow == false && CustomSouls.Count == 0 && SyncError == null;

    /// <summary>
    /// This id is the active soul when ActiveSoulId is null. OrderPresets also pins it to the front
    /// when a saved order omits it.
    /// </summary>
    public const string DefaultSoulId = "system.natural";

    public static string CustomEmptyTitle => L.T("还没有自定义灵魂");
    public static string CustomEmptyDetail => L.T("可以用一句话描述你想要的表达方式，例如“把我的话写得更诗意，但保留原意”。");

    /// <summary>Whether the user-only delete button should appear for <paramref name="soul"/>.</summary>
    public bool ShowDeleteButton(Soul soul) =>
        IsEditing && CanDelete(soul);

    /// <summary>Whether to show ↓↑ reorder buttons — only in edit mode.</summary>
    public bool ShowReorderButtons => IsEditing;

    /// <summary>Ids from presets + custom (used by ShouldClearActive).</summary>
    public IReadOnlySet<string> AllIds =>
        new HashSet<string>(Presets.Concat(CustomSouls).Select(s => s.Id), StringComparer.Ordinal);

    /// <summary>True when the persisted ActiveSoulId no longer matches any preset
    /// or custom soul → the UI should fall back to the system default.</summary>
    public bool ShouldClearActive => ActiveSoulId != null && !AllIds.Contains(ActiveSoulId);

    /// <summary>Effective preset order: saved ids first (missing default synthesized
    /// at position 0), then any new built-in presets ADDED AFTER.</summary>
    public static IReadOnlyList<Soul> OrderPresets(
        IReadOnlyList<Soul> systemSouls, IReadOnlyList<string>? savedOrder)
    {
        // Null means there is no saved order, so the system order is returned as is. An empty
        // saved list still runs below and puts the default first.
        if (savedOrder == null)
        {
            return systemSouls;
        }
        var byId = new Dictionary<string, Soul>(StringComparer.Ordinal);
        foreach (var s in systemSouls)
        {
            // TryAdd keeps the first soul for a duplicated id instead of throwing.
            byId.TryAdd(s.Id, s);
        }
        var ordered = new List<Soul>(systemSouls.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The default goes to position 0 only when the saved order omits it and it exists among
        // the system souls. If it is saved, its saved position is kept.
        if (!savedOrder.Contains(DefaultSoulId) &&
            byId.TryGetValue(DefaultSoulId, out var def))
        {
            ordered.Add(def);
            seen.Add(def.Id);
        }
        foreach (var id in savedOrder)
        {
            // Saved ids that match no system soul are dropped, and a repeated saved id is placed
            // only once.
            if (byId.TryGetValue(id, out var soul) && seen.Add(id))
            {
                ordered.Add(soul);
            }
        }
        // Presets missing from the saved order, such as newly added built-ins, are appended in
        // system order.
        foreach (var s in systemSouls)
        {
            if (seen.Add(s.Id))
            {
                ordered.Add(s);
            }
        }
        return ordered;
    }
}
