using System;
using System.Globalization;

namespace Zendalin.App;

/// <summary>Unix 秒 → 本地时间文本（诊断页用）。</summary>
internal static class UnixTimeFormat
{
    public static string Local(double unixSeconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)(unixSeconds * 1000)).ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
