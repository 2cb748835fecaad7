namespace Zendalin.Core.Voice;

/// <summary>小Ni 今日对话轮数额度;Exceeded 时显示额度卡片。</summary>
public sealed record VoiceTurnQuota(int Used, int Limit, bool Exceeded);
