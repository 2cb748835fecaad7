using Zendalin.Core.Voice;

namespace Zendalin.App.Pages;

/// <summary>
/// 小Ni 上行的回声门：没有系统回声消除时按半双工走——下行在播（含缓冲里没放完的和放完后的一小段回声尾）
/// 就不发麦克风，免得把小Ni 自己的声音当成用户说话；有回声消除时照常上行。静音、未连上、已结束时一律不发。
/// </summary>
public sealed class UplinkGate
{
	/// <summary>播放停下后仍可能被麦克风收回来的回声尾。</summary>
	private static readonly TimeSpan EchoTail = TimeSpan.FromMilliseconds(300);

	private DateTimeOffset audibleUntil = DateTimeOffset.MinValue;

	public bool Muted { get; set; }

	public bool ShouldSend(VoiceDialogState state, bool playbackBuffered, DateTimeOffset now, bool aecActive)
	{
		if (Muted || state is VoiceDialogState.Connecting or VoiceDialogState.Ended) return false;
		return aecActive || !IsPlaybackAudible(state, playbackBuffered, now);
	}

	public bool IsPlaybackAudible(VoiceDialogState state, bool playbackBuffered, DateTimeOffset now)
	{
		if (playbackBuffered || state == VoiceDialogState.Speaking) audibleUntil = now + EchoTail;
		return now < audibleUntil;
	}
}
