/*
 * Drives AskSession through its hotkey entry points, using an in-memory microphone and text field
 * plus lambdas for the backend send, streaming, translation, screenshot, offline and feature-gate
 * hooks. Most tests press the hotkey with OnHotkey, release it with FinishHoldToTalkAsync, and
 * then inspect the resulting AskSessionState: whether the answer was typed at the caret or put on
 * the answer card, what was uploaded, and which states were raised along the way. The remaining
 * tests cover input the session turns away: short recordings, cancellation, an offline system and
 * a locked feature.
 */
using Xunit;
using Zendalin.Core.Ask;
using Zendalin.Core.Input;
using Zendalin.Core.Overlay;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;

namespace Zendalin.Tests;

public class AskSessionTests
{
    /// <summary>
    /// Byte count the tests treat as one second of captured audio; Mic(100) gives a recording the
    /// session rejects as too short.
    /// </summary>
    private const int OneSecond = 32000;

    /// <summary>
    /// Start sets Recording and Stop clears it, so tests can check whether capture was left
    /// running; every Stop returns a new zero-filled buffer of the configured size.
    /// </summary>
    private sealed class Mic(int bytes) : IAudioCapture
    {
        public bool Recording;
        public void Start() => Recording = true;
        public byte[] Stop() { Recording = false; return new byte[bytes]; }
    }

    /// <summary>
    /// ReadAsync always returns the snapshot passed in, and DeliverAsync records each text and
    /// always reports Inserted.
    /// </summary>
    private sealed class Field(FocusedTextSnapshot snapshot) : ITextTarget
    {
        public readonly List<string> Typed = [];
        public Task<FocusedTextSnapshot> ReadAsync(CancellationToken ct = default) => Task.FromResult(snapshot);
        public Task<TextDeliveryOutcome> DeliverAsync(string text, CancellationToken ct = default)
        {
            Typed.Add(text);
            return Task.FromResult(TextDeliveryOutcome.Inserted);
        }
    }

    /// <summary>
    /// The caret is writable and the text before it is "前文", which the first test expects to reach
    /// AskContext.ContextBefore; the selection is writable only when selected text is given,
    /// otherwise it is None.
    /// </summary>
    private static Field Writable(string? selected = null) =>
        new(new FocusedTextSnapshot("前文", "", selected) { Caret = ResultCaret.Writable, Selection = selected is null ? ResultSelection.None : ResultSelection.Writable });

    /// <summary>
    /// Only the answer text is set; the final false is the flag that, in the screenshot test, is
    /// set to true on the result that makes the session ask again with the screen.
    /// </summary>
    private static AskResult Answer(string text) => new(new AskAnswer(text, null, null, null, null, null, null), [], null, null, false);

    /// <summary>
    /// Mimics pressing and then releasing the Ask hotkey, and returns the state once the whole
    /// round has finished.
    /// </summary>
    private static async Task<AskSessionState> Ask(AskSession session)
    {
        session.OnHotkey(HotkeyAction.Ask);
        await session.FinishHoldToTalkAsync(HotkeyAction.Ask);
        return session.State;
    }

    [Fact]
    public async Task AskAnswerIsTypedAtTheCaretOrShownOnTheCard()
    {
        AskContext? sent = null;
        var field = Writable();
        var state = await Ask(new AskSession(new Mic(OneSecond), field, (wav, _, context, _, _, _, _) =>
        {
            sent = context;
            return Task.FromResult(Answer("明天下雨"));
        }));
        Assert.Equal(["明天下雨"], field.Typed);
        Assert.Equal((AskStage.Idle, TextDeliveryOutcome.Inserted), (state.Stage, state.Delivery));
        // The upload is a WAV file: the captured PCM plus a 44-byte header, so one second of audio
        // uploads 44 + 32000 = 32044 bytes.
        Assert.Equal(("前文", 44 + OneSecond), (sent!.ContextBefore, state.UploadedWav!.Length));

        // With no writable caret the answer cannot be typed, so it is copied and shown on the
        // answer card instead.
        var noField = new Field(new FocusedTextSnapshot("", "", null) { Caret = ResultCaret.None });
        var card = await Ask(new AskSession(new Mic(OneSecond), noField, (_, _, _, _, _, _, _) => Task.FromResult(Answer("明天下雨"))));
        Assert.Empty(noField.Typed);
        Assert.Equal((TextDeliveryOutcome.Copied, "明天下雨"), (card.Delivery, card.AnswerCard?.Text));
    }

    [Fact]
    public async Task AnswerThatNeedsTheScreenIsAskedAgainWithAScreenshotOnlyWhenScreenContextIsOn()
    {
        var screenshot = new byte[] { 1, 2, 3 };
        foreach (var screenOn in new[] { true, false })
        {
            var sends = new List<(bool ForceScreen, byte[]? Image, bool CanCaptureScreen)>();
            var field = Writable();
            var state = await Ask(new AskSession(new Mic(OneSecond), field, (_, _, _, force, image, canCapture, _) =>
            {
                sends.Add((force, image, canCapture));
                // The first send returns a null answer with the needs-screen flag set; with screen
                // context on, the session sends a second time with force true, the captured
                // screenshot and canCapture true, and types the second answer, while with it off
                // it stops after one send.
                return Task.FromResult(sends.Count == 1 ? new AskResult(null!, [], null, null, true) : Answer("屏幕上是日历"));
            }, captureImage: _ => Task.FromResult<byte[]?>(screenshot), screenContextOn: () => screenOn));

            if (screenOn)
            {
                Assert.Equal((true, screenshot, true), sends[1]);
                Assert.Equal(["屏幕上是日历"], field.Typed);
            }
            Assert.Equal(screenOn ? 2 : 1, sends.Count);
            // With screen context off nothing is delivered, so Delivery stays null.
            Assert.Equal(screenOn ? TextDeliveryOutcome.Inserted : null, state.Delivery);
        }
    }

