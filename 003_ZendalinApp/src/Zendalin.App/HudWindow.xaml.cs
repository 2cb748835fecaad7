using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Zendalin.App.Theme;
using Zendalin.Core.Dictate;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Overlay;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;

namespace Zendalin.App;

/// <summary>
/// The floating capsule of dictation and 说说: the recording pill with its waveform, the thinking bar,
/// result and error text, the 撤销 / 历史 chips, and one-off progress messages (updates).
/// </summary>
public sealed partial class HudWindow : Window
{
    private static readonly TimeSpan AutoHideDelay = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// The surface wave is drawn at half the panel size. A 320×80 panel gives a 160×40 bitmap.
    /// </summary>
    private const double WaveScale = 0.5;

    private readonly DispatcherTimer _hideTimer = new();
    private readonly DispatcherTimer _frameTimer = new() { Interval = TimeSpan.FromSeconds(VoiceSpectrumWaveform.StepSeconds) };
    private readonly VoiceSpectrumWaveform _waveform = new(WaveformBars.Count);
    private readonly Rectangle[] _bars;
    /// <summary>
    /// Guards level and bands, which the capture callbacks write and OnFrame reads together as one
    /// pair.
    /// </summary>
    private readonly object _levelGate = new();
    private double _level;
    private double[]? _bands;

    private OverlayStatus? _status;
    private ProgressMessage? _message;
    private bool _showOrb;
    private string? _liveCaption;
    private Chip _chip;
    private DateTime? _recordingStarted;
    private ThinkingProgressTiming? _thinking;
    private DateTime _thinkingStarted;
    private DateTime _lastFrame = DateTime.UtcNow;
    private SurfaceWave.Placement _placement;
    private WriteableBitmap? _waveBitmap;
    private byte[] _wavePixels = [];
    private DateTime? _waveStarted;
    private VoiceGlowMotion _motion = new();
    private IReadOnlyList<string> _glowColors = [];

    private enum Chip
    {
        None,
        Undo,
        History,
        MessageAction,
    }

    private sealed record ProgressMessage(string Text, string? ActionTitle, Action? OnAction);

