/*
 * Names three knowledge accents with the same member names as KnowledgeKind.
 */
namespace Zendalin.Core.Pages;

public enum KnowledgeAccent
{
    Url,
    File,
    Text,
}
