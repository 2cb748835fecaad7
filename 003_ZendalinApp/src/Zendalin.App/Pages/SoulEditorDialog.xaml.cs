/*
 * Hosts the soul editor. Every edit replaces the immutable SoulEditorState, through a
 * with-expression or one of its With methods, and Refresh then re-projects the title, save gating,
 * icon glyph, placeholders and counters onto the controls. SyncIconControlsFromState pushes the
 * state's emoji text and selected index back into the emoji box and icon grid. While it does so it
 * raises _applyingIconSelection, so the change events it causes are ignored instead of looping.
 * Popup handlers turn clicks, Enter, Space and Escape into state changes and then close the popup.
 * Saving builds Result and sets DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zendalin.App.Pages;

/// <summary>
/// Soul 编辑面板(创建 / 编辑共用)。视图状态与校验在
/// <see cref="Zendalin.Core.Pages.SoulEditorState"/>,这里只落编排:
/// 名称 / 提示词文本每改一次 → 刷新状态投影;图标编辑框文本每改一次也刷新;
/// 图标 Popup 打开时把键盘焦点给图标编辑框,Esc / Enter / 选图关闭后若焦点在浮层内则还给图标按钮;
/// Popup 网格里点击或 Enter / 空格把焦点格设为当前图标并关闭 Popup。
/// 保存时返回的 <see cref="Result"/> 携带新生成的 <c>id</c>。
/// </summary>
public partial class SoulEditorDialog : global::System.Windows.Window {
    /// <summary>
    /// The constructor replaces this value with its own state. Each later change swaps in a new
    /// state rather than mutating this one.
    /// </summary>
    private global::Zendalin.Core.Pages.SoulEditorState _state = global::Zendalin.Core.Pages.SoulEditorState.ForCreate();
    private bool _applyingIconSelection;
    /// <summary>
    /// Result keeps this soul, built from a blank create state, unless Save replaces it, so a
    /// caller reading Result after a cancel gets it instead of null.
    /// </summary>
    private Zendalin.Core.Profile.Soul _result = global::Zendalin.Core.Pages.SoulEditorState.ForCreate()
        .Build(global::System.Guid.Empty);

    private SoulEditorDialog(
        global::Zendalin.Core.Pages.SoulEditorState state,
        global::System.Windows.Window owner) {
        InitializeComponent();
        Owner = owner;
        _state = state;
        basicSectionHeader.Text = global::Zendalin.Core.Pages.SoulEditorState.BasicSectionHeader;
        namePlaceholder.Text = global::Zendalin.Core.Pages.SoulEditorState.NamePlaceholder;
        iconSectionHeader.Text = global::Zendalin.Core.Pages.SoulEditorState.IconSectionHeader;
        emojiPlaceholder.Text = global::Zendalin.Core.Pages.SoulEditorState.EmojiInputPlaceholder;
        global::System.Windows.Automation.AutomationProperties.SetName(
            iconPickerButton,
            global::Zendalin.Core.Pages.SoulEditorState.IconPickerAccessibleName);
        global::System.Windows.Automation.AutomationProperties.SetName(
            iconPopupBorder,
            global::Zendalin.Core.Pages.SoulEditorState.IconPickerAccessibleName);
        global::System.Windows.Automation.AutomationProperties.SetName(
            emojiInput,
            global::Zendalin.Core.Pages.SoulEditorState.EmojiInputPlaceholder);
        promptSectionHeader.Text = global::Zendalin.Core.Pages.SoulEditorState.PromptSectionHeader;
        promptPlaceholder.Text = global::Zendalin.Core.Pages.SoulEditorState.PromptPlaceholder;
        cancelButton.Content = global::Zendalin.Core.Pages.SoulEditorState.CancelButtonTitle;
        saveButton.Content = global::Zendalin.Core.Pages.SoulEditorState.SaveButtonTitle;

        // 创建 / 编辑共用同一份初始字段:编辑场景把目标 Soul 的字段带进来,创建场景是空白状态
        nameInput.Text = state.DisplayName;
        promptInput.Text = state.PromptText;
        // Each core icon cell is wrapped once for binding. SelectedIndex is later set from the
        // state's index, so this list must keep the order of IconCells.
        iconList.ItemsSource = state.IconCells.Select(SoulIconCellRow.From).ToList();
        // State is pushed into the icon controls before Refresh so the emoji box and grid
        // selection match the glyph that Refresh shows.
        SyncIconControlsFromState();
        Refresh();

        // Loaded 把键盘焦点收到名称框
        Loaded += FocusNameFieldOnOpen;
    }

    /// <summary>
    /// 用户按 <see cref="Zendalin.Core.Pages.SoulEditorState.CanSave"/> 确认保存时填好的新 Soul。
    /// </summary>
    public Zendalin.Core.Profile.Soul Result {
        get => _result;
        private set => _result = value;
    }

    /// <summary>创建模式:空白状态(落盘由调用方按 <see cref="Result"/> 完成)。</summary>
    public static SoulEditorDialog ForCreate(global::System.Windows.Window owner) =>
        new(global::Zendalin.Core.Pages.SoulEditorState.ForCreate(), owner);

    /// <summary>编辑模式:按 <paramref name="soul"/> 的名称 / 图标 / 提示词预填。</summary>
    public static SoulEditorDialog ForEdit(
        Zendalin.Core.Profile.Soul soul,
        global::System.Windows.Window owner) =>
        new(global::Zendalin.Core.Pages.SoulEditorState.ForEdit(soul), owner);

    // 编辑事件 -> 刷新投影 -> 页面侧所有副作用只读投影属性:计数 / 提示 / 保存门禁一处落笔。

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e) {
        // The with-expression copies the state with only DisplayName changed, and Refresh then
        // recomputes the counter, placeholder and save gating from it.
        _state = _state with { DisplayName = nameInput.Text };
        Refresh();
    }

    private void PromptBox_TextChanged(object sender, TextChangedEventArgs e) {
        _state = _state with { PromptText = promptInput.Text };
        Refresh();
    }

    /// <summary>统一把 <see cref="Zendalin.Core.Pages.SoulEditorState.EmojiInputText"/> 推回图标编辑框。</summary>
    private void SyncIconControlsFromState() {
        _applyingIconSelection = true;
        try {
            var desiredText = _state.EmojiInputText;
            // The ordinal comparison skips writing identical text, which would otherwise move the
            // caret and raise another TextChanged.
            if (!string.Equals(emojiInput.Text, desiredText, StringComparison.Ordinal)) {
                emojiInput.Text = desiredText;
                emojiInput.CaretIndex = emojiInput.Text.Length;
            }

            // Setting SelectedIndex raises SelectionChanged, and the flag makes
            // IconGrid_SelectionChanged return without touching the state.
            iconList.SelectedIndex = _state.SelectedIconIndex;
        } finally {
            // Resetting in finally means a throwing setter cannot leave the flag stuck. A stuck
            // flag would make all later typing and grid selections be ignored.
            _applyingIconSelection = false;
        }
    }

    private void IconPickerButton_Click(object sender, RoutedEventArgs e) {
        // 打开前先把状态推回控件;候选队列 / 展示项 / 选中索引仍由 SoulEditorState 拥有。
        SyncIconControlsFromState();
        // Opening raises Opened, which moves keyboard focus into the emoji box.
        iconPopup.IsOpen = true;
    }

    private void IconPickerPopup_Opened(object sender, EventArgs _) {
        emojiInput.Focus();
        // The caret goes to the end so typing appends to the current icon text.
        emojiInput.CaretIndex = emojiInput.Text.Length;
    }

    private void IconPickerPopup_Closed(object sender, EventArgs _) {
        // Popup 可能由鼠标、Esc、选图或外部焦点丢失关闭;焦点还在浮层内时还给图标按钮。
        if (iconPopupBorder.IsKeyboardFocusWithin) {
            iconPickerButton.Focus();
        }
    }

    private void ClosePickerRestoringIconFocus() {
        // 关闭前记录焦点是否在浮层内,关闭后收回到图标按钮。
        var shouldRestoreFocus = iconPopupBorder.IsKeyboardFocusWithin;
        iconPopup.IsOpen = false;
        if (shouldRestoreFocus) {
            iconPickerButton.Focus();
        }
    }

    /// <summary>
    /// Preview tunneling sees Escape at the border before the focused child does, and marking it
    /// handled stops that key from routing further.
    /// </summary>
    private void IconPopupBorder_PreviewKeyDown(object sender, KeyEventArgs e) {
        if (e.Key != Key.Escape) {
            return;
        }

        ClosePickerRestoringIconFocus();
        e.Handled = true;
    }

    private void EmojiInputBox_TextChanged(Object sender, TextChangedEventArgs e) {
        // 从列表反向写文本框时也会触发 TextChanged;这个标志只阻止循环,
        // 不参与状态决策。
        if (_applyingIconSelection) {
            return;
        }
        // 保留整段输入,把展示格和选中项交还状态对象推导。
        _state = _state.WithEmojiInput(emojiInput.Text);
        SyncIconControlsFromState();
        Refresh();
    }

    private void EmojiInputBox_KeyDown(Object sender, KeyEventArgs e) {
        // Enter in the emoji box only closes the picker, because the icon was already applied as
        // the text changed.
        if (e.Key != Key.Enter) {
            return;
        }
        ClosePickerRestoringIconFocus();
        e.Handled = true;
    }

    private void IconGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        // 从候选反推状态后立刻刷新投影,保证按钮与文本框同步。
        if (_applyingIconSelection) {
            return;
        }
        // A cleared selection has no SoulIconCellRow item and is ignored, so deselecting never
        // alters the state.
        if (iconList.SelectedItem is not SoulIconCellRow cell) {
            return;
        }

        _state = _state.WithIcon(cell.Value);
        SyncIconControlsFromState();
        Refresh();
    }

    private void IconGrid_SelectItemFromInput(object sender, MouseButtonEventArgs e) {
        // 点击候选格:把该格设为当前图标,然后关闭浮层。
        if (sender is ListBoxItem { DataContext: SoulIconCellRow cell }) {
            _state = _state.WithIcon(cell.Value);
            SyncIconControlsFromState();
            Refresh();
        }

        // The popup closes even when the sender is not a cell row.
        ClosePickerRestoringIconFocus();
    }

    private void IconGrid_Navigate(object sender, KeyEventArgs e) {
        // 只响应 Enter / 空格,且焦点必须在候选格上。
        if (e.Key is not (Key.Enter or Key.Space)) {
            return;
        }
        // The focused element is checked rather than the sender, so Enter or Space acts only when
        // a grid item itself has focus.
        if (Keyboard.FocusedElement is not ListBoxItem { DataContext: SoulIconCellRow cell }) {
            return;
        }

        _state = _state.WithIcon(cell.Value);
        SyncIconControlsFromState();
        Refresh();
        ClosePickerRestoringIconFocus();
        // Marking the key handled stops it from routing further once the popup has closed.
        e.Handled = true;
    }

    private void Refresh() {
        // Refresh reads only projection properties from the state. It runs after every state
        // change, so the title, save gating, glyph and both counter rows stay current.
        Title = _state.Title;
        saveButton.IsEnabled = _state.CanSave;
        iconButtonGlyph.Text = _state.IconButtonGlyph.Text;
        iconButtonGlyph.FontFamily = FontHelpers.FontFor(_state.IconButtonGlyph);
        emojiPlaceholder.Visibility = VisibilityHelpers.ToVisibility(_state.ShowEmojiInputPlaceholder);
        RowStateHelpers.ApplyRowState(
            namePlaceholder,
            nameCounter,
            _state.ShowNamePlaceholder,
            _state.DisplayNameCounterText,
            _state.IsDisplayNameOverLimit);
        RowStateHelpers.ApplyRowState(
            promptPlaceholder,
            promptCounter,
            _state.ShowPromptPlaceholder,
            _state.PromptCounterText,
            _state.IsPromptOverLimit);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e) {
        // A fresh Guid is passed on every save, edit mode included. For a dialog opened with
        // ShowDialog, setting DialogResult to true closes it.
        Result = _state.Build(Guid.NewGuid());
        DialogResult = true;
    }

    private void FocusNameFieldOnOpen(object sender, RoutedEventArgs e) {
        nameInput.Focus();
        // The caret is placed at the end so an existing name can be extended directly.
        nameInput.CaretIndex = nameInput.Text.Length;
    }
}