    public HudWindow()
    {
        InitializeComponent();
        OverlayWindows.KeepFocusElsewhere(this);
        CancelButton.ToolTip = CopiedResultCardState.CloseHint;
        KnowledgeChip.Text = KnowledgePageState.Title;
        IReadOnlyList<double> opacities = WaveformBars.Opacities();
        _bars = new Rectangle[WaveformBars.Count];
        for (int i = 0; i < _bars.Length; i++)
        {
            _bars[i] = new Rectangle
            {
                Width = 3,
                Height = WaveformBars.MinHeight,
                RadiusX = 1.5,
                RadiusY = 1.5,
                Margin = new Thickness(1.5, 0, 1.5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = opacities[i],
            };
            // A resource reference, so the bars follow theme brush changes.
            _bars[i].SetResourceReference(Shape.FillProperty, "OverlayTextBrush");
        }
        WaveformBarsList.ItemsSource = _bars;
        _hideTimer.Tick += OnHideTimerTick;
        _frameTimer.Tick += OnFrame;
        // PlacePill centres on ActualWidth/ActualHeight, so the pill is re-centred whenever its
        // size changes.
        Pill.SizeChanged += (_, _) => PlacePill();

        IAudioSpectrumSource spectrum = AppServices.Shared.Capture;
        spectrum.LevelChanged += level =>
        {
            lock (_levelGate) _level = level;
        };
        spectrum.BandsChanged += bands =>
        {
            lock (_levelGate) _bands = bands;
        };
    }

    /// <summary>Opens History when the 历史 chip of a kept-in-history result is clicked.</summary>
    public Action? ShowHistoryRequested { get; set; }

    /// <summary>No session status is on the capsule (an update notice may replace a progress message).</summary>
    public bool IsFreeForUpdateNotice => _status is null;

    /// <summary>The capsule shows nothing but the idle orb.</summary>
    public bool IsIdleForUpdateOffer => _status is null && _message is null;

    /// <summary>Shows the resting orb whenever nothing else is on the capsule.</summary>
    public void ShowOrb()
    {
        _showOrb = true;
        Render();
    }

    public void ApplyStatus(OverlayStatus? status)
    {
        OverlayStatus? previous = _status;
        _status = status;
        // A live caption belongs only to the recording state.
        if (status?.ShowsWaveform != true)
        {
            _liveCaption = null;
        }
        if (status is not null)
        {
            // A session status always replaces a progress message.
            _message = null;
            // Recording setup runs only on the edge into a waveform status, not on every update
            // while recording.
            if (status.ShowsWaveform && previous?.ShowsWaveform != true)
            {
                BeginRecording(status);
            }
            else if (!status.ShowsWaveform && previous?.ShowsWaveform == true)
            {
                _waveStarted = null;
            }
            if (HudLayoutRules.For(status) == HudLayout.Busy
                && (previous is null || HudLayoutRules.For(previous) != HudLayout.Busy))
            {
                // The recorded length feeds the thinking estimate. A recording that started 3.2 s
                // earlier gives 3200.
                int? recordedMs = _recordingStarted is { } started ? (int)(DateTime.UtcNow - started).TotalMilliseconds : null;
                _thinking = ThinkingProgressTiming.Make(
                    status.Source == OverlaySource.Ask ? ThinkingProgressTiming.TaskKind.Ask : ThinkingProgressTiming.TaskKind.Dictate,
                    recordedMs);
                _thinkingStarted = DateTime.UtcNow;
            }
            // Every status restarts the hide timer. A status without AutoHide stays until it is
            // replaced.
            _hideTimer.Stop();
            if (status.AutoHide)
            {
                // An undo-offering status lasts for the undo window. Others last 2.5 s.
                _hideTimer.Interval = status.OffersUndo ? DictateSession.UndoWindow : AutoHideDelay;
                _hideTimer.Start();
            }
        }
        else if (previous?.OffersUndo == true)
        {
            // Clearing an undo-offering status discards the cancelled round for good. The Undo
            // chip clears _status directly so this does not run.
            AppServices.Shared.Dictation.DiscardCancelledRound();
        }
        Render();
    }

    /// <summary>A live line under the recording pill (live captions, the microphone in use); null clears it.</summary>
    public void ShowLiveCaption(string? caption)
    {
        // A caption is ignored unless the capsule is recording.
        _liveCaption = _status is { ShowsWaveform: true } ? caption : null;
        Render();
    }

    /// <summary>
    /// Puts a one-off message (with an optional action) on the capsule for <paramref name="duration"/>, or until
    /// replaced when it is null. False when a session is using the capsule.
    /// </summary>
    public bool BeginProgressMessage(string message, string? actionTitle, TimeSpan? duration, Action? onAction)
    {
        // Session statuses take priority. A message is refused while one is shown.
        if (_status is not null)
        {
            return false;
        }

        _message = new ProgressMessage(message, actionTitle, onAction);
        _hideTimer.Stop();
        // A null duration keeps the message until it is replaced, dropped with Escape, or
        // displaced by a status.
        if (duration is { } shown)
        {
            _hideTimer.Interval = shown;
            _hideTimer.Start();
        }
        Render();
        return true;
    }

    /// <summary>Escape cancels the session on the capsule, or drops a progress message.</summary>
    public void CancelFromEscape()
    {
        if (_status is { ShowCancel: true, CancelEnabled: true } status)
        {
            CancelSession(status);
            return;
        }
        if (_message is not null)
        {
            _message = null;
            Render();
        }
    }

    private void BeginRecording(OverlayStatus status)
    {
        _recordingStarted = DateTime.UtcNow;
        _waveform.Reset();
        // The mode key selects the glow settings. Ask with a Language counts as "translate".
        string mode = status.Source == OverlaySource.Dictate ? "dictate" : status.Language is not null ? "translate" : "ask";
        CapsuleGlow glow = CapsuleGlow.Current;
        Entitlements? entitlements = AppServices.Shared.Entitlements.Current;
        // Glow needs both the feature gate and the per-mode desktop switch. An empty colour list
        // hides it.
        bool glowOn = FeatureGate.IsOn(FeatureGate.Feature.VoiceFlowGlow, entitlements)
            && (glow.Effects ?? VoiceFlowEffects.Default).DesktopEnabled(mode);
        _glowColors = glowOn ? glow.ColorsFor(mode, ThemeManager.IsDark) : [];
        _motion = glow.Motion.Resolved("desktopCapsule", FeatureGate.IsOn(FeatureGate.Feature.VoiceWaveGlow, entitlements));
        Glow.Motion = _motion;
        Glow.Colors = [.. _glowColors.Select(value => (Color)ColorConverter.ConvertFromString(value)!)];
        Glow.VisualState = VoiceFlowVisualState.Listening;
        Glow.Visibility = (_glowColors.Count > 0).ToVisibility();
        // The surface wave runs only with glow colours and a positive wave strength.
        _waveStarted = _glowColors.Count > 0 && _motion.Wave > 0 ? DateTime.UtcNow : null;
    }

    private void Render()
    {
        OverlayStatus? status = _status;
        ProgressMessage? message = _message;
        // With nothing to show, the window hides and frame ticks stop.
        if (status is null && message is null && !_showOrb)
        {
            _frameTimer.Stop();
            Hide();
            return;
        }

        HudLayout layout = status is null ? HudLayout.Text : HudLayoutRules.For(status);
        string text = status?.Text ?? message?.Text ?? "";
        OrbDot.Visibility = (status is null && message is null).ToVisibility();
        CancelButton.Visibility = (status is not null && HudLayoutRules.ShowCancel(status)).ToVisibility();
        CancelButton.IsEnabled = status?.CancelEnabled ?? false;
        ConfirmButton.Visibility = (status is not null && HudLayoutRules.ShowConfirm(status)).ToVisibility();
        WaveformBarsList.Visibility = (status?.ShowsWaveform ?? false).ToVisibility();
        if (status?.ShowsWaveform != true)
        {
            Glow.Visibility = Visibility.Collapsed;
        }

        // A Busy layout keeps the panel visible even with empty text, so the thinking bar can
        // show.
        TextPanel.Visibility = (text.Length > 0 || layout == HudLayout.Busy).ToVisibility();
        StatusText.Text = text;
        StatusText.MaxWidth = HudTextFit.MaxWidth(layout);
        StatusText.MaxHeight = HudTextFit.MaxHeight(layout);
        StatusText.TextWrapping = HudTextFit.Wraps(layout) ? TextWrapping.Wrap : TextWrapping.NoWrap;
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, status?.IsError == true ? "DangerBrush" : "OverlayTextBrush");
        // The status caption wins unless it is empty or repeats the main text. Otherwise the live
        // caption is used.
        string? caption = status?.Caption is { Length: > 0 } c && c != text ? c : _liveCaption;
        CaptionText.Text = caption ?? "";
        CaptionText.Visibility = (caption is not null).ToVisibility();
        CaptionText.MaxWidth = HudTextFit.MaxWidth(layout);
        DetailText.Text = status?.Detail ?? "";
        DetailText.Visibility = (status?.Detail is not null).ToVisibility();
        DetailText.MaxWidth = HudTextFit.MaxWidth(layout);
        ThinkingBar.Visibility = (layout == HudLayout.Busy && status is not null).ToVisibility();
        KnowledgeChip.Visibility = (status?.ShowKnowledge ?? false).ToVisibility();
        KnowledgeChip.SetResourceReference(TextBlock.ForegroundProperty, status?.UseKnowledge == true ? "OverlayTextBrush" : "OverlayMutedTextBrush");

        // Arm order sets precedence: Undo over History. The message action appears only when there
        // is no status.
        _chip = status switch
        {
            { OffersUndo: true } => Chip.Undo,
            { OffersHistory: true } => Chip.History,
            null when message?.ActionTitle is not null => Chip.MessageAction,
            _ => Chip.None,
        };
        ChipButton.Content = _chip switch
        {
            Chip.Undo => L.T("撤销"),
            Chip.History => ShellState.Title(ShellItem.History),
            Chip.MessageAction => message!.ActionTitle,
            _ => null,
        };
        ChipButton.Visibility = (_chip != Chip.None).ToVisibility();

        // Placement happens only when the window is shown, so it does not move while visible.
        if (!IsVisible)
        {
            Place();
            Show();
        }
        // Resets the frame clock so the first tick's elapsed time excludes the time the window was
        // idle.
        _lastFrame = DateTime.UtcNow;
        if (status is not null && (status.ShowsWaveform || layout == HudLayout.Busy))
        {
            _frameTimer.Start();
        }
        else if (_waveStarted is null)
        {
            _frameTimer.Stop();
        }
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        DateTime now = DateTime.UtcNow;
        // Measured elapsed time, not the timer interval, drives the waveform, so late ticks do not
        // slow it.
        double elapsed = (now - _lastFrame).TotalSeconds;
        _lastFrame = now;
        double level;
        double[]? bands;
        // Copies the pair under the lock, then works outside it.
        lock (_levelGate)
        {
            level = _level;
            bands = _bands;
        }

        if (_status?.ShowsWaveform == true)
        {
            IReadOnlyList<double> heights = _waveform.Push(level, bands, elapsed);
            for (int i = 0; i < _bars.Length && i < heights.Count; i++)
            {
                // A height of 0 gives MinHeight and 1 gives MaxHeight.
                _bars[i].Height = WaveformBars.MinHeight + (WaveformBars.MaxHeight - WaveformBars.MinHeight) * heights[i];
            }
            Glow.Level = level;
        }
        if (_thinking is { } thinking && ThinkingBar.IsVisible)
        {
            // Progress is measured from the moment the layout entered Busy.
            ThinkingBar.Value = thinking.ProgressAt((now - _thinkingStarted).TotalSeconds);
        }
        if (_waveStarted is { } started)
        {
            RenderSurfaceWave((float)(now - started).TotalSeconds);
        }
    }

