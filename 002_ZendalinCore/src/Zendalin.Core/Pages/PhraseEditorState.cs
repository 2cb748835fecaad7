/*
 * Holds the name and body typed into the phrase create or edit form and derives trimmed values,
 * counters and the save gate from them. Id is fixed when the state is made: ForEdit takes it from
 * Initial and ForCreate sets it. Build then packs Id and the trimmed texts into a ServerPhrase.
 */
using System;
using Zendalin.Core.I18n;
using System.Runtime.CompilerServices;
using Zendalin.Core.Profile;
namespace Zendalin.Core.Pages;

/// <summary>Phrase editor state. Build() uses Id: the edited phrase's id, or a new GUID when creating.</summary>
public sealed record PhraseEditorState(ServerPhrase? Initial, string Name, string Body)
{
    /// <summary>
    /// When Initial is null and no Id is given, Id is the empty string.
    /// </summary>
    public string Id { get; init; } = Initial?.Id ?? "";

    public static string SaveButtonTitle => L.T("保存");
    public static string CancelButtonTitle => L.T("取消");
    public static string NamePlaceholder => L.T("名称 (如:开票信息)");
    public static string NameSectionHeader => L.T("名称");
    public static string NameFooterText => L.T("说出名称就会触发插入。Zendalin 会根据当前输入智能识别。");
    public static string BodySectionHeader => L.T("内容");
    public const int NameMaxChars = 40; // UTF-16 units

    /// <summary>
    /// When no id is passed, a fresh GUID string is used.
    /// </summary>
    public static PhraseEditorState ForCreate(string? id = null) => new(null, "", "") { Id = id ?? Guid.NewGuid().ToString() };
    public static PhraseEditorState ForEdit(ServerPhrase phrase) => new(phrase, phrase.Name, phrase.Body);

    public bool IsEditing => Initial is not null;
    public string Title => IsEditing ? L.T("编辑常用语") : L.T("新增常用语");
    public string TrimmedName => TextCount.TrimWhitespaceAndNewlines(Name);
    public string TrimmedBody => TextCount.TrimWhitespaceAndNewlines(Body);

    /// <summary>
    /// This uses the raw Name, so a name of only spaces hides the placeholder even though CanSave
    /// stays false.
    /// </summary>
    public bool ShowNamePlaceholder => Name.Length == 0;
    /// <summary>
    /// Counts come from TrimmedName rather than Name.
    /// </summary>
    public int NameCount => TextCount.Utf16Length(TrimmedName);
    public string NameCounterText => $"{NameCount} / {NameMaxChars}";
    public bool IsNameOverLimit => NameCount > NameMaxChars;
    public int BodyCount => TextCount.Utf16Length(TrimmedBody);
    public string BodyCounterText => $"{BodyCount} / {2000}";
    public bool IsBodyOverLimit => BodyCount > 2000;
    /// <summary>
    /// Both trimmed texts must be non-empty and within their limits, so a 41-unit name or a
    /// 2001-unit body blocks saving.
    /// </summary>
    public bool CanSave => TrimmedName.Length > 0 && TrimmedBody.Length > 0 && !IsNameOverLimit && !IsBodyOverLimit;

    /// <summary>
    /// This should be called once CanSave holds, because it does not check the limits itself.
    /// </summary>
    public ServerPhrase Build() => new ServerPhrase(Id, TrimmedName, TrimmedBody);
}
