namespace Zendalin.Core.Ask;

/// <summary>
/// The one cut-off rule for Ask: a clip shorter than this is a misfired hold and never
/// reaches the model.
/// </summary>
public static class AskSessionTiming
{
    /// <summary>
    /// At 16 kHz and 2 bytes per sample, anything under 9,600 bytes is below this.
    /// </summary>
    public const int MinSpeechMs = 300;

    /// <summary>How long a clip is, from its own bytes: 16 kHz PCM is 32 bytes/ms.</summary>
    public static int DurationMs(int pcmBytes, int sampleRate) =>
        (int)(pcmBytes / 2.0 / sampleRate * 1000);
}