    [Fact]
    public async Task HudStaysUpWhileTheAnswerStreamsToTheCard()
    {
        var noField = new Field(new FocusedTextSnapshot("", "", null) { Caret = ResultCaret.None });
        // The plain send throws, so the answer can only come from sendStreaming, whose callbacks
        // push two chunks before it returns the full answer.
        var session = new AskSession(new Mic(OneSecond), noField, (_, _, _, _, _, _, _) => throw new InvalidOperationException(),
            sendStreaming: (_, _, _, _, _, _, callbacks, _) =>
            {
                callbacks.OnAnswerChunk!("明天");
                callbacks.OnAnswerChunk!("下雨");
                return Task.FromResult(Answer("明天下雨"));
            });
        var states = new List<AskSessionState>();
        session.StateChanged += states.Add;

        var card = await Ask(session);

        // While chunks arrive the card is marked as generating, and every state but the last still
        // yields an overlay status; the final state yields none.
        Assert.Contains(states, s => s.AnswerCard is { IsGenerating: true });
        Assert.All(states.SkipLast(1), s => Assert.NotNull(OverlayStatus.From(s)));
        Assert.Equal("明天下雨", card.AnswerCard?.Text);
        Assert.Null(OverlayStatus.From(card));
    }

    [Fact]
    public async Task TranslateReplacesTheSelectionWithoutRecording()
    {
        var mic = new Mic(OneSecond);
        var field = Writable(" hello ");
        var session = new AskSession(mic, field, (_, _, _, _, _, _, _) => throw new InvalidOperationException(),
            translate: (text, target, _, _) => Task.FromResult(Answer(target == TranslationTarget.Chinese ? text.Trim() + "→你好" : "?")),
            translationTarget: () => TranslationTarget.Chinese);
        // Translate is not awaited through FinishHoldToTalkAsync, so the test waits up to five
        // seconds for a StateChanged event reporting Idle.
        var done = new TaskCompletionSource<AskSessionState>();
        session.StateChanged += s => { if (s.Stage == AskStage.Idle) done.TrySetResult(s); };

        session.OnHotkey(HotkeyAction.Translate);
        var state = await done.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.False(mic.Recording);
        // The selection " hello " is sent as is, the lambda trims it and returns "hello→你好", and
        // the typed text " hello→你好 " shows that the session puts the selection's leading and
        // trailing spaces back around the translation.
        Assert.Equal([" hello→你好 "], field.Typed);
        Assert.True(state is { IsSelectionTranslation: true, Delivery: TextDeliveryOutcome.Inserted, InputText: " hello " });
    }

    [Fact]
    public async Task ShortOrCancelledRecordingSendsNothing()
    {
        var sends = 0;
        // Counts every upload, so the assertions can prove that neither the short nor the
        // cancelled recording was sent.
        Task<AskResult> Send(byte[] w, int? d, AskContext c, bool f, byte[]? i, bool s, CancellationToken t)
        {
            sends++;
            return Task.FromResult(Answer("x"));
        }

        var tooShort = await Ask(new AskSession(new Mic(100), Writable(), Send));
        // A recording of 100 bytes ends the round as Idle with a message, but it is not an error
        // and nothing is delivered.
        Assert.True(tooShort is { Stage: AskStage.Idle, IsError: false, Delivery: null, Message: not null });

        var mic = new Mic(OneSecond);
        var session = new AskSession(mic, Writable(), Send);
        session.OnHotkey(HotkeyAction.Ask);
        // Cancelling between press and release stops the microphone, and the later release then
        // sends nothing.
        session.Cancel();
        await session.FinishHoldToTalkAsync(HotkeyAction.Ask);
        Assert.False(mic.Recording);
        Assert.True(session.State is { Stage: AskStage.Idle, IsCancelled: true });
        Assert.Equal(0, sends);
    }

    [Fact]
    public void OfflineOrBlockedHotkeyNeverRecords()
    {
        var mic = new Mic(OneSecond);
        // When systemOffline reports true, the hotkey sets the Offline network problem instead of
        // starting a round.
        var offline = new AskSession(mic, Writable(), (_, _, _, _, _, _, _) => Task.FromResult(Answer("x")), systemOffline: () => true);
        offline.OnHotkey(HotkeyAction.Ask);
        Assert.Equal(VoiceNetworkCheck.Problem.Offline, offline.State.NetworkProblem);

        (HotkeyAction, FeatureGate.State)? blocked = null;
        // The gate returns Locked for every action, so the hotkey raises FeatureBlocked with that
        // action and state, and the stage stays Idle; both sessions share the same microphone, so
        // the Recording check covers each of them.
        var locked = new AskSession(mic, Writable(), (_, _, _, _, _, _, _) => Task.FromResult(Answer("x")),
            featureGate: _ => FeatureGate.State.Locked);
        locked.FeatureBlocked += (action, gate) => blocked = (action, gate);
        locked.OnHotkey(HotkeyAction.Translate);
        Assert.Equal((HotkeyAction.Translate, FeatureGate.State.Locked), blocked);
        Assert.False(mic.Recording);
        Assert.Equal(AskStage.Idle, locked.State.Stage);
    }
}
