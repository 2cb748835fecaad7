/*
 * Runs a floating voice conversation window: microphone PCM is gated, framed and uploaded to a
 * voice gateway client, and server audio is decoded and played while a dialog state machine moves
 * between listening, speaking and ended. Server messages are moved onto the UI thread, where they
 * update the transcript, quota card and state, and may start actions whose cards, options and
 * replies return through events. The gate lock guards the barge-in detector, frame stream, decoder
 * and state writes. The discardBefore counter is bumped at each turn boundary so stale barge-in
 * callbacks are dropped. StartAsync does its work at most once, and Teardown runs its body at most
 * once.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Zendalin.App.Theme;
using Zendalin.Core;
using Zendalin.Core.Audio;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Overlay;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
using Zendalin.Core.Voice;
using Zendalin.Net;
using Zendalin.Platform;

namespace Zendalin.App.Pages;

public partial class VoiceDialogWindow : Window
{
	[DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
	private static extern int GetWindowLong(nint hWnd, int index);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
	private static extern int SetWindowLong(nint hWnd, int index, int value);

	/// <summary>
	/// Shared services that supply audio, tokens, phrases and quota; the window only subscribes to
	/// and releases them.
	/// </summary>
	private readonly AppServices services;
	private readonly VoiceDialogTranscript transcript = new();
	private readonly OpusFrameStream uploadFrames = new();
	/// <summary>
	/// Lock for the barge-in detector, upload frame stream, decoder, dialogState writes and
	/// discardBefore bumps, because OnPcm and OnDownstreamAudio run off the UI thread.
	/// </summary>
	private readonly object gate = new();
	private readonly VoiceBargeInDetector bargeIn = new();
	private readonly OpusFrameDecoder decoder = new();
	private readonly Action<string> copy;
	private readonly DispatcherTimer animationTimer = new()
	{
		Interval = TimeSpan.FromMilliseconds(16)
	};
	private readonly CancellationTokenSource cancellation = new();
	/// <summary>
	/// Lets only one SendAudioFrameAsync run at a time, since UploadAsync is started
	/// fire-and-forget for each frame.
	/// </summary>
	private readonly SemaphoreSlim uploadGate = new(1, 1);
	private volatile VoiceDialogState dialogState = VoiceDialogState.Connecting;
	/// <summary>
	/// Generation counter bumped under gate at every turn boundary, mute toggle, interrupt and
	/// teardown. A barge-in queued from OnPcm carries the value it saw and is ignored if the
	/// counter has moved since.
	/// </summary>
	private int discardBefore;
	private volatile float pillLevel;
	private readonly UplinkGate uplinkGate = new();
	/// <summary>
	/// Set to 1 by Teardown through Interlocked.Exchange; later callbacks check it and return
	/// early.
	/// </summary>
	private int disposed;
	/// <summary>
	/// Set once through Interlocked.Exchange so a second StartAsync call, for example Loaded plus a
	/// test call, does nothing.
	/// </summary>
	private int startAttempted;
	private VoiceGatewayClient? client;
	private string? accountKey;
	/// <summary>
	/// Starts as a completed null task so ReadTargetAsync and ObserveEnvironmentAsync can await it
	/// before the first capture.
	/// </summary>
	private Task<VoiceTargetContext?> targetTask = Task.FromResult<VoiceTargetContext?>(null);
	private VoiceActionRunner actions;
	private volatile string? closeReason;
	private CapsuleGlow? appliedGlow;
	private bool appliedPro;
	private bool failedToStart;
	public bool FailedToStart => failedToStart;

	private VoiceDialogWindow(AppServices services, Action<string>? copy = null)
	{
		this.services = services;
		// Tests can inject a copy delegate; otherwise text goes to the clipboard.
		this.copy = copy ?? Clipboard.SetText;
		InitializeComponent();
		// The signed-in account at open time; target reads and snippet lookups are refused later
		// if the tokens then belong to a different account.
		accountKey = AccountKey.Of(this.services.Tokens.Get());
		var target = new VoiceActionTarget(services.TextTarget, ReadTargetAsync);
		actions = new VoiceActionRunner(target, SnippetBodyAsync, cancellation.Token);
		actions.Card += ShowCard;
		actions.Options += ShowOptions;
		actions.Text += AppendReply;
		actions.SendRequested += OnSendRequested;
		actions.MutationRefused += OnMutationRefused;
		CopyButton.Content = Zendalin.Core.I18n.L.T("复制");
		OptionsCloseButton.ToolTip = Zendalin.Core.I18n.L.T("关闭");
		UpgradeButton.Content = VoiceTurnQuotaCard.UpgradeButtonTitle;
		animationTimer.Tick += AnimateFlowGlow;
		Loaded += OnLoaded;
		Closed += OnClosed;
	}

	public static VoiceDialogWindow For(Window owner)
	{
		return new VoiceDialogWindow(AppServices.Shared) { Owner = owner };
	}

	internal static VoiceDialogWindow ForTests(AppServices services, Window? owner = null, Action<string>? copy = null)
	{
		return new VoiceDialogWindow(services, copy) { Owner = owner };
	}

	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);
		var handle = new WindowInteropHelper(this).Handle;
		// Index -20 is the Win32 extended-style slot and 0x08000000 is the no-activate bit, so
		// clicking the window does not take focus from the app the user is typing into.
		SetWindowLong(handle, -20, GetWindowLong(handle, -20) | 0x08000000);
	}

	private async void OnLoaded(object sender, RoutedEventArgs e)
	{
		await StartAsync();
	}

	internal async Task StartAsync()
	{
		if (disposed != 0) return;
		// Bails out if the window was already cancelled, and also claims the single start so later
		// calls exit here.
		if (cancellation.IsCancellationRequested || Interlocked.Exchange(ref startAttempted, 1) != 0) return;
		// Only one audio owner may hold the microphone; if it is taken, the window reports that
		// and stays inert without teardown, since nothing was acquired.
		if (!services.Arbiter.TryAcquire(AudioOwner.VoiceDialog))
		{
			StatusText.Text = Zendalin.Core.I18n.L.T("麦克风正被占用，稍后再试");
			failedToStart = true;
			return;
		}
		try
		{
			animationTimer.Start();
			targetTask = CaptureTargetAsync();
			// Phrase sync is fire-and-forget; the continuation reads Exception only on fault so
			// the failure is treated as observed.
			_ = services.SyncVoicePhrasesAsync(cancellation.Token).ContinueWith(t => _ = t.Exception,
				TaskContinuationOptions.OnlyOnFaulted);
			client = new VoiceGatewayClient(services.Config, services.Tokens, () => new ClientWebSocketVoiceSocket(), services.Device)
			{
				ExpectedAccountKey = accountKey,
				SnippetNames = services.PhrasesForAccount(accountKey).Select(phrase => phrase.Name).ToArray(),
				EnvironmentContext = EnvironmentFor(null)
			};
			client.MessageReceived += OnServerMessage;
			client.AudioReceived += OnDownstreamAudio;
			await client.ConnectAsync(cancellation.Token);
			// Teardown may have run while the connect was awaited; continuing would attach audio
			// handlers to a closed window.
			if (disposed != 0 || cancellation.IsCancellationRequested) return;
			RunClientOperation(_ => ObserveEnvironmentAsync());
			services.VoiceAudio.DeviceFailed += OnAudioDeviceFailed;
			services.VoiceAudio.PcmCaptured += OnPcm;
			// ConfigureAwait(true) keeps the rest on the UI thread, which the dispatcher-bound
			// continuation below relies on.
			await services.VoiceAudio.StartAsync(cancellation.Token).ConfigureAwait(true);
			if (disposed != 0 || cancellation.IsCancellationRequested) return;
			if (!services.VoiceAudio.IsRunning) throw new IOException("Audio capture did not start");
			// The receive loop runs unawaited; its end, normal or faulted, is handled by
			// OnDisconnected on the UI thread.
			_ = client.RunReceiveLoopAsync(cancellation.Token)
			 .ContinueWith(OnDisconnected, TaskScheduler.FromCurrentSynchronizationContext());
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			// Any startup failure records its message, releases everything through Teardown and
			// asks for a quota refresh.
			closeReason = ex.Message;
			Teardown();
			StatusText.Text = Zendalin.Core.I18n.L.T("连不上小Ni，请检查网络后重试");
			failedToStart = true;
			services.RequestQuotaRefresh();
		}
	}

	internal void Teardown()
	{
		// Idempotent: only the first caller proceeds, so Closed, audio failure and startup failure
		// can all call it.
		if (Interlocked.Exchange(ref disposed, 1) != 0) return;
		animationTimer.Stop();
		// Cancelling first stops pending uploads, phrase sync, target capture and the receive loop
		// before the shared audio and arbiter are released.
		cancellation.Cancel();
		services.VoiceAudio.DeviceFailed -= OnAudioDeviceFailed;
		services.VoiceAudio.PcmCaptured -= OnPcm;
		if (client is not null)
		{
			client.AudioReceived -= OnDownstreamAudio;
		}
		services.VoiceAudio.FlushPlayback();
		services.VoiceAudio.StopAsync();
		services.Arbiter.Release(AudioOwner.VoiceDialog);
		client?.Close();
		// Disposal happens under gate so an OnPcm or OnDownstreamAudio call already holding the
		// lock finishes before the frame stream and decoder go away; the dropped-packet count is
		// read before the decoder is disposed.
		lock (gate)
		{
			Interlocked.Increment(ref discardBefore);
			bargeIn.Reset();
			services.RecordVoiceDialogError(closeReason, decoder.DroppedPackets);
			uploadFrames.Dispose();
			decoder.Dispose();
		}
	}

	internal void OnPcm(byte[] pcm)
	{
		int? resetGeneration = null;
		lock (gate)
		{
			if (disposed != 0) return;
			// RMS of 16-bit samples divided by 32768 gives a 0 to 1 level for the glow; an RMS of
			// 16384 gives 0.5.
			pillLevel = (float)(AecReport.Rms(pcm) / 32768.0);
			var now = DateTimeOffset.UtcNow;
			var playbackBuffered = services.VoiceAudio.IsPlaybackBuffered;
			var aecActive = services.VoiceAudio.IsAecActive;
			var playbackAudible = uplinkGate.IsPlaybackAudible(dialogState, playbackBuffered, now);
			// Barge-in is armed only with echo cancellation on, not muted, and in Listening,
			// Speaking or Ended; playbackAudible tells the detector the speaker is active.
			if (bargeIn.Feed(pcm, playbackAudible, aecActive && !uplinkGate.Muted && dialogState is VoiceDialogState.Listening or VoiceDialogState.Speaking or VoiceDialogState.Ended))
			{
				// Captures the current generation so the UI-thread check below can tell whether a
				// turn boundary happened in between.
				resetGeneration = discardBefore;
			}
			if (uplinkGate.ShouldSend(dialogState, playbackBuffered, now, aecActive))
			{
				// Push may return zero or more complete frames; each is uploaded without awaiting.
				foreach (var frame in uploadFrames.Push(pcm))
				{
					_ = UploadAsync(frame);
				}
			}
			else
			{
				// While sending is not allowed, partial frame data is dropped so old audio does
				// not prefix the next upload.
				uploadFrames.Reset();
			}
		}
		// The interrupt is queued outside the lock to avoid holding gate while posting to the
		// dispatcher.
		if (resetGeneration is int g && disposed == 0 && !Dispatcher.HasShutdownStarted)
		{
			Dispatcher.InvokeAsync(() =>
			{
				// Conditions are rechecked on the UI thread because mute, echo cancellation or the
				// generation may have changed while the call was queued.
				if (disposed != 0 || uplinkGate.Muted || !services.VoiceAudio.IsAecActive || g != discardBefore) return;
				HandleInterrupt();
			});
		}
	}

	/// <summary>
	/// Runs a fire-and-forget gateway call and keeps only a fault message in closeReason;
	/// synchronous throws are caught the same way and cancellation is ignored.
	/// </summary>
	private void RunClientOperation(Func<CancellationToken, Task> send)
	{
		if (disposed != 0) return;
		try
		{
			var task = send(cancellation.Token);
			if (task is null) return;
			// The continuation runs only on fault, as NotOnRanToCompletion plus NotOnCanceled
			// leaves only the faulted case.
			_ = task.ContinueWith(t => closeReason = t.Exception?.GetBaseException().Message, CancellationToken.None,
				TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			closeReason = ex.Message;
		}
	}

	private async Task UploadAsync(byte[] frame)
	{
		// Copies the field once so the null check and the send use the same client.
		var client = this.client;
		if (client is null) return;
		try
		{
			// Waiting is cancelled on teardown; returning here skips the Release because the
			// semaphore was never acquired.
			await uploadGate.WaitAsync(cancellation.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			return;
		}
		try
		{
			await client.SendAudioFrameAsync(frame, cancellation.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			closeReason = ex.Message;
		}
		finally
		{
			uploadGate.Release();
		}
	}

	internal void OnDownstreamAudio(byte[] opus)
	{
		lock (gate)
		{
			// Downstream audio is dropped after teardown and whenever the state machine says the
			// current state should not play.
			if (disposed != 0 || !VoiceDialogMachine.ShouldPlayDownstream(dialogState)) return;
			var pcm = decoder.Decode(opus);
			// A decode can yield no samples, for example for a dropped packet, and nothing is
			// played then.
			if (pcm.Length == 0) return;
			services.VoiceAudio.PlayPcm(pcm);
		}
	}

	internal void OnServerMessage(ServerMessage message)
	{
		// Gateway events arrive on other threads; the message is re-posted to the dispatcher and
		// handled there.
		if (!Dispatcher.CheckAccess())
		{
			Dispatcher.InvokeAsync(() => OnServerMessage(message));
			return;
		}
		if (disposed != 0) return;
		// An "stt" message starts a new round: the generation moves so pending barge-ins are
		// dropped, actions reset, and the target text is captured again and sent as environment.
		if (message.Type == "stt")
		{
			lock (gate)
			{
				Interlocked.Increment(ref discardBefore);
				bargeIn.Reset();
			}
			actions.BeginRound();
			targetTask = CaptureTargetAsync();
			RunClientOperation(_ => ObserveEnvironmentAsync());
		}
		var action = message.Action;
		if (action is not null)
		{
			RunClientOperation(_ => actions.HandleAsync(action));
		}
		// Only user and reply transcript targets add text; other messages change state alone.
		switch (VoiceDialogMachine.TranscriptFor(message))
		{
			case TranscriptTarget.User:
				transcript.AppendUser(message.Text ?? "");
				break;
			case TranscriptTarget.Reply:
				transcript.AppendReply(message.Text ?? "");
				break;
		}
		if (message.VoiceTurns is not null)
		{
			ApplyVoiceTurns(VoiceTurnQuotaCard.For(message.VoiceTurns, services.IsCachedPro()));
		}
		// The state step is applied last so the transcript and quota updates above are shown with
		// the new caption.
		CompleteTurn(VoiceDialogMachine.OnServerMessage(dialogState, message));
	}

	private void ApplyVoiceTurns(VoiceTurnQuotaCard card)
	{
		QuotaCard.Visibility = card.Visible ? Visibility.Visible : Visibility.Collapsed;
		if (!card.Visible) return;
		QuotaHeadline.Text = card.Headline;
		QuotaSubtitle.Text = card.Subtitle;
		UpgradeButton.Visibility = card.ShowUpgradeButton ? Visibility.Visible : Visibility.Collapsed;
	}

	private void CompleteTurn(VoiceDialogStep step)
	{
		lock (gate)
		{
			// Entering Ended from another state counts as a turn boundary; repeated Ended steps do
			// not bump the generation again.
			if (step.State == VoiceDialogState.Ended && dialogState != VoiceDialogState.Ended)
			{
				Interlocked.Increment(ref discardBefore);
				bargeIn.Reset();
			}
			dialogState = step.State;
		}
		// A Relisten effect asks the server to listen again without waiting for it.
		if (step.Effect == VoiceDialogEffect.Relisten)
		{
			RunClientOperation(StartListeningAsync);
		}
		var visual = VoiceOrbVisual.For(step.State, 0);
		OrbCaption.Text = visual.Caption;
		RenderTranscript();
	}

	private void AnimateFlowGlow(object? sender, EventArgs e)
	{
		FlowGlow.Level = pillLevel;
		// Maps dialog state to the three glow states; Connecting and Ended both show Neutral.
		FlowGlow.VisualState = dialogState switch
		{
			VoiceDialogState.Speaking => VoiceFlowVisualState.Speaking,
			VoiceDialogState.Listening => VoiceFlowVisualState.Listening,
			_ => VoiceFlowVisualState.Neutral
		};
		var current = CapsuleGlow.Current;
		var pro = FeatureGate.IsOn(FeatureGate.Feature.VoiceFlowGlow, AppServices.Shared.Entitlements.Current);
		// Runs every 16 ms tick, so motion and colours are rebuilt only when the current glow
		// object or the entitlement result changes.
		if (ReferenceEquals(current, appliedGlow) && pro == appliedPro) return;
		appliedPro = pro;
		FlowGlow.Motion = current.Motion.Resolved("agent", pro);
		appliedGlow = current;
		// The colour strings are parsed with WPF's ColorConverter, and a malformed value would
		// throw on the UI thread.
		FlowGlow.Colors = current.ColorsFor("ask", true).Select(value => (Color)ColorConverter.ConvertFromString(value)!).ToArray();
		FlowGlow.Color = Colors.White;
	}

	private void RenderTranscript()
	{
		// Rebuilds the whole list on each call: user lines are muted and right-aligned, reply
		// lines left-aligned.
		TranscriptList.ItemsSource = transcript.Lines.Select(line => new TranscriptLineView(
			line.Id,
			line.Text,
			(Brush)FindResource(line.IsUser ? "OverlayMutedTextBrush" : "OverlayTextBrush"),
			line.IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left)).ToList();
		TranscriptScroll.ScrollToEnd();
	}

	private void HeaderDragStarted(object sender, MouseButtonEventArgs e)
	{
		if (e.ButtonState != MouseButtonState.Pressed) return;
		try
		{
			// DragMove throws InvalidOperationException if the button is no longer down, which is
			// ignored.
			DragMove();
		}
		catch (InvalidOperationException)
		{
		}
	}

	private void StopClicked(object sender, MouseButtonEventArgs e)
	{
		e.Handled = true;
		HandleInterrupt();
	}

	private void ToggleMute(object sender, RoutedEventArgs e)
	{
		lock (gate)
		{
			// Toggling mute is a boundary: pending barge-ins are dropped and partial upload data
			// is cleared.
			uplinkGate.Muted = !uplinkGate.Muted;
			Interlocked.Increment(ref discardBefore);
			bargeIn.Reset();
			uploadFrames.Reset();
		}
		UpdateMuteState();
	}

	private void UpdateMuteState()
	{
		MuteIcon.Visibility = uplinkGate.Muted ? Visibility.Visible : Visibility.Collapsed;
		MuteButton.Opacity = uplinkGate.Muted ? 0.55 : 1;
	}

	private void ToggleTranscript(object sender, RoutedEventArgs e)
	{
		var visible = TranscriptScroll.Visibility != Visibility.Visible;
		TranscriptScroll.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
		ToggleIcon.Text = visible ? "\uE70D" : "\uE70E";
	}

	private void InterruptClicked(object sender, RoutedEventArgs e)
	{
		HandleInterrupt();
	}

	private void HandleInterrupt()
	{
		// The state step is taken under gate, then playback is flushed so the assistant stops
		// speaking at once.
		if (disposed != 0) return;
		VoiceDialogStep step;
		lock (gate)
		{
			Interlocked.Increment(ref discardBefore);
			bargeIn.Reset();
			step = VoiceDialogMachine.OnBargeIn(dialogState);
			dialogState = step.State;
		}
		services.VoiceAudio.FlushPlayback();
		// On Relisten the server turn is aborted here, and CompleteTurn then also asks it to
		// listen again.
		if (step.Effect == VoiceDialogEffect.Relisten)
		{
			RunClientOperation(AbortAsync);
		}
		CompleteTurn(step);
	}

	private void CloseClicked(object sender, RoutedEventArgs e)
	{
		Close();
	}

	private void UpgradeClicked(object sender, RoutedEventArgs e)
	{
		// Owner is read before Close so the upgrade dialog can still be parented to it.
		var owner = Owner;
		Close();
		UpgradeDialog.For(null, owner).ShowDialog();
	}

	private void OnClosed(object? sender, EventArgs e)
	{
		Teardown();
	}

	private void OnSendRequested()
	{
		if (disposed != 0) return;
		StatusText.Text = Zendalin.Core.I18n.L.T("已请求发送，请确认目标应用");
	}

	private void OnMutationRefused()
	{
		if (disposed != 0) return;
		StatusText.Text = Zendalin.Core.I18n.L.T("输入框已变化，请确认后重试");
	}

	private void OnAudioDeviceFailed()
	{
		// Device failures come from the audio layer's thread, so handling is posted to the
		// dispatcher.
		Dispatcher.InvokeAsync(HandleAudioFailure);
	}

	private void HandleAudioFailure()
	{
		if (disposed != 0) return;
		// Teardown runs before the status text so audio and the microphone are released right
		// away.
		Teardown();
		failedToStart = true;
		StatusText.Text = Zendalin.Core.I18n.L.T("音频设备已切换，请重新开始对话");
	}

	private void OnDisconnected(Task task)
	{
		if (task.IsFaulted)
		{
			// Only the exception type name is kept here, unlike the other paths that store the
			// message.
			closeReason = task.Exception?.GetBaseException().GetType().Name;
		}
		CompleteTurn(VoiceDialogMachine.OnDisconnected(dialogState));
	}

	private void ShowCard(string value)
	{
		if (disposed != 0) return;
		// A card fills one grid row at fixed height, anchored to the top, with the copyable text
		// box.
		Grid.SetRow(OptionsPanel, 1);
		Grid.SetRowSpan(OptionsPanel, 1);
		OptionsPanel.Height = 180;
		OptionsPanel.VerticalAlignment = VerticalAlignment.Top;
		OptionsPanel.Visibility = Visibility.Visible;
		ReplyBox.Text = value;
		CopyButton.Content = Zendalin.Core.I18n.L.T("复制");
		ReplyBox.Visibility = Visibility.Visible;
		OptionsList.Visibility = Visibility.Collapsed;
		OptionsHint.Visibility = Visibility.Collapsed;
		CopyButton.Visibility = Visibility.Visible;
	}

	private void ShowOptions(IReadOnlyList<string> options)
	{
		if (disposed != 0) return;
		// An empty list hides the panel, while a null list shows the panel with the hint instead
		// of rows.
		if (options is { Count: 0 })
		{
			OptionsPanel.Visibility = Visibility.Collapsed;
			return;
		}
		Grid.SetRow(OptionsPanel, 1);
		Grid.SetRowSpan(OptionsPanel, 2);
		OptionsPanel.Height = 260;
		OptionsPanel.VerticalAlignment = VerticalAlignment.Bottom;
		OptionsPanel.Visibility = Visibility.Visible;
		ReplyBox.Visibility = Visibility.Collapsed;
		CopyButton.Visibility = Visibility.Collapsed;
		OptionsHint.Visibility = options is null ? Visibility.Visible : Visibility.Collapsed;
		OptionsList.Visibility = options is null ? Visibility.Collapsed : Visibility.Visible;
		OptionsList.ItemsSource = (options ?? []).Select((value, index) =>
		{
			// Each option may be "label<tab>text"; without a tab the 1-based index is the label,
			// so "Yes" at index 0 becomes label "1" and text "Yes".
			var parts = value.Split('\t', 2);
			return new VoiceOptionRow(parts.Length == 2 ? parts[0] : (index + 1).ToString(), parts[^1]);
		}).ToArray();
	}

	private void CloseOptionsClicked(object sender, RoutedEventArgs e) { OptionsPanel.Visibility = Visibility.Collapsed; }

	private void CopyResult(object sender, RoutedEventArgs e)
	{
		try
		{
			// Copies the selection if any, otherwise the whole reply; a failure only shows a
			// status message.
			copy(string.IsNullOrEmpty(ReplyBox.SelectedText) ? ReplyBox.Text : ReplyBox.SelectedText);
			CopyButton.Content = Zendalin.Core.I18n.L.T("已复制");
		}
		catch
		{
			StatusText.Text = Zendalin.Core.I18n.L.T("复制失败，请重试");
		}
	}

	private void CopyOption(object sender, RoutedEventArgs e)
	{
		// The option text comes from the clicked element's Tag; clicks without a string Tag are
		// ignored.
		if (sender is not FrameworkElement element || element.Tag is not string value) return;
		try
		{
			copy(value);
			OptionsPanel.Visibility = Visibility.Collapsed;
		}
		catch
		{
			StatusText.Text = Zendalin.Core.I18n.L.T("复制失败，请重试");
		}
	}

	private void AppendReply(string value)
	{
		if (disposed != 0) return;
		transcript.AppendReply(value);
		RenderTranscript();
	}

	private async Task<VoiceTargetContext?> ReadTargetAsync()
	{
		var target = await targetTask;
		// Returns the captured target only while the window is open and the same account is still
		// signed in, so actions cannot act on another account's behalf.
		return disposed == 0 && accountKey is not null && accountKey == AccountKey.Of(services.Tokens.Get()) ? target : null;
	}

	/// <summary>
	/// Reads the text around the cursor in the target app with the configured limit for both sides;
	/// any failure, cancellation included, yields null.
	/// </summary>
	private async Task<VoiceTargetContext?> CaptureTargetAsync()
	{
		try
		{
			return await VoiceActionTarget.ReadAsync(
				 services.TextTarget, new TextReadLimits(
				  services.CursorContext.SourceMaxChars,
				  services.CursorContext.SourceMaxChars), cancellation.Token);
		}
		catch
		{
			return null;
		}
	}

	private async Task ObserveEnvironmentAsync()
	{
		var pending = targetTask;
		var target = await pending;
		// If a newer stt round replaced targetTask while this awaited, the older environment is
		// not sent.
		if (disposed != 0 || pending != targetTask || client is not { } voiceClient) return;
		await voiceClient.RefreshEnvironmentAsync(EnvironmentFor(target), cancellation.Token);
	}

	private async Task<string?> SnippetBodyAsync(string name, CancellationToken ct)
	{
		await services.SyncVoicePhrasesAsync(ct);
		// The account is checked after syncing, because a sign-in change during the await could
		// otherwise return another account's snippet.
		if (disposed != 0 || accountKey != AccountKey.Of(services.Tokens.Get())) return null;
		// The first phrase with a matching name wins; null if none matches.
		return services.VoicePhrases.FirstOrDefault(phrase => phrase.Name == name)?.Body;
	}

	private Task AbortAsync(CancellationToken ct)
	{
		// Without a client there is nothing to abort, so a completed task is returned.
		return client?.AbortAsync(ct) ?? Task.CompletedTask;
	}

	private Task StartListeningAsync(CancellationToken ct)
	{
		return client?.StartListeningAsync(ct) ?? Task.CompletedTask;
	}

	private object EnvironmentFor(VoiceTargetContext? target)
	{
		// Local time in invariant culture with the UTC offset appended.
		var now = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
		return new
		{
			now,
			location = services.Location.Display ?? "",
			cursor = VoiceMessages.CursorEnvironment(target is null ? null : target.Text.ContextBefore + target.Text.ContextAfter),
			frontmost_app = new { app = target?.App ?? "" },
			streaming = false,
			knowledge = (object?)null
		};
	}
}
