namespace Zendalin.Core.Profile;

/// <summary>
/// Account + id + prompt + emoji. The stale-guard for async soul fetches — applying a
/// fetched soul is refused unless the stamp taken before the fetch still matches.
/// </summary>
public sealed record SoulCacheStamp(string? Account, string? Id, string? Prompt, string? Emoji);
