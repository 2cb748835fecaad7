/*
 * Names three knowledge kinds: Url (the default), File and Text.
 */
namespace Zendalin.Core.Profile;

public enum KnowledgeKind
{
    Url,
    File,
    Text,
}
