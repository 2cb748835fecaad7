/*
 * Decodes Opus packets one at a time into 16 kHz mono PCM16 bytes. Each empty or failing packet is
 * counted in DroppedPackets and returns an empty array instead of throwing.
 */
using System.Runtime.InteropServices;
using Concentus;

namespace Zendalin.Core.Audio;

/// <summary>
/// 逐包把 Opus 解成 16 kHz 单声道 PCM16 字节。坏包不抛:记进 <see cref="DroppedPackets"/>,返回空数组。
/// </summary>
public sealed class OpusFrameDecoder : IDisposable
{
    /// <summary>一包最长 120 ms。</summary>
    private const int MaxFrameSamples = OpusAudioEncoder.SampleRate * 120 / 1000;

    private readonly IOpusDecoder decoder = OpusCodecFactory.CreateDecoder(OpusAudioEncoder.SampleRate, 1);
    /// <summary>
    /// Holds 1920 samples and is reused by every call; ToArray copies the decoded part out, so
    /// returned arrays don't share it.
    /// </summary>
    private readonly short[] samples = new short[MaxFrameSamples];

    /// <summary>到目前为止解不出来、被跳过的包数。</summary>
    public int DroppedPackets { get; private set; }

    public byte[] Decode(byte[] packet)
    {
        // An empty packet counts as dropped without reaching the decoder.
        if (packet.Length == 0)
        {
            DroppedPackets++;
            return [];
        }
        try
        {
            int count = decoder.Decode(packet, samples, MaxFrameSamples);
            return MemoryMarshal.AsBytes(samples.AsSpan(0, count)).ToArray();
        }
        catch (Exception)
        {
            DroppedPackets++;
            return [];
        }
    }

    public void Dispose() => decoder.Dispose();
}
