namespace Zendalin.Platform;

/// <summary>
/// 语音对话用的全双工声卡:16kHz 单声道 PCM16 的采集与播放。
/// </summary>
public interface IVoiceAudioDevice
{
    string? PreferredDeviceName { get; set; }

    bool IsRunning { get; }

    bool IsAecActive { get; }

    bool IsPlaybackBuffered { get; }

    string? LastError { get; }

    event Action? DeviceFailed;

    event Action<byte[]>? PcmCaptured;

    Task StartAsync(CancellationToken ct);

    Task StopAsync();

    void PlayPcm(byte[] pcm16);

    void FlushPlayback();
}
