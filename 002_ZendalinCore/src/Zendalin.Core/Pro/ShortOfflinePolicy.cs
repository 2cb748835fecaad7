namespace Zendalin.Core.Pro;

/// <summary>短时离线探测的接入策略：参与探测的语言列表与超时上限（毫秒）。</summary>
public sealed record ShortOfflinePolicy(IReadOnlyList<string> Locales, int LimitMs);
