/*
 * Shows a read-only skill detail window. For wraps the skill in BuiltInSkillDetailState, and the
 * constructor copies its fixed section headers, button title, and the skill's title and
 * description into the controls.
 */
using System.Windows;
using System.Windows.Controls;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

/// <summary>
/// 技能菜单层的只读详情弹窗。名字与描述原文显示；取材与其余流程见
/// `BuiltInSkillDetailState`。
/// </summary>
public partial class BuiltInSkillDetailDialog : Window
{
    private BuiltInSkillDetailDialog(BuiltInSkillDetailState state, Window owner)
    {
        InitializeComponent();
        Owner = owner;
        nameHeader.Text = BuiltInSkillDetailState.NameSectionHeader;
        descriptionHeader.Text = BuiltInSkillDetailState.DescriptionSectionHeader;
        doneButton.Content = BuiltInSkillDetailState.DoneButtonTitle;
        base.Title = state.Title;
        // The state's title fills both the window caption and the name field.
        nameText.Text = state.Title;
        descriptionText.Text = state.Description;
    }

    public static BuiltInSkillDetailDialog For(Skill skill, Window owner)
    {
        return new BuiltInSkillDetailDialog(new BuiltInSkillDetailState(skill), owner);
    }
}
