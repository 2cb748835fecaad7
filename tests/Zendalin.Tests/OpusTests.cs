/*
 * Round-trips a 16 kHz, 16-bit mono tone through the Opus encoder, the history export back to WAV
 * and the frame decoder, then compares sizes and loudness.
 */
using System.Runtime.InteropServices;
using Xunit;
using Zendalin.Core.Audio;
using Zendalin.Core.History;

namespace Zendalin.Tests;

public class OpusTests
{
    /// <summary>
    /// Produces a 440 Hz sine at amplitude 8000, with 16 samples per millisecond, as raw 16-bit
    /// sample bytes.
    /// </summary>
    private static byte[] Tone(int ms)
    {
        var samples = new short[16 * ms];
        for (int i = 0; i < samples.Length; i++) samples[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000.0));
        return MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();
    }

    private static double Rms(byte[] pcm) =>
        Math.Sqrt(MemoryMarshal.Cast<byte, short>(pcm).ToArray().Average(s => (double)s * s));

    [Fact]
    public void EncodedRecordingDecodesBackThroughTheHistoryExport()
    {
        var pcm = Tone(1000);
        var opus = OpusAudioEncoder.EncodeWav(WavWriter.FromPcm16(pcm))!;
        Assert.True(opus.Length < pcm.Length / 4);
        var decoded = WavReader.ExtractPcm16(HistoryRecordingExport.ToWav(opus))!;
        // 1000 ms is 16000 samples. That fills 17 frames of 960 samples once the last partial
        // frame is padded, at 2 bytes per sample.
        Assert.Equal(17 * 960 * 2, decoded.Length);
        Assert.InRange(Rms(decoded) / Rms(pcm), 0.7, 1.3);
    }

    [Fact]
    public async Task StreamingUploadMatchesWholeEncodingAndRefusesOtherAudio()
    {
        var pcm = Tone(500);
        var stream = new StreamingOpusUpload();
        // Only the first 5000 bytes are streamed, in 700-byte chunks. Finish gets the whole clip
        // and must match encoding it in one go, while a stream whose appended bytes differ from
        // the clip returns null.
        foreach (var chunk in pcm[..5000].Chunk(700)) stream.Append(chunk, chunk.Length);
        Assert.Equal(OpusAudioEncoder.EncodePcm16(pcm), await stream.Finish(pcm));

        var other = new StreamingOpusUpload();
        other.Append(new byte[100], 100);
        Assert.Null(await other.Finish(pcm));
    }

    [Fact]
    public void CorruptPacketIsCountedAndSkipped()
    {
        using var decoder = new OpusFrameDecoder();
        Assert.Empty(decoder.Decode([0xFF, 0xFF, 0xFF]));
        Assert.Equal(1, decoder.DroppedPackets);
    }
}
