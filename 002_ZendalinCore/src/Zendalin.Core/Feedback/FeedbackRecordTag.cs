/*
 * Names eleven tags a feedback record can carry, with Wrong as the default value.
 */
namespace Zendalin.Core.Feedback;

public enum FeedbackRecordTag
{
    Wrong,
    Missing,
    Extra,
    Typo,
    Format,
    Language,
    Meaning,
    Mistranslated,
    Unnatural,
    Verbose,
    Ignored,
}
