/*
 * Collects incoming PCM16 chunks into 1920-byte frames and encodes each full frame as one raw Opus
 * packet. A partial frame stays in pending until the next Push fills it. After Dispose, the
 * encoder is gone and Push returns an empty list.
 */
using System.Runtime.InteropServices;
using Concentus;

namespace Zendalin.Core.Audio;

/// <summary>
/// 语音对话上行:采集端的 16 kHz 单声道 PCM16 逐段 <see cref="Push"/> 进来,凑满 60 ms 就编成一包裸 Opus
/// (不带长度前缀,网关一帧一包)。不足一包的尾巴留到下一段;<see cref="Reset"/> 丢掉尾巴并重置编码器。
/// </summary>
public sealed class OpusFrameStream : IDisposable
{
    /// <summary>一个 60 ms 包最多 3 × 1275 字节。</summary>
    private const int MaxPacketBytes = 4000;

    private readonly byte[] pending = new byte[OpusAudioEncoder.FrameBytes];
    private readonly byte[] packet = new byte[MaxPacketBytes];
    private IOpusEncoder? encoder = OpusAudioEncoder.CreateEncoder();
    private int pendingBytes;

    /// <summary>接上一段 PCM,返回这段凑满的各包(可能为空)。</summary>
    public IReadOnlyList<byte[]> Push(byte[] pcm)
    {
        if (encoder is null) return [];
        var frames = new List<byte[]>();
        var offset = 0;
        while (offset < pcm.Length)
        {
            // For example, with 1080 bytes pending, a 3000-byte chunk first adds 840 to complete a
            // frame, then fills a second frame with 1920 more, and leaves 240 bytes pending: two
            // packets in all.
            var count = Math.Min(pcm.Length - offset, pending.Length - pendingBytes);
            Buffer.BlockCopy(pcm, offset, pending, pendingBytes, count);
            pendingBytes += count;
            offset += count;
            if (pendingBytes < pending.Length) break;
            var samples = MemoryMarshal.Cast<byte, short>(pending.AsSpan());
            var length = encoder.Encode(samples, OpusAudioEncoder.FrameSamples, packet, MaxPacketBytes);
            // The bytes are copied out because the packet buffer is overwritten by the next frame.
            frames.Add(packet.AsSpan(0, length).ToArray());
            pendingBytes = 0;
        }
        return frames;
    }

    public void Reset()
    {
        pendingBytes = 0;
        encoder?.ResetState();
    }

    public void Dispose()
    {
        encoder?.Dispose();
        encoder = null;
    }
}
