/*
 * Decides which feedback tags a user may pick for one feedback record, and turns each tag into a
 * lowercase wire string and a localized title. Options picks an ordered list from the record's
 * kind, so dictation, ask and translation records each offer their own set. The tags from Options
 * can then be passed to Wire for sending and to Title for display. Wire throws
 * ArgumentOutOfRangeException on an undefined tag value, while Title's discard arm gives the
 * wrong-language label for any tag not listed.
 */
namespace Zendalin.Core.Feedback;

/// <summary>针对一条记录可选的反馈词。</summary>
/// <remarks>
/// 每种记录有自己的一组词：听写、说说、翻译各一组。
/// </remarks>
public static class FeedbackRecordTags
{
    /// <summary>该条记录能选的反馈词（顺序即反馈面板上的顺序）。失败的条目没有词可选。</summary>
    public static IReadOnlyList<FeedbackRecordTag> Options(FeedbackRecord record)
    {
        // The Failed check runs before the kind is looked at, so a failed record of any kind gets
        // an empty list and no tags can be chosen.
        if (record.Failed) return [];
        // The discard arm covers Translate and any undefined kind value, both of which get the
        // three translation tags.
        return record.Kind switch
        {
            FeedbackRecordKind.Dictate => [FeedbackRecordTag.Typo, FeedbackRecordTag.Missing, FeedbackRecordTag.Extra, FeedbackRecordTag.Meaning, FeedbackRecordTag.Format],
            FeedbackRecordKind.Ask => [FeedbackRecordTag.Wrong, FeedbackRecordTag.Ignored, FeedbackRecordTag.Verbose],
            _ => [FeedbackRecordTag.Mistranslated, FeedbackRecordTag.Unnatural, FeedbackRecordTag.Language],
        };
    }

    /// <summary>该词的协议字面量（小写，与 <see cref="FeedbackKinds.Wire"/> 风格一致）。</summary>
    public static string Wire(FeedbackRecordTag tag) => tag switch
    {
        FeedbackRecordTag.Typo => "typo",
        FeedbackRecordTag.Missing => "missing",
        FeedbackRecordTag.Extra => "extra",
        FeedbackRecordTag.Meaning => "meaning",
        FeedbackRecordTag.Format => "format",
        FeedbackRecordTag.Wrong => "wrong",
        FeedbackRecordTag.Ignored => "ignored",
        FeedbackRecordTag.Verbose => "verbose",
        FeedbackRecordTag.Mistranslated => "mistranslated",
        FeedbackRecordTag.Unnatural => "unnatural",
        FeedbackRecordTag.Language => "language",
        _ => throw new ArgumentOutOfRangeException(nameof(tag), tag, null),
    };

    /// <summary>该词给用户看的本地化文案。</summary>
    public static string Title(FeedbackRecordTag tag) => tag switch
    {
        FeedbackRecordTag.Typo => Zendalin.Core.I18n.L.T("有错字"),
        FeedbackRecordTag.Missing => Zendalin.Core.I18n.L.T("漏了内容"),
        FeedbackRecordTag.Extra => Zendalin.Core.I18n.L.T("多了内容"),
        FeedbackRecordTag.Meaning => Zendalin.Core.I18n.L.T("意思变了"),
        FeedbackRecordTag.Format => Zendalin.Core.I18n.L.T("标点或格式"),
        FeedbackRecordTag.Wrong => Zendalin.Core.I18n.L.T("答得不对"),
        FeedbackRecordTag.Ignored => Zendalin.Core.I18n.L.T("没按我说的做"),
        FeedbackRecordTag.Verbose => Zendalin.Core.I18n.L.T("太啰嗦"),
        FeedbackRecordTag.Mistranslated => Zendalin.Core.I18n.L.T("译得不对"),
        FeedbackRecordTag.Unnatural => Zendalin.Core.I18n.L.T("不够自然"),
        _ => Zendalin.Core.I18n.L.T("语言不对"),
    };
}
