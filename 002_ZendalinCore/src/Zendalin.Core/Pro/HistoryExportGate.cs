namespace Zendalin.Core.Pro;

/// <summary>
/// 历史导出权威门控：经 <see cref="FeatureGate"/> 读 historyExport 的状态。
/// </summary>
public static class HistoryExportGate
{
    /// <summary>历史导出状态是否为 On；权益块缺字段时回退 <see cref="FeatureGate.DefaultState"/>。</summary>
    public static bool Allowed(Entitlements? entitlements)
        => FeatureGate.IsOn(FeatureGate.Feature.HistoryExport, entitlements);
}
