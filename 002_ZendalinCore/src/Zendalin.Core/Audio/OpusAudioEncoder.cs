/*
 * Turns 16 kHz mono PCM16, raw or read from a WAV, into Opus packets of 960 samples each, every
 * packet preceded by a two-byte big-endian length. EncodePcm16 cuts the samples into frames and
 * passes each one to EncodeFrame, which pads a short last frame with silence. The streaming
 * encoders reuse CreateEncoder and EncodeFrame, so their output matches. Failures come back as
 * null rather than as exceptions.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Concentus;
using Concentus.Enums;

namespace Zendalin.Core.Audio;

/// <summary>
/// 16 kHz 单声道 PCM16 → 上传与历史录音共用的 Opus 包序列:每包 60 ms,前面 2 字节大端长度
/// (<see cref="History.HistoryRecordingExport"/> 按同一格式拆包)。编不出来返回 null,调用方回退 WAV。
/// </summary>
public static class OpusAudioEncoder
{
    internal const int SampleRate = 16000;

    /// <summary>一包 60 ms 的采样数。</summary>
    internal const int FrameSamples = 960;

    /// <summary>
    /// 1920 bytes, since each of the 960 samples takes two bytes.
    /// </summary>
    internal const int FrameBytes = FrameSamples * 2;

    private const int Bitrate = 24000;

    /// <summary>一个 60 ms 包最多 3 × 1275 字节。</summary>
    private const int MaxPacketBytes = 4000;

    /// <summary>上传用:吵的录音先降噪再编。</summary>
    public static byte[]? EncodeWavForUpload(byte[] wav)
    {
        try
        {
            var pcm = WavReader.ExtractPcm16(wav);
            // A null from the denoiser means the original PCM is encoded unchanged.
            return pcm is null ? null : EncodePcm16(DictationDenoiser.DenoiseIfNoisyPcm16(pcm) ?? pcm);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static byte[]? EncodeWav(byte[] wav)
    {
        var pcm = WavReader.ExtractPcm16(wav);
        return pcm is null ? null : EncodePcm16(pcm);
    }

    public static byte[]? EncodePcm16(byte[] pcm)
    {
        // Fewer than two bytes hold no whole sample, so there is nothing to encode.
        if (pcm.Length < 2) return null;
        try
        {
            using var encoder = CreateEncoder();
            using var output = new MemoryStream(pcm.Length / 8);
            // Any odd trailing byte is dropped. For example, 5001 bytes give 2500 samples, split
            // into frames of 960, 960 and 580; that makes three packets, and the last is padded
            // with 380 zero samples.
            var samples = MemoryMarshal.Cast<byte, short>(pcm.AsSpan(0, pcm.Length & ~1));
            for (int offset = 0; offset < samples.Length; offset += FrameSamples)
                EncodeFrame(encoder, samples[offset..Math.Min(offset + FrameSamples, samples.Length)], output);
            return output.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static IOpusEncoder CreateEncoder()
    {
        var encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        encoder.Bitrate = Bitrate;
        return encoder;
    }

    /// <summary>编一包(不足 60 ms 的尾巴补静音),带长度前缀写进 <paramref name="output"/>。</summary>
    internal static void EncodeFrame(IOpusEncoder encoder, ReadOnlySpan<short> samples, Stream output)
    {
        // samples must hold at most 960 values, or CopyTo throws.
        Span<short> frame = stackalloc short[FrameSamples];
        samples.CopyTo(frame);
        frame[samples.Length..].Clear();
        Span<byte> packet = stackalloc byte[2 + MaxPacketBytes];
        // The encoder writes after the two length bytes; its output is capped at MaxPacketBytes,
        // so the length fits a ushort.
        int length = encoder.Encode(frame, FrameSamples, packet[2..], MaxPacketBytes);
        BinaryPrimitives.WriteUInt16BigEndian(packet, (ushort)length);
        output.Write(packet[..(2 + length)]);
    }
}
