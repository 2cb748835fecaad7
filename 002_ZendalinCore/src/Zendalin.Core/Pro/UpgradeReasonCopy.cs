using Zendalin.Core.I18n;

namespace Zendalin.Core.Pro;

/// <summary>UpgradeReason's user-visible text, beside the reason itself. Reasons without copy
/// read back null.</summary>
public static class UpgradeReasonCopy
{
    /// <summary>
    /// The one-line headline each upgrade sheet leads with.
    /// </summary>
    public static string? Headline(this UpgradeReason reason) => reason switch
    {
        UpgradeReason.General => null,
        UpgradeReason.HistorySync => L.T("升级以开启云同步"),
        UpgradeReason.KnowledgeCap => L.T("升级以保存更多知识库"),
        UpgradeReason.PhraseCap => L.T("升级以保存更多常用语"),
        UpgradeReason.MemoryCap => L.T("升级以保存更多记忆"),
        UpgradeReason.SoulCap => L.T("升级以创建更多灵魂"),
        UpgradeReason.SkillCap => L.T("升级以创建更多技能"),
        UpgradeReason.HistoryExport => L.T("升级以导出历史记录"),
        UpgradeReason.ProFeature => L.T("升级以使用这项功能"),
        _ => null,
    };
}
