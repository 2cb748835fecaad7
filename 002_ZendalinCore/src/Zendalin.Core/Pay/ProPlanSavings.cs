/*
 * Converts yuan price strings with exactly two decimals into integer fen and back into display
 * text, and derives rounded per-month prices and savings percentages from them.
 */
using System;
using System.Linq;

namespace Zendalin.Core.Pay;

public static class ProPlanSavings
{
    public static long? Fen(string? yuan)
    {
        if (string.IsNullOrEmpty(yuan)) return null;
        var p = yuan.Split('.');
        // Only forms like "12.30" pass; "12", "12.3", ".30" and "-1.00" give null.
        if (p.Length != 2 || p[0].Length == 0 || p[1].Length != 2) return null;
        if (!p[0].All(char.IsAsciiDigit) || !p[1].All(char.IsAsciiDigit)) return null;
        // A digit string too long for long fails TryParse and gives null.
        if (!long.TryParse(p[0], out var yuanPart) || !long.TryParse(p[1], out var fenPart)) return null;
        return yuanPart * 100 + fenPart;
    }

    public static string Display(long fen)
    {
        var yuan = fen / 100;
        var cents = fen % 100;
        if (cents == 0) return $"¥{yuan}";
        // 1200 fen shows ¥12, 1250 shows ¥12.5, and 1205 shows ¥12.05.
        return cents % 10 == 0 ? $"¥{yuan}.{cents / 10}" : $"¥{yuan}.{cents:00}";
    }

    public static string? PerMonthDisplay(string? amount, int months)
        => Fen(amount) is { } f && months > 0 ? Display(((f * 2) + months) / (months * 2L)) : null;

    public static int? SavingsPercent(string? monthAmount, string? planAmount, int planMonths)
    {
        if (Fen(monthAmount) is not { } m || Fen(planAmount) is not { } pt || planMonths <= 0) return null;
        var full = m * planMonths;
        var saved = full - pt;
        if (full <= 0 || saved <= 0) return null;
        // Rounded half up: ¥30.00 monthly against ¥300.00 for 12 months gives full 36000, saved
        // 6000, (1200000+36000)/72000 = 17.
        var pct = (saved * 200 + full) / (full * 2);
        return pct <= 0 ? null : (int)pct;
    }
}
