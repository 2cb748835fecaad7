/*
 * Holds the skill editor's raw Name, Description and Body text plus an optional Initial skill, and
 * derives everything the page shows from them. ForCreate starts with empty strings and no Initial.
 * ForEdit copies the skill's three fields and keeps the skill as Initial, which switches Title and
 * SaveButtonTitle to their edit texts. The trimmed values feed the save properties, the counters,
 * the limit checks and CanSave, while the placeholders look only at the untrimmed text. Positional
 * record properties are init-only, so a changed field means a new instance, for example via with.
 */
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>
/// AI 技能编辑页的 UI 无关状态:静态文案、修剪后的保存值、计数文本、占位符显隐与可保存判断。
/// <c>Initial</c> 非 null = 编辑某一条已有技能。
/// </summary>
public sealed record SkillEditorState(Skill? Initial, string Name, string Description, string Body)
{
    public static string CancelButtonTitle => L.T("取消");
    public static string NameSectionHeader => L.T("名字");
    public static string NamePlaceholder => L.T("例:周报模板");
    public static string DescriptionSectionHeader => L.T("说明");
    public static string DescriptionPlaceholder => L.T("例:代写商务正式的邮件;用户说\"写邮件\"\"发邮件\"等代写场景");
    public static string DescriptionFooterText => L.T("AI 看这段说明判断什么时候用这条技能,描述越清楚越准。");
    public static string BodySectionHeader => L.T("技能正文");
    public static string BodyFooterText => L.T("这段要求仅在命中时生效。");
    /// <summary>正文占位符:多行,演示正文的写法</summary>
    public static string BodyPlaceholder =>
        L.T("命中后追加给 LLM 的指令。\n例如:\n== 当前任务:写周报 ==\n- 按 "
            + "\u201C本周完成 / 下周计划 / 风险\u201D 三段写...");

    /// <summary>
    /// Initial stays null here, so IsEditing is false and the title and save button take their
    /// create-mode texts.
    /// </summary>
    public static SkillEditorState ForCreate() =>
        new(null, "", "", "");

    /// <summary>
    /// The raw strings start as the stored values, so placeholders stay hidden unless a stored
    /// field is empty.
    /// </summary>
    public static SkillEditorState ForEdit(Skill skill) =>
        new(skill, skill.Name, skill.Description, skill.Body);

    public bool IsEditing => Initial is not null;
    /// <summary>新建 / 编辑 这一条技能</summary>
    public string Title => IsEditing ? L.T("编辑技能") : L.T("新建技能");
    /// <summary>新建 / 保存 这一条技能</summary>
    public string SaveButtonTitle => IsEditing ? L.T("保存") : L.T("添加");

    public string TrimmedName => TextCount.TrimWhitespace(Name);
    public string TrimmedDescription => TextCount.TrimWhitespaceAndNewlines(Description);
    public string TrimmedBody => TextCount.TrimWhitespaceAndNewlines(Body);

    /// <summary>
    /// 保存时用的三份字符串按不同规则修剪:
    /// 名字只 <c>TrimWhitespace</c>,描述/正文 <c>TrimWhitespaceAndNewlines</c>。
    /// </summary>
    public string SaveName => TrimmedName;
    public string SaveDescription => TrimmedDescription;
    public string SaveBody => TrimmedBody;

    /// <summary>
    /// Counted after trimming, so the counter and the over-limit flag agree with SaveDescription;
    /// at 151 the text reads "151 / 150" and IsDescriptionOverLimit is true.
    /// </summary>
    public int DescriptionCount => TextCount.Utf16Length(TrimmedDescription);
    public string DescriptionCounterText => $"{DescriptionCount} / {150}";
    public bool IsDescriptionOverLimit => DescriptionCount > 150;

    /// <summary>
    /// Same scheme as the description, with a limit of 1000 instead of 150.
    /// </summary>
    public int BodyCount => TextCount.Utf16Length(TrimmedBody);
    public string BodyCounterText => $"{BodyCount} / {1000}";
    public bool IsBodyOverLimit => BodyCount > 1000;

    /// <summary>
    /// 只在字符串<b>原始</b>长度为 0 时才显示占位符;全空白但长度不为 0 的输入不显示。
    /// </summary>
    public bool ShowNamePlaceholder => Name.Length == 0;
    public bool ShowDescriptionPlaceholder => Description.Length == 0;
    public bool ShowBodyPlaceholder => Body.Length == 0;

    public bool CanSave
    {
        get
        {
            // Trimmed once into locals so that every check below sees the same values that
            // SaveName, SaveDescription and SaveBody would store.
            var n = TrimmedName;
            var d = TrimmedDescription;
            var b = TrimmedBody;
            // Any field that is empty after trimming blocks saving, even when its raw text is
            // non-empty and so hides its placeholder.
            if (n.Length == 0 || d.Length == 0 || b.Length == 0) return false;
            // The 20-unit name limit is checked only here: there is no name counter or over-limit
            // property, so a 21-unit name disables saving with no separate flag.
            if (TextCount.Utf16Length(n) > 20) return false;
            // Reuses the properties behind the counters, so the limit warning and the save gate
            // cannot disagree.
            if (IsDescriptionOverLimit) return false;
            if (IsBodyOverLimit) return false;
            return true;
        }
    }
}
