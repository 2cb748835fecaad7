#pragma warning disable CS0436
namespace Zendalin.Core.Dictate;
/// <summary>ASR + polish timing reported by the backend (x-* headers).</summary>
public sealed record DictateTiming(int? AsrMs, int? PolishMs, int? TotalMs)
{
    public static readonly DictateTiming Empty = new(null, null, null);

    /// <summary>
    /// The callback is expected to return null for an absent header, which gives a null timing
    /// part.
    /// </summary>
    public static DictateTiming FromHeaders(Func<string, string?> getHeader) =>
        new(
            Parse(getHeader("x-asr-ms")),
            Parse(getHeader("x-polish-ms")),
            Parse(getHeader("x-total-ms")));

    /// <summary>
    /// Missing, non-numeric or negative header values become null, so "-5" gives null and "120"
    /// gives 120.
    /// </summary>
    private static int? Parse(string? raw) =>
        int.TryParse(raw, out var v) && v >= 0 ? v : null;
}

/// <summary>
/// One finished polish. <see cref="Timing"/> carries the ASR/polish ms reported by the backend.
/// </summary>
public sealed record DictateResult(
    string Text,
    DictateTiming Timing,
    QuotaHeaderSnapshot? Quota = null)
{
    public string? RequestId { get; init; }
    public string? SnippetName { get; init; }
    public bool NotEdit { get; init; }
    public bool Truncated { get; init; }
}
