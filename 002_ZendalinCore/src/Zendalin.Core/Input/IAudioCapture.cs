namespace Zendalin.Core.Input;

/// <summary>录音:Start 开始,Stop 交出整段 16kHz 单声道 16bit PCM。</summary>
public interface IAudioCapture
{
    void Start();
    /// <summary>
    /// Returns the whole take at once. At 16 kHz mono 16-bit, one second is 32,000 bytes.
    /// </summary>
    byte[] Stop();
}
