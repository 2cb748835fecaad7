/*
 * Names three indexing states, with Pending as the default.
 */
namespace Zendalin.Core.Profile;

public enum KnowledgeIndexStatus
{
    Pending,
    Ready,
    Failed,
}
