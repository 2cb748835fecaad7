/*
 * Names nine upgrade reasons, with General as the default.
 */
namespace Zendalin.Core.Pro;

public enum UpgradeReason
{
    General,
    ProFeature,
    HistorySync,
    HistoryExport,
    KnowledgeCap,
    MemoryCap,
    PhraseCap,
    SkillCap,
    SoulCap,
}
