/*
 * Turns a server credits-config JSON document into Pro pricing data, and works out when a renewal
 * can be paid. ParseConfig checks each required level in turn (root object, "pricing" object,
 * currency exactly "CNY", "plans" object) and returns null as soon as one fails. It keeps only the
 * month, quarter and year plans that pass TryParsePlan, and returns null if none pass. It then
 * attaches the quota "unlimited" flag and the optional MaxAheadMonths cap. AlipayRenewableAt uses
 * that cap, and RemoteProPricingPlan supplies amount validation and price formatting.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;


namespace Zendalin.Core.Pay;

/// <summary>
/// 服务端 /v1/credits/config 下发的 Pro 价格 + 额度展示规则。
/// 只管画面（档位 / 金额 / 文案）；客户端只上送 planKey。
/// </summary>
public sealed record RemoteProPricing(
    string Currency,
    IReadOnlyDictionary<string, RemoteProPricingPlan> Plans)
{
    /// <summary>
    /// Fixes which plan keys are read and in what order; any other keys under "plans" are ignored.
    /// </summary>
    internal static readonly string[] PlanKeys = { "month", "quarter", "year" };

    /// <summary>
    /// Derived from Plans, so it is kept out of JSON serialization; it returns null when no quarter
    /// plan was accepted.
    /// </summary>
    [JsonIgnore]
    public RemoteProPricingPlan? Quarter
    {
        get
        {
            Plans.TryGetValue("quarter", out var plan);
            return plan;
        }
    }

    public bool ProUnlimited { get; init; }
    public int? MaxAheadMonths { get; init; }

    /// 按该时长续费后的到期日（Pro 未到期时在当前到期日之后顺延）减去 MaxAheadMonths，
    /// 即最早可付款的时间。null = 现在即可续费（或未配置上限）。
    public DateTimeOffset? AlipayRenewableAt(
        int months,
        long? proUntilMs,
        DateTimeOffset now)
    {
        var cap = MaxAheadMonths;
        // Covers both null and non-positive caps, so an unset cap means renewal is allowed now.
        if (cap is not > 0) return null;
        // A missing or non-positive expiry counts as no running Pro. The expiry is moved to now's
        // offset so that the comparison and AddMonths use the same offset.
        var current = proUntilMs is > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(proUntilMs.Value).ToOffset(now.Offset)
            : now;
        // An expired Pro extends from now instead of from the past expiry date.
        var start = current > now ? current : now;
        var target = start.AddMonths(months);
        // Example with cap 3 and expiry in 2 months: a 12-month renewal ends 14 months out, beyond
        // now+3, so paying opens 11 months from now. With no expiry, a 1-month plan ends within
        // the cap and the method returns null.
        return target > now.AddMonths(cap.Value) ? target.AddMonths(-cap.Value) : null;
    }

    public static RemoteProPricing? ParseConfig(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("pricing", out var pricing)
                || pricing.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            if (!pricing.TryGetProperty("currency", out var cEl)
                || cEl.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var currency = cEl.GetString();
            // Any currency other than "CNY" rejects the whole config; DisplayPrice always prefixes
            // ¥, so it depends on this check.
            if (string.IsNullOrEmpty(currency)
                || !string.Equals(currency, "CNY", StringComparison.Ordinal))
            {
                return null;
            }
            if (!pricing.TryGetProperty("plans", out var plansEl)
                || plansEl.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var plans = new Dictionary<string, RemoteProPricingPlan>(StringComparer.Ordinal);
            foreach (var key in PlanKeys)
            {
                if (!plansEl.TryGetProperty(key, out var pEl)) continue;
                // Plans that fail validation are skipped silently instead of failing the whole
                // config.
                if (TryParsePlan(pEl, out var plan)) plans[key] = plan;
            }
            if (plans.Count == 0) return null;
            // ProUnlimited is read from the root "quota" object, not from "pricing".
            return new RemoteProPricing(currency, plans)
            {
                ProUnlimited = TryParseProUnlimited(root),
                MaxAheadMonths = TryParseMaxAheadMonths(pricing),
            };
        }
        catch (JsonException)
        {
            // Malformed JSON yields null, the same result as a config that fails validation.
            return null;
        }
    }

    private static bool TryParseProUnlimited(JsonElement root)
    {
        // Only a literal JSON true counts; a missing value, the string "true" or 1 all give false.
        return root.TryGetProperty("quota", out var quota)
            && quota.ValueKind == JsonValueKind.Object
            && quota.TryGetProperty("pro", out var proQuota)
            && proQuota.ValueKind == JsonValueKind.Object
            && proQuota.TryGetProperty("unlimited", out var unlimited)
            && unlimited.ValueKind == JsonValueKind.True;
    }

    /// 服务端 creditPricing.maxAheadMonths（整数 ≥ 1 才有效）。
    private static int? TryParseMaxAheadMonths(JsonElement pricing)
    {
        // Fractional numbers, numbers outside the int range and values of zero or below all leave
        // the cap unset.
        if (!pricing.TryGetProperty("maxAheadMonths", out var m)
            || m.ValueKind != JsonValueKind.Number
            || !m.TryGetInt32(out var value)
            || value <= 0) return null;
        return value;
    }

    private static bool TryParsePlan(JsonElement plan, out RemoteProPricingPlan result)
    {
        // On failure the out value is null, so callers may read it only when the method returns
        // true.
        result = null!;
        if (plan.ValueKind != JsonValueKind.Object) return false;
        if (!plan.TryGetProperty("months", out var monthsEl)
            || monthsEl.ValueKind != JsonValueKind.Number
            || !monthsEl.TryGetInt32(out var months)
            || months <= 0)
        {
            return false;
        }
        if (!plan.TryGetProperty("amount", out var amountEl)
            || amountEl.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        var amount = amountEl.GetString();
        // Requires digits, a dot and exactly two decimals: "88.00" passes, while "88", "88.0" and
        // "-1.00" reject the plan.
        if (string.IsNullOrEmpty(amount) || !RemoteProPricingPlan.IsMatch(amount))
        {
            return false;
        }
        result = new RemoteProPricingPlan(
            months,
            JsonString(plan, "title"),
            amount,
            JsonString(plan, "label"),
            JsonString(plan, "subject"));
        return true;
    }

    private static string? JsonString(JsonElement obj, string key)
    {
        // Missing or non-string fields become null, so the title, label and subject are optional.
        return obj.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}

public sealed record RemoteProPricingPlan(
    int Months,
    string? Title,
    string Amount,
    string? Label,
    string? Subject)
{
    private static readonly Regex AmountRegex = new(
        @"^\d+\.\d{2}$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    internal static bool IsMatch(string s)
    {
        return AmountRegex.IsMatch(s);
    }

    /// "88.00" → "¥88"；尾 ".00" 去掉再加符号；其他形态加符号。
    public string DisplayPrice
    {
        get
        {
            // "88.00" becomes "¥88" and "88.50" stays "¥88.50"; only an exact ".00" ending is
            // trimmed.
            return Amount.EndsWith(".00", StringComparison.Ordinal)
                ? "¥" + Amount[..^3]
                : "¥" + Amount;
        }
    }
}
