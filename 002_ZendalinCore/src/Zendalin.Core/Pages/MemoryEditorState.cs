/*
 * Immutable editor state for creating or editing one memory: Initial is null when creating and
 * holds the original text when editing, and WithText returns a new copy as the user types.
 * Counting, the length limit and save eligibility all use the trimmed text, not the raw input.
 */
using Zendalin.Core.I18n;

namespace Zendalin.Core.Pages;

/// <summary>记忆编辑态:回退 MemoryEditorState.swift。</summary>
public sealed record MemoryEditorState(string? Initial, string Text)
{
    /// <summary>
    /// Checked against the UTF-16 length of the trimmed text, so leading and trailing whitespace
    /// never counts toward the limit.
    /// </summary>
    private const int MaxChars = 150;

    public static string CancelButtonTitle => L.T("取消");
    public static string FooterText =>
        L.T("关于你的事实(身份、人物、地点、背景)。语气风格请改「我的灵魂」。");
    public static string PlaceholderText => L.T("例:我是 iOS 开发\n例:老板叫王总\n例:常聊的同事 Alice、张三、Tom\n例:公司在北京海淀区");

    public static MemoryEditorState ForCreate() => new(null, "");
    public static MemoryEditorState ForEdit(string initial) => new(initial, initial);
    public MemoryEditorState WithText(string text) => this with { Text = text };

    public bool IsEditing => Initial != null;
    public string Title => L.T(IsEditing ? "编辑记忆" : "新建记忆");
    public string SaveButtonTitle => L.T(IsEditing ? "保存" : "添加");
    /// <summary>
    /// Uses the raw Text, so input of only spaces hides the placeholder even though it trims to
    /// empty and cannot be saved.
    /// </summary>
    public bool ShowPlaceholder => Text.Length == 0;
    public int CharacterCount => TextCount.Utf16Length(TrimmedText);
    public string CounterText => $"{CharacterCount} / {MaxChars}";
    public bool IsOverLimit => CharacterCount > MaxChars;

    public string TrimmedText => TextCount.TrimWhitespaceAndNewlines(Text);
    public string SaveValue => TrimmedText;

    public bool CanSave
    {
        get
        {
            // When editing "abc", typing " abc\n" trims back to "abc", so it matches the trimmed
            // Initial and saving stays off. IsEditing ensures Initial is non-null before it is
            // trimmed.
            var trimmed = TrimmedText;
            if (trimmed.Length == 0) return false;
            if (IsOverLimit) return false;
            // 编辑态内容与初始一样就不保存
            if (IsEditing && trimmed == TextCount.TrimWhitespaceAndNewlines(Initial!))
                return false;
            return true;
        }
    }
}
