/*
 * Immutable view state for the memory list page, deriving which list content to show, whether the
 * create row appears and the edit button's state from the items, loading flag and error message.
 * The create limit comes from an optional quota snapshot. The static gate helpers turn
 * entitlements into entry visibility, badge and create permission.
 */
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>记忆列表：回退 MemoriesPageState.swift。</summary>
public sealed record MemoriesPageState(
    IReadOnlyList<UserMemory> Items,
    bool IsLoading = false,
    string? ErrorMessage = null,
    bool IsEditing = false)
{
    public static string Title => L.T("我的记忆");
    public static string LoadingText => L.T("加载中…");
    public static string EmptyStateText => L.T("还没添加任何记忆");
    public static string CreateButtonTitle => L.T("新建记忆");
    public static string FooterText => L.T("听写和说说时会自动参考这些内容。");

    public bool ShowCreateSection => ShowCreateSectionFor(null);
    /// <summary>
    /// The create section is hidden while loading and once the item count reaches the cap;
    /// ShowCreateSection passes no quota, so its cap is always 10.
    /// </summary>
    public bool ShowCreateSectionFor(QuotaSnapshot? quota) => !IsLoading && Items.Count < CreateHardMax(quota);

    /// <summary>
    /// With no quota or no MemoryMaxItems the cap is 10. A pro tier gets the server cap, floored at
    /// 0 (cap -3 gives 0, cap 5 gives 5). Any other tier gets at least 10 (cap 5 gives 10, cap 50
    /// gives 50).
    /// </summary>
    public static int CreateHardMax(QuotaSnapshot? quota)
    {
        var free = 10;
        if (quota?.Entitlements?.MemoryMaxItems is { } cap)
        {
            var serverCap = Math.Max(0, cap);
            return quota.Tier == "pro" ? serverCap : Math.Max(free, serverCap);
        }
        return free;
    }

    /// <summary>
    /// Loading outranks an error and an error outranks emptiness, so a failed load with zero items
    /// shows Error, not Empty.
    /// </summary>
    public ListContentKind ListContent =>
        IsLoading ? ListContentKind.Loading :
        ErrorMessage != null ? ListContentKind.Error :
        Items.Count == 0 ? ListContentKind.Empty :
        ListContentKind.Items;

    public bool IsEditButtonEnabled => Items.Count > 0;
    public string EditButtonTitle => IsEditing ? L.T("完成") : L.T("编辑");

    public bool CanAddMore(Pro.FreeCapPolicy cap) => cap.CanAdd(Items.Count);

    public static Pro.FeatureGate.State Gate(Pro.Entitlements entitlements) =>
        Pro.FeatureGate.StateOf(Pro.FeatureGate.Feature.Memory, entitlements);
    public static bool ShowSection(Pro.FeatureGate.State gate) => Pro.FeatureGate.ShowsEntry(gate);
    public static bool ShowsProBadge(Pro.FeatureGate.State gate) =>
        Pro.FeatureGate.ShowsProBadge(gate);
    /// <summary>
    /// Only the On state allows creating; every other gate state returns false.
    /// </summary>
    public static bool CanCreate(Pro.FeatureGate.State gate) =>
        gate == Pro.FeatureGate.State.On;
}
