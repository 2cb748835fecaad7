using Zendalin.Core.I18n;
using Zendalin.Core.Voice;

namespace Zendalin.App.Pages;

/// <summary>小Ni 对话窗顶部的状态文字。</summary>
public sealed record VoiceOrbVisual(string Caption)
{
	public static VoiceOrbVisual For(VoiceDialogState state, float level) => new(state switch
	{
		VoiceDialogState.Connecting => L.T("正在连接…"),
		VoiceDialogState.Listening => L.T("正在听…"),
		VoiceDialogState.Thinking => L.T("正在思考…"),
		VoiceDialogState.Speaking => L.T("小Ni 正在说"),
		_ => L.T("已结束")
	});
}
