using System.Runtime.CompilerServices;

namespace Zendalin.Core.Audio;

/// <summary>
/// What finally goes out for the transcription API: the audio bytes
/// and the filename/content type that must agree with them.
/// </summary>
public sealed record AudioUploadPart(byte[] Bytes, string FileName, string ContentType)
{
    /// <summary>
    /// Associates WAV instances with ready-made upload parts.
    /// Weak keys avoid pinning every old recording.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], AudioUploadPart> readyParts = new();

    public static AudioUploadPart FromWav(byte[] wav)
    {
        // The lookup is by array identity, not content, so only the same instance given to
        // PrimeAsync skips a second encode.
        if (readyParts.TryGetValue(wav, out AudioUploadPart? ready)) return ready;

        byte[]? ogg = OpusAudioEncoder.EncodeWavForUpload(wav);
        // Null or empty encoder output falls back to the WAV, keeping name and type matched to the
        // bytes.
        return ogg is { Length: > 0 } bytes
            ? new AudioUploadPart(bytes, "clip.opus", "audio/opus")
            : new AudioUploadPart(wav, "clip.wav", "audio/wav");
    }

    /// <summary>
    /// Builds the upload part for <paramref name="wav"/> and registers it so a later
    /// <see cref="FromWav"/> for the same array returns it. Noisy audio is denoised and
    /// encoded (the live stream is then cancelled); otherwise the live stream's result is
    /// used, falling back to encoding the PCM, and finally to the WAV itself.
    /// </summary>
    public static async Task<AudioUploadPart> PrimeAsync(byte[] wav, byte[] pcm, StreamingOpusUpload? stream)
    {
        byte[]? ogg = null;
        try
        {
            // Empty PCM skips encoding and ends up sending the WAV.
            if (pcm.Length > 0)
            {
                byte[]? denoised = DictationDenoiser.DenoiseIfNoisyPcm16(pcm);
                if (denoised != null)
                {
                    // The denoised encode replaces the live stream's output.
                    stream?.Cancel();
                    ogg = OpusAudioEncoder.EncodePcm16(denoised);
                }
                else
                {
                    // A null stream result falls through to encoding the raw PCM.
                    ogg = stream == null ? null : await stream.Finish(pcm).ConfigureAwait(false);
                    ogg ??= OpusAudioEncoder.EncodePcm16(pcm);
                }
            }
        }
        catch
        {
            // Any denoise or encode failure degrades to the WAV instead of failing the upload.
            ogg = null;
        }

        AudioUploadPart part = ogg is { Length: > 0 }
            ? new AudioUploadPart(ogg, "clip.opus", "audio/opus")
            : new AudioUploadPart(wav, "clip.wav", "audio/wav");
        // A repeated prime for the same array replaces the earlier part.
        readyParts.AddOrUpdate(wav, part);
        return part;
    }
}
