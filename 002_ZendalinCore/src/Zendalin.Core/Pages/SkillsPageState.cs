/*
 * Derives what the skills page shows from one list of skills, split by IsBuiltIn into custom and
 * built-in entries. Counts, section visibility, list content and button state are recomputed from
 * Items on each access. Only custom skills can be edited, toggled or reordered. Reordering leaves
 * this instance unchanged and returns the custom ids to save plus a list for immediate display.
 */
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;
using Zendalin.Core.Pro;

namespace Zendalin.Core.Pages;

/// <summary>技能管理页的状态子模型。</summary>
public sealed record SkillsPageState(
    IReadOnlyList<Skill> Items,
    bool IsLoading = false,
    string? ErrorMessage = null,
    bool IsEditing = false)
{
    public static string Title => L.T("我的技能");
    public static string LoadingText => L.T("加载中…");
    public static string EmptyStateText => L.T("还没添加自定义技能");
    public static string CreateButtonTitle => L.T("新建技能");
    public static string CustomFooterText => L.T("自己定义的技能优先匹中。");
    public static string BuiltInSectionHeader => L.T("内置");
    public static string BuiltInFooterText => L.T("内置技能无法编辑或删除。");

    /// <summary>用户自定义技能（IsBuiltIn == false）。</summary>
    public IReadOnlyList<Skill> CustomSkills =>
        new List<Skill>(Items.Where(static c => !c.IsBuiltIn));

    /// <summary>内置技能（IsBuiltIn == true）。</summary>
    public IReadOnlyList<Skill> BuiltInSkills =>
        new List<Skill>(Items.Where(static c => c.IsBuiltIn));

    public int CustomCount => Items.Count(static c => !c.IsBuiltIn);

    /// <summary>「我的技能 (N / 20)」分区标题。</summary>
    public string CountHeader => $"{Title} ({CustomCount} / 20)";

    /// <summary>「新建技能」按钮所在分区：加载中隐藏；custom < 20 时显示。</summary>
    public bool ShowCreateSection => !IsLoading && CustomCount < 20;

    /// <summary>能否再加一条（据传入的上限策略）。</summary>
    public bool CanAddMore(FreeCapPolicy cap) => cap.CanAdd(CustomCount);

    /// <summary>
    /// The checks run in order, so loading hides an error and an error hides the empty state; Empty
    /// looks only at custom skills, so a list holding just built-ins still reports Empty.
    /// </summary>
    public ListContentKind ListContent =>
        IsLoading ? ListContentKind.Loading
        : ErrorMessage != null ? ListContentKind.Error
        : CustomCount == 0 ? ListContentKind.Empty
        : ListContentKind.Items;

    /// <summary>是否还有内置技能要列。</summary>
    public bool ShowBuiltInSection => Items.Any(static c => c.IsBuiltIn);

    public bool IsEditButtonEnabled => CustomCount > 0;
    public string EditButtonTitle => IsEditing ? L.T("完成") : L.T("编辑");

    public static bool CanEditOrDelete(Skill skill) => !skill.IsBuiltIn;
    public static bool ShowEnableToggle(Skill skill) => !skill.IsBuiltIn;
    public static bool CanReorder(Skill skill) => !skill.IsBuiltIn;

    public static string DisplayName(Skill skill) => skill.IsBuiltIn ? L.T(skill.Name) : skill.Name;
    public static string DisplayDescription(Skill skill) => skill.IsBuiltIn ? L.T(skill.Description) : skill.Description;

    /// <summary>
    /// Up is allowed for indexes 1 to CustomCount - 1, and the next line allows down for 0 to
    /// CustomCount - 2, so both are false when CustomCount is 0.
    /// </summary>
    public bool CanMoveUp(int customIndex) => customIndex > 0 && customIndex < CustomCount;
    public bool CanMoveDown(int customIndex) => customIndex >= 0 && customIndex < CustomCount - 1;

    /// <summary>把第 <paramref name="fromIndex"/> 个自定义技能搬到 <paramref name="toOffset"/> 插入点。</summary>
    public SkillReorderResult? MoveCustomSkill(int fromIndex, int toOffset)
    {
        var custom = CustomSkills;
        if (fromIndex < 0 || fromIndex >= custom.Count) return null;
        // toOffset is an insertion point from 0 to Count, meaning before the skill at that index;
        // the offsets fromIndex and fromIndex + 1 would leave the order unchanged, so they return
        // null like out-of-range values.
        if (toOffset < 0 || toOffset > custom.Count) return null;
        if (toOffset == fromIndex || toOffset == fromIndex + 1) return null;

        var reordered = new List<Skill>(custom);
        var moving = reordered[fromIndex];
        reordered.RemoveAt(fromIndex);
        // Removing the skill shifts later ones down by one, hence the - 1 for forward moves; for
        // example [A, B, C] with fromIndex 0 and toOffset 2 becomes [B, C], then inserting at 1
        // gives [B, A, C].
        reordered.Insert(toOffset > fromIndex ? toOffset - 1 : toOffset, moving);
        var ids = new List<int>();
        ids.AddRange(reordered.Select(static c => c.Id));
        // The ids cover only custom skills; the display list puts built-ins after them, whatever
        // their earlier positions in Items.
        var allItems = reordered.Concat(BuiltInSkills).ToList();
        return new SkillReorderResult(ids, allItems);
    }

    public SkillReorderResult? MoveCustomSkillUp(int customIndex) =>
        CanMoveUp(customIndex) ? MoveCustomSkill(customIndex, customIndex - 1) : null;

    /// <summary>
    /// The offset is customIndex + 2 because the insertion point must fall after the next skill;
    /// index 0 gives offset 2, so the first skill swaps with the second.
    /// </summary>
    public SkillReorderResult? MoveCustomSkillDown(int customIndex) =>
        CanMoveDown(customIndex) ? MoveCustomSkill(customIndex, customIndex + 2) : null;
}

/// <summary>技能排序结果：保存键（仅自定义技能 ids）+ 乐观刷新列表。</summary>
public sealed record SkillReorderResult(IReadOnlyList<int> Ids, IReadOnlyList<Skill> Items);

/// <summary>内置技能详情页状态（只读名字 + 说明）。</summary>
public sealed record BuiltInSkillDetailState(Skill Skill)
{
    public static string NameSectionHeader => L.T("名字");
    public static string DescriptionSectionHeader => L.T("说明");
    public static string DoneButtonTitle => L.T("完成");
    /// <summary>
    /// Reuses the skills page rules, so a built-in skill's name and description pass through L.T,
    /// while any other skill's text is shown as stored.
    /// </summary>
    public string Title => SkillsPageState.DisplayName(Skill);
    public string Description => SkillsPageState.DisplayDescription(Skill);
    public bool ShowsBody => false;
}
