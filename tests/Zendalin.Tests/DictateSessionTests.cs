/*
 * Tests the toggle flow of DictateSession: a first HandleHotkeyAsync starts the microphone, and a
 * second stops it, uploads the WAV and types the transcript. The microphone hands its bytes out
 * only once, and Fails raises a DNS failure, which lets the tests cover too-short audio, network
 * errors kept in history, device and offline transcription, other upload errors, and cancel with
 * undo.
 */
using Xunit;
using Zendalin.Core.Dictate;
using Zendalin.Core.Input;

namespace Zendalin.Tests;

public class DictateSessionTests
{
    private const int OneSecond = 32000;

    private sealed class Mic(int bytes) : IAudioCapture
    {
        public bool Recording;
        public void Start() => Recording = true;
        /// <summary>
        /// The byte count is zeroed after the first Stop, so any later Stop returns an empty buffer
        /// and each recording is handed out once.
        /// </summary>
        public byte[] Stop()
        {
            Recording = false;
            var pcm = new byte[bytes];
            bytes = 0;
            return pcm;
        }
    }

    private sealed class Field : ITextTarget
    {
        public readonly List<string> Typed = [];
        /// <summary>
        /// The field offers no snapshot, so the session gets no text context from it.
        /// </summary>
        public Task<FocusedTextSnapshot?> ReadAsync(CancellationToken ct = default) => Task.FromResult<FocusedTextSnapshot?>(null);
        public Task<TextDeliveryOutcome> DeliverAsync(string text, CancellationToken ct = default)
        {
            Typed.Add(text);
            return Task.FromResult(TextDeliveryOutcome.Inserted);
        }
    }

    /// <summary>
    /// Throws a NameResolutionError, which the session is expected to report as the Offline network
    /// problem.
    /// </summary>
    private static Task<DictateResult> Fails(byte[] wav, int? ms, DictateContext context, CancellationToken ct) =>
        throw new HttpRequestException(HttpRequestError.NameResolutionError);

    private static async Task<DictateSessionState> PressTwice(DictateSession session)
    {
        await session.HandleHotkeyAsync();
        await session.HandleHotkeyAsync();
        return session.State;
    }

    [Fact]
    public async Task HotkeyRecordsUploadsAndTypesTheText()
    {
        var mic = new Mic(OneSecond);
        var field = new Field();
        byte[]? sent = null;
        var session = new DictateSession(mic, field, (wav, _, _, _) =>
        {
            sent = wav;
            return Task.FromResult(new DictateResult("你好。", DictateTiming.Empty) { RequestId = "r1" });
        });
        var stages = new List<DictateStage>();
        session.StateChanged += s => stages.Add(s.Stage);

        await session.HandleHotkeyAsync();
        Assert.True(mic.Recording);
        await session.HandleHotkeyAsync();
        var state = session.State;

        Assert.Equal(["你好。"], field.Typed);
        Assert.Equal((DictateStage.Idle, TextDeliveryOutcome.Inserted, "r1"), (state.Stage, state.Delivery, state.RequestId));
        // The upload is the PCM plus the 44-byte WAV header, and the state keeps that very array
        // as UploadedWav.
        Assert.Equal(44 + OneSecond, sent!.Length);
        Assert.Same(sent, state.UploadedWav);
        Assert.Equal([DictateStage.Recording, DictateStage.Uploading, DictateStage.Delivering, DictateStage.Idle], stages);
    }

    [Fact]
    public async Task TooShortRecordingIsNotUploaded()
    {
        // A 100-byte recording ends with NoSpeechMessage, which is not treated as an error.
        var state = await PressTwice(new DictateSession(new Mic(100), new Field(), Fails));
        Assert.Equal((DictateSession.NoSpeechMessage, false), (state.Message, state.IsError));
    }

    [Fact]
    public async Task NetworkFailureKeepsTheRecordingOrFallsBackToTheDevice()
    {
        var kept = await PressTwice(new DictateSession(new Mic(OneSecond), new Field(), Fails));
        Assert.Equal(VoiceNetworkCheck.Problem.Offline, kept.NetworkProblem);
        // After a network failure the round is an error but is kept in history together with its
        // WAV.
        Assert.True(kept is { IsError: true, KeptInHistory: true, UploadedWav: not null });

        var field = new Field();
        var device = await PressTwice(new DictateSession(new Mic(OneSecond), field, Fails,
            deviceTranscribe: (_, _) => Task.FromResult(new DeviceDictationTranscript("zh-CN", "本机"))));
        Assert.Equal(["本机"], field.Typed);
        Assert.Equal(("zh-CN", false), (device.OfflineLocale, device.IsError));

        // A failure that is not an HTTP error gives UploadFailedMessage as an error, with no
        // network problem.
        var broken = await PressTwice(new DictateSession(new Mic(OneSecond), new Field(), (_, _, _, _) => throw new InvalidOperationException()));
        Assert.Equal((DictateSession.UploadFailedMessage, true, (VoiceNetworkCheck.Problem?)null), (broken.Message, broken.IsError, broken.NetworkProblem));
    }

    [Fact]
    public async Task OfflineDictationTranscribesLocallyWithoutUploading()
    {
        var field = new Field();
        // With the system offline, the WAV is transcribed locally in the given locale, so the
        // typed text is "zh-CN:32044".
        var state = await PressTwice(new DictateSession(new Mic(OneSecond), field, Fails,
            systemOffline: () => true,
            localLocale: () => "zh-CN",
            localTranscribe: (wav, locale, _) => Task.FromResult(locale + ":" + wav.Length)));
        Assert.Equal([$"zh-CN:{44 + OneSecond}"], field.Typed);
        Assert.Equal("zh-CN", state.OfflineLocale);
    }

    [Fact]
    public async Task CancelWhileRecordingStopsAndUndoDeliversTheRound()
    {
        var now = DateTimeOffset.UnixEpoch;
        var mic = new Mic(OneSecond);
        var field = new Field();
        var uploads = 0;
        var session = new DictateSession(mic, field, (_, _, _, _) =>
        {
            uploads++;
            return Task.FromResult(new DictateResult("撤回", DictateTiming.Empty));
        }, clock: () => now);

        await session.HandleHotkeyAsync();
        now += TimeSpan.FromSeconds(2);
        session.CancelByUser();

        Assert.False(mic.Recording);
        // Cancelling while recording stops the microphone and uploads nothing, but offers undo;
        // UndoCancelAsync then uploads that recording and types the result.
        Assert.True(session.State is { Stage: DictateStage.Idle, IsCancelled: true, OffersUndo: true });
        Assert.Equal(0, uploads);
        Assert.True(await session.UndoCancelAsync());
        Assert.Equal(["撤回"], field.Typed);
    }
}