    private void RenderSurfaceWave(float age)
    {
        SurfaceWave.Area panel = _placement.Panel;
        int pixelWidth = Math.Max(1, (int)(panel.Width * WaveScale));
        int pixelHeight = Math.Max(1, (int)(panel.Height * WaveScale));
        // The bitmap and buffer are reallocated only when the pixel size changes. At 4 bytes per
        // pixel, 160×40 needs 25,600 bytes.
        if (_waveBitmap is null || _waveBitmap.PixelWidth != pixelWidth || _waveBitmap.PixelHeight != pixelHeight)
        {
            _waveBitmap = new WriteableBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32, null);
            _wavePixels = new byte[pixelWidth * pixelHeight * 4];
            WaveImage.Source = _waveBitmap;
        }

        bool drawn = SurfaceWave.Render(_wavePixels, pixelWidth, pixelHeight, WaveScale, panel.Width, panel.Height,
            _placement.OriginX, _placement.OriginY, age, _motion, _glowColors);
        _waveBitmap.WritePixels(new Int32Rect(0, 0, pixelWidth, pixelHeight), _wavePixels, pixelWidth * 4, 0);
        // The wave stops only once nothing was drawn and its age exceeds the motion duration.
        if (!drawn && age > _motion.Duration)
        {
            _waveStarted = null;
        }
    }

    private void Place()
    {
        Rect work = SystemParameters.WorkArea;
        double centerX = work.Left + work.Width / 2;
        // The pill is centred 48 DIPs above the bottom of the work area.
        double centerY = work.Bottom - 48;
        _placement = SurfaceWave.Layout(new SurfaceWave.Area(work.Left, work.Top, work.Width, work.Height), centerX, centerY)
            ?? new SurfaceWave.Placement(new SurfaceWave.Area(centerX - 160, centerY - 40, 320, 80), 160, 40);
        SurfaceWave.Area panel = _placement.Panel;
        Left = panel.Left;
        Top = panel.Top;
        Width = panel.Width;
        Height = panel.Height;
        PlacePill();
    }

    private void PlacePill()
    {
        Canvas.SetLeft(Pill, _placement.OriginX - Pill.ActualWidth / 2);
        Canvas.SetTop(Pill, _placement.OriginY - Pill.ActualHeight / 2);
    }

    private void OnHideTimerTick(object? sender, EventArgs e)
    {
        _hideTimer.Stop();
        // Auto-hide goes through ApplyStatus(null), so an expired undo window discards the
        // cancelled round.
        if (_status is { AutoHide: true })
        {
            ApplyStatus(null);
            return;
        }
        if (_message is not null)
        {
            _message = null;
            Render();
        }
    }

    private static void CancelSession(OverlayStatus status)
    {
        AppServices services = AppServices.Shared;
        if (status.Source == OverlaySource.Dictate)
        {
            services.Dictation.CancelByUser();
        }
        else
        {
            services.Ask.Cancel();
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        if (_status is { } status)
        {
            CancelSession(status);
        }
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        AppServices services = AppServices.Shared;
        if (_status?.Source == OverlaySource.Dictate)
        {
            services.Dictation.OnHotkey();
        }
        else if (_status is not null)
        {
            // Confirm repeats the current ask action, or plain Ask when none is set.
            services.Ask.OnHotkey(services.Ask.State.Action ?? HotkeyAction.Ask);
        }
    }

    private void OnChipClick(object sender, RoutedEventArgs e)
    {
        switch (_chip)
        {
            case Chip.Undo:
                // Clears the status without ApplyStatus, so the round being undone is not
                // discarded first.
                _status = null;
                Render();
                Task undo = AppServices.Shared.Dictation.UndoCancelAsync(default);
                // The continuation observes a failed undo's exception so it is not left
                // unobserved.
                undo.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
                return;
            case Chip.History:
                _status = null;
                Render();
                ShowHistoryRequested?.Invoke();
                return;
            case Chip.MessageAction:
                // The action is read before the message is cleared and runs after Render, so it
                // may post a new message.
                Action? action = _message?.OnAction;
                _message = null;
                Render();
                action?.Invoke();
                return;
        }
    }
}
