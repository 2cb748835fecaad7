/*
 * Runs the create/edit skill window over an immutable SkillEditorState. Each text change replaces
 * the state with a copy that carries the new field, and ApplySnapshot then pushes the derived
 * title, save button, placeholders and counters onto the controls. The constructor sets the fixed
 * labels once, fills the boxes from the initial state, and applies a first snapshot. Callers open
 * the window through ForCreate or ForEdit and, after it closes with DialogResult true, read the
 * Save values from whatever state was current at that moment.
 */
using System.Windows;
using System.Windows.Controls;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

/// <summary>
/// 对话框 — 技能编辑器（创建与编辑共用同一外壳）。
/// 所有文本工作均运行在 SkillEditorState 中；
/// 视图对每次击键生成新的状态快照，并在之后刷新所有元素。
/// </summary>
public partial class SkillEditorDialog : Window
{
    /// <summary>
    /// This initializer is replaced in the constructor; it only keeps the field non-null before
    /// that assignment.
    /// </summary>
    private SkillEditorState _state = SkillEditorState.ForCreate();

    private SkillEditorDialog(SkillEditorState state, Window owner)
    {
        InitializeComponent();
        Owner = owner;
        _state = state;

        // 视图数据（区块头、占位符与页脚）
        nameHeaderBlock.Text = SkillEditorState.NameSectionHeader;
        namePlaceholderBlock.Text = SkillEditorState.NamePlaceholder;
        descriptionHeaderBlock.Text = SkillEditorState.DescriptionSectionHeader;
        descriptionPlaceholderBlock.Text = SkillEditorState.DescriptionPlaceholder;
        descriptionFooterBlock.Text = SkillEditorState.DescriptionFooterText;
        bodyHeaderBlock.Text = SkillEditorState.BodySectionHeader;
        bodyPlaceholderBlock.Text = SkillEditorState.BodyPlaceholder;
        bodyFooterBlock.Text = SkillEditorState.BodyFooterText;
        cancelButton.Content = SkillEditorState.CancelButtonTitle;

        nameBox.Text = state.Name;
        descriptionBox.Text = state.Description;
        bodyBox.Text = state.Body;
        // Applied explicitly after filling the boxes, so the title, save button and counters match
        // the initial state even before the user types.
        ApplySnapshot();
        // Focus is deferred to Loaded, and the caret is placed after any existing name so that in
        // edit mode typing appends to it.
        Loaded += (_, _) => { nameBox.Focus(); nameBox.CaretIndex = nameBox.Text.Length; };
    }

    /// <summary>对话框确认后读取的保存值。</summary>
    public string SaveName => _state.SaveName;
    public string SaveDescription => _state.SaveDescription;
    public string SaveBody => _state.SaveBody;

    public static SkillEditorDialog ForCreate(Window owner) => new(SkillEditorState.ForCreate(), owner);

    public static SkillEditorDialog ForEdit(Zendalin.Core.Profile.Skill skill, Window owner) => new(SkillEditorState.ForEdit(skill), owner);

    private void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        // The record copy changes only Name. ApplySnapshot then recomputes every derived value,
        // because any field can affect CanSave and Title.
        _state = _state with { Name = nameBox.Text };
        ApplySnapshot();
    }

    private void OnDescriptionChanged(object sender, TextChangedEventArgs e)
    {
        _state = _state with { Description = descriptionBox.Text };
        ApplySnapshot();
    }

    private void OnBodyChanged(object sender, TextChangedEventArgs e)
    {
        _state = _state with { Body = bodyBox.Text };
        ApplySnapshot();
    }

    /// <summary>
    /// 将标题、保存按钮标签/启用状态、占位符可见性与计数器刷新为最新 <see cref="SkillEditorState"/> 快照。
    /// </summary>
    private void ApplySnapshot()
    {
        Title = _state.Title;
        saveButton.Content = _state.SaveButtonTitle;
        // Save is enabled only while the current snapshot's CanSave holds, so OnSaveClick is
        // reachable only for a savable state.
        saveButton.IsEnabled = _state.CanSave;
        namePlaceholderBlock.Visibility = VisibilityHelpers.ToVisibility(_state.ShowNamePlaceholder);
        // The description and body rows go through the same helper, each with its own placeholder,
        // counter and over-limit values.
        RowStateHelpers.ApplyRowState(descriptionPlaceholderBlock, descriptionCounterBlock, _state.ShowDescriptionPlaceholder,
            _state.DescriptionCounterText, _state.IsDescriptionOverLimit);
        RowStateHelpers.ApplyRowState(bodyPlaceholderBlock, bodyCounterBlock, _state.ShowBodyPlaceholder,
            _state.BodyCounterText, _state.IsBodyOverLimit);
    }

    /// <summary>
    /// Setting DialogResult to true closes the window and makes ShowDialog return true. That is the
    /// caller's signal to read the Save values.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
