/*
 * The shared Empty instance has zero used, limit and remaining counts.
 */
namespace Zendalin.Core;

/// <summary>一个额度窗口(日 / 周):已用、上限、剩余、重置时刻(服务端原样给出的字符串)。</summary>
public sealed record QuotaWindow(int Used, int Limit, int Remaining, string ResetAt)
{
    public static readonly QuotaWindow Empty = new(0, 0, 0, "");
}
