using Zendalin.Core.Input;

namespace Zendalin.Core.Voice;

/// <summary>语音对话里的动作落到前台应用:插入文字、清空输入框、发送。</summary>
public interface IVoiceActionOutput
{
    Task<TextDeliveryOutcome> InsertAsync(string text, CancellationToken ct);

    Task<bool> ClearAsync(string before, string after, CancellationToken ct);

    Task<bool> SendAsync(CancellationToken ct);
}
