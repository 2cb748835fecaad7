namespace Zendalin.Core.Voice;

public enum TranscriptTarget
{
    None,
    User,
    Reply,
}
