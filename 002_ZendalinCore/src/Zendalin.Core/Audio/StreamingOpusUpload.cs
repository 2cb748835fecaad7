/*
 * Encodes PCM16 into length-prefixed Opus packets while it is still being captured. Finish then
 * checks the captured bytes against the final PCM and encodes the rest. Append, Cancel and Finish
 * all run under one lock. received holds every appended byte, packets holds the output so far, and
 * encodedBytes marks how much of received is already encoded. A failure in Append, a Cancel, or
 * any Finish closes the encoder; after that, Append does nothing and Finish returns null.
 */
using System.Runtime.InteropServices;
using Concentus;

namespace Zendalin.Core.Audio;

/// <summary>
/// 边录边编:采集端每来一段 PCM 就 <see cref="Append"/>,整包当场编好;停录后 <see cref="Finish"/>
/// 拿整段 PCM 对账、补完尾巴,得到与 <see cref="OpusAudioEncoder.EncodePcm16"/> 相同的字节。
/// 收到的和整段对不上、已取消或编码出错时返回 null,调用方改为整段重编。
/// </summary>
public sealed class StreamingOpusUpload
{
    private readonly object gate = new();
    private readonly MemoryStream received = new();
    private readonly MemoryStream packets = new();
    private IOpusEncoder? encoder = OpusAudioEncoder.CreateEncoder();
    /// <summary>
    /// Always a multiple of 1920, so frame boundaries match those EncodePcm16 produces for the same
    /// PCM.
    /// </summary>
    private int encodedBytes;

    /// <summary>采集回调里调用:接上 <paramref name="pcm"/> 的前 <paramref name="count"/> 字节。</summary>
    public void Append(byte[] pcm, int count)
    {
        lock (gate)
        {
            if (encoder is null) return;
            try
            {
                received.Write(pcm, 0, count);
                EncodeWholeFrames();
            }
            catch (Exception)
            {
                Close();
            }
        }
    }

    public void Cancel()
    {
        lock (gate) Close();
    }

    /// <summary>停录后的整段 PCM;收到的必须正是它的开头。</summary>
    public Task<byte[]?> Finish(byte[] pcm) => Task.Run(() =>
    {
        lock (gate)
        {
            if (encoder is null) return null;
            try
            {
                int length = (int)received.Length;
                // The received bytes must be a prefix of pcm. A longer or differing capture
                // returns null, and the finally still closes the encoder.
                if (length > pcm.Length || !pcm.AsSpan(0, length).SequenceEqual(received.GetBuffer().AsSpan(0, length)))
                    return null;
                received.Write(pcm, length, pcm.Length - length);
                EncodeWholeFrames();
                // For example, 4500 bytes received with 3840 encoded leaves 660 bytes: 330
                // samples, padded into one last packet. The mask drops an odd byte, just as
                // EncodePcm16 does.
                var tail = MemoryMarshal.Cast<byte, short>(received.GetBuffer().AsSpan(encodedBytes, ((int)received.Length - encodedBytes) & ~1));
                if (tail.Length > 0) OpusAudioEncoder.EncodeFrame(encoder, tail, packets);
                return packets.Length > 0 ? packets.ToArray() : null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                Close();
            }
        }
    });

    private void EncodeWholeFrames()
    {
        while (received.Length - encodedBytes >= OpusAudioEncoder.FrameBytes)
        {
            var frame = MemoryMarshal.Cast<byte, short>(received.GetBuffer().AsSpan(encodedBytes, OpusAudioEncoder.FrameBytes));
            OpusAudioEncoder.EncodeFrame(encoder!, frame, packets);
            encodedBytes += OpusAudioEncoder.FrameBytes;
        }
    }

    private void Close()
    {
        encoder?.Dispose();
        encoder = null;
    }
}
