/*
 * Turns one core skill into an immutable row for binding. Every display value except
 * DisabledVisibility is computed once in the private constructor, from the skill and the shared
 * SkillsPageState projections, and then exposed through read-only properties. Rows come only from
 * the two factories, which differ only in who decides whether the delete button shows.
 */
using System.Windows;
using Zendalin.Core.I18n;

namespace Zendalin.App.Pages;

/// <summary>
/// 技能行 row,焦点是 <see cref="Zendalin.Core.Profile.Skill"/>;文案 / 启用 / 开关显示由
/// <see cref="Zendalin.Core.Pages.SkillsPageState"/> 投影,视图层只绑定。
/// </summary>
public sealed class SkillRow {
    private readonly Zendalin.Core.Profile.Skill _skill;
    private readonly string _name;
    private readonly string _description;
    private readonly string _glyph;
    private readonly System.Windows.Visibility _systemVisibility;
    private readonly string _openHint;
    private readonly string _bodyPreview;
    private readonly System.Windows.Visibility _bodyVisibility;
    private readonly bool _isSkillEnabled;
    private readonly System.Windows.Visibility _toggleVisibility;
    private readonly System.Windows.Visibility _deleteVisibility;

    private SkillRow(Zendalin.Core.Profile.Skill skill, System.Windows.Visibility deleteVisibility) {
        _skill = skill;
        _name = Zendalin.Core.Pages.SkillsPageState.DisplayName(skill);
        _description = Zendalin.Core.Pages.SkillsPageState.DisplayDescription(skill);
        _isSkillEnabled = skill.Enabled;
        // Built-in and custom skills get different icon-font glyph codes. The same IsBuiltIn flag
        // also drives SystemVisibility, the view-versus-edit hint and the body preview.
        _glyph = skill.IsBuiltIn ? "\uE734" : "\uE8FD";
        _systemVisibility = VisibilityHelpers.ToVisibility(skill.IsBuiltIn);
        _openHint = skill.IsBuiltIn
            ? Zendalin.Core.I18n.L.T("查看技能")
            : Zendalin.Core.I18n.L.T("编辑技能");
        // Built-in skills show no body. For custom ones, Trim makes a whitespace-only body an
        // empty preview, which hides the preview area.
        _bodyPreview = skill.IsBuiltIn ? "" : skill.Body.Trim();
        // This reads BodyPreview, which is backed by _bodyPreview, so it must stay after the
        // assignment above.
        _bodyVisibility = VisibilityHelpers.ToVisibility(BodyPreview.Length > 0);
        _toggleVisibility = VisibilityHelpers.ToVisibility(
            Zendalin.Core.Pages.SkillsPageState.ShowEnableToggle(skill));
        _deleteVisibility = deleteVisibility;
    }

    public Zendalin.Core.Profile.Skill Source => _skill;
    public string Name => _name;
    public string Description => _description;
    public string Glyph => _glyph;
    public Visibility SystemVisibility => _systemVisibility;
    public string OpenHint => _openHint;
    public string BodyPreview => _bodyPreview;
    public Visibility BodyVisibility => _bodyVisibility;
    public bool IsSkillEnabled => _isSkillEnabled;
    /// <summary>
    /// This is computed on each read as the inverse of IsSkillEnabled. That value is fixed at
    /// construction, so the result never changes for a given row.
    /// </summary>
    public Visibility DisabledVisibility =>
        VisibilityHelpers.ToVisibility(!IsSkillEnabled);
    public Visibility ToggleVisibility => _toggleVisibility;
    public Visibility DeleteVisibility => _deleteVisibility;

    public static SkillRow ForCustom(Zendalin.Core.Profile.Skill skill, Visibility deleteVisibility) =>
        new(skill, deleteVisibility);

    /// <summary>
    /// Built-in rows always hide delete, while custom rows take the caller's visibility.
    /// </summary>
    public static SkillRow ForBuiltIn(Zendalin.Core.Profile.Skill skill) =>
        new(skill, Visibility.Collapsed);
}
