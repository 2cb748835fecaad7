using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Zendalin.Platform;

namespace Zendalin.App;

/// <summary>
/// Offline recognition with a prepared speech pack (<see cref="WindowsSpeechPacks"/>): the pack's Vosk model
/// decodes 16 kHz mono PCM16, for short dictation and for live captions.
/// </summary>
internal static class PackedSpeechRecognizer
{
    /// <summary>
    /// At 16 kHz mono PCM16 this is 4000 samples, a quarter second per chunk.
    /// </summary>
    private const int ChunkBytes = 8000;

    /// <summary>Decodes a whole recording to text.</summary>
    public static string Decode(string model, string locale, Stream pcm, Action<string>? onCaption, CancellationToken ct)
    {
        var buffer = new byte[ChunkBytes];
        return Run(model, locale, onCaption, ct, () =>
        {
            var read = pcm.Read(buffer, 0, buffer.Length);
            // The buffer is reused, so each chunk is a copy cut to the bytes read. A zero read
            // ends decoding.
            return read == 0 ? null : buffer[..read];
        });
    }

    /// <summary>Decodes a live feed until it completes, handing the caption so far to <paramref name="onCaption"/>.</summary>
    public static string Decode(string model, string locale, WindowsLocalSpeech.PcmFeed feed, Action<string>? onCaption, CancellationToken ct) =>
        Run(model, locale, onCaption, ct, () => feed.Take(ct));

    private static string Run(string modelPath, string locale, Action<string>? onCaption, CancellationToken ct, Func<byte[]?> next)
    {
        var model = VoskModelNew(modelPath);
        if (model == IntPtr.Zero) throw new InvalidDataException("Cannot open speech model");
        try
        {
            var recognizer = VoskRecognizerNew(model, WaveInAudioCapture.SampleRate);
            if (recognizer == IntPtr.Zero) throw new InvalidDataException("Cannot start speech recognizer");
            try
            {
                // 中文、日文的模型按词切开，字之间不要空格。
                var joiner = CultureInfo.GetCultureInfo(locale).TwoLetterISOLanguageName is "zh" or "ja" ? "" : " ";
                var committed = "";
                var shown = "";
                while (next() is { } chunk)
                {
                    ct.ThrowIfCancellationRequested();
                    // Returns 1 at the end of an utterance, 0 mid-utterance, and a negative value
                    // on failure.
                    var endOfUtterance = VoskRecognizerAcceptWaveform(recognizer, chunk, chunk.Length);
                    if (endOfUtterance < 0) throw new InvalidDataException("Speech recognizer failed");
                    // At an utterance end the result is committed. Otherwise the partial is only
                    // shown after the committed text and is replaced by the next chunk.
                    var caption = endOfUtterance == 1
                        ? committed = Append(committed, Text(VoskRecognizerResult(recognizer), "text", joiner), joiner)
                        : Append(committed, Text(VoskRecognizerPartialResult(recognizer), "partial", joiner), joiner);
                    // The callback fires only when the caption text changes.
                    if (caption != shown) onCaption?.Invoke(shown = caption);
                }
                // Cancellation is checked again once the feed ends, before the final flush.
                ct.ThrowIfCancellationRequested();
                // The final result flushes the unfinished utterance.
                committed = Append(committed, Text(VoskRecognizerFinalResult(recognizer), "text", joiner), joiner);
                if (committed != shown) onCaption?.Invoke(committed);
                return committed;
            }
            finally
            {
                // The recognizer is freed before the model it was created from.
                VoskRecognizerFree(recognizer);
            }
        }
        finally
        {
            VoskModelFree(model);
        }
    }

    private static string Text(IntPtr json, string property, string joiner)
    {
        // A null pointer parses as an empty object and yields empty text.
        using var document = JsonDocument.Parse(Marshal.PtrToStringUTF8(json) ?? "{}");
        var text = document.RootElement.TryGetProperty(property, out var value) ? value.GetString() ?? "" : "";
        // For zh and ja every space is removed; other languages are only trimmed.
        return joiner.Length == 0 ? text.Replace(" ", "") : text.Trim();
    }

    /// <summary>
    /// Example: ("hello", "world", " ") gives "hello world". Empty text leaves committed unchanged.
    /// </summary>
    private static string Append(string committed, string text, string joiner) =>
        text.Length == 0 ? committed : committed.Length == 0 ? text : committed + joiner + text;

    [DllImport("libvosk", EntryPoint = "vosk_model_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr VoskModelNew([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport("libvosk", EntryPoint = "vosk_model_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern void VoskModelFree(IntPtr model);

    [DllImport("libvosk", EntryPoint = "vosk_recognizer_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr VoskRecognizerNew(IntPtr model, float sampleRate);

    [DllImport("libvosk", EntryPoint = "vosk_recognizer_accept_waveform", CallingConvention = CallingConvention.Cdecl)]
    private static extern int VoskRecognizerAcceptWaveform(IntPtr recognizer, byte[] data, int length);

    [DllImport("libvosk", EntryPoint = "vosk_recognizer_result", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr VoskRecognizerResult(IntPtr recognizer);

    [DllImport("libvosk", EntryPoint = "vosk_recognizer_partial_result", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr VoskRecognizerPartialResult(IntPtr recognizer);

    [DllImport("libvosk", EntryPoint = "vosk_recognizer_final_result", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr VoskRecognizerFinalResult(IntPtr recognizer);

    [DllImport("libvosk", EntryPoint = "vosk_recognizer_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern void VoskRecognizerFree(IntPtr recognizer);
}
