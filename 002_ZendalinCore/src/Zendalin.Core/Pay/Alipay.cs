using System.Text.Json;

namespace Zendalin.Core.Pay;

/// <summary>
/// The server's answer to creating an Alipay order, UTF-8 JSON on the wire.
/// </summary>
/// <param name="OutTradeNo">The order id the client polls with.</param>
/// <param name="PayUrl">Alipay's hosted checkout URL.</param>
public sealed record AlipayOrder(string OutTradeNo, string PayUrl, string? Amount, string? Plan)
{
    /// <summary>Key-lenient: an answer without the two load-bearing keys is <c>null</c>.</summary>
    public static AlipayOrder? Parse(string json)
    {
        try
        {
            // JsonDocument rents pooled buffers, so it is disposed here. Malformed text throws
            // JsonException, which the catch below turns into null.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // An array or scalar root has no keys to read, so it is answered null before any
            // lookup.
            if (root.ValueKind != JsonValueKind.Object) return null;
            var outTradeNo = JsonEl.Str(root, "outTradeNo");
            var payUrl = JsonEl.Str(root, "payUrl");
            // Empty counts as missing: without an order id there is nothing to poll, and without a
            // URL there is nothing to open.
            if (string.IsNullOrEmpty(outTradeNo) || string.IsNullOrEmpty(payUrl)) return null;
            return new AlipayOrder(outTradeNo, payUrl, JsonEl.Optional(root, "amount"), JsonEl.Optional(root, "plan"));
        }
        catch (JsonException)
        {
            // Malformed text reads as absence, the same as a missing key.
            return null;
        }
    }
}

/// <summary>
/// An Alipay order's state as the server reports it.
/// </summary>
/// <param name="Status">The order state; only <c>paid</c> counts as paid.</param>
/// <param name="ProUntil">The Pro expiry the server reports, 0 when absent.</param>
public sealed record AlipayOrderStatus(string? Status, long ProUntil)
{
    /// <summary>Wire value of a paid order.</summary>
    private const string PaidWire = "paid";

    /// <summary>True only on a paid order state.</summary>
    public bool IsPaid => Status == PaidWire;

    /// <summary>Key-lenient. Null → a transient miss the caller retries on its next tick.</summary>
    public static AlipayOrderStatus? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A missing proUntil reads as 0, so a caller cannot tell an absent expiry from a zero
            // one.
            return new AlipayOrderStatus(JsonEl.Optional(root, "status"), JsonEl.Long(root, "proUntil") ?? 0);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
