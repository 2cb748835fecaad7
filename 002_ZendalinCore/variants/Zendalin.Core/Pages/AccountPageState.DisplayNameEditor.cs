namespace Zendalin.Core.Pages
{
    using Zendalin.Core.I18n;

/// <summary>
/// State of the display name editor. The 30-char cap counts the
/// UTF-16 length of the trimmed name.
/// </summary>
    public sealed record DisplayNameEditorState(string Initial, string Name)
    {
        public static string SectionTitle => L.T("昵称");
        public static string Placeholder => L.T("输入昵称");
        public static string SaveButtonTitle => L.T("保存");

/// <summary>
/// Prefills the editor with the current saved name, empty when none.
/// </summary>
        public static DisplayNameEditorState ForEdit(string current) =>
            new DisplayNameEditorState(current, current ?? "");

        /// <summary>
        /// Compared against the trimmed length, so surrounding spaces never count toward the cap.
        /// </summary>
        public const int MaxChars = 30;

/// <summary>
/// trimmedName.
/// </summary>
        public string TrimmedName => TextCount.TrimWhitespaceAndNewlines(Name);

/// <summary>
/// Length of the trimmed name.
/// </summary>
        public int Count => TrimmedName.Length;

/// <summary>
/// Counter text, e.g. "0/30" / "2/30" — ASCII slash, no spaces.
/// </summary>
        public string CounterText => $"{Count}/{MaxChars}";

        /// <summary>
        /// Exactly 30 is allowed and 31 is over. Characters outside the BMP count as two each.
        /// </summary>
        public bool IsOverLimit => Count > MaxChars;
        /// <summary>
        /// Save also needs a change after trimming, so "Ann " against a saved "Ann" keeps Save
        /// disabled.
        /// </summary>
        public bool CanSave => Count > 0 && !IsOverLimit && TrimmedName != TextCount.TrimWhitespaceAndNewlines(Initial ?? "");

/// <summary>
/// "输入昵称" placeholder visible only while empty.
/// </summary>
        public bool ShowPlaceholder => Name.Length == 0;
    }
}
