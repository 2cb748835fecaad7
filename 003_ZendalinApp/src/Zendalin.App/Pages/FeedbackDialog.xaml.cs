/*
 * Composes and sends one feedback report from a window whose state lives in a single draft object.
 * Event handlers change that draft and then call RefreshState, which derives submit enablement,
 * hints, placeholder and panel visibility, and/or RenderRecord, which rebuilds the attached
 * record's text, diff, playback and tag controls. Opening the dialog with a record fixes it in
 * report-only mode, which hides the kind choice and detach controls; otherwise a record can be
 * picked from history. Slow work (loading history, decoding audio, preparing images, building the
 * request body) runs on worker threads, and every await is followed by a check that the window has
 * not closed. Submitting builds the body together with the diagnostics list shown in the dialog
 * and closes the window with a true result once the backend reports it sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Windows.Input;
using Zendalin.Core.Feedback;
using Zendalin.Core.Ask;
using Zendalin.Core.Dictate;
using Zendalin.Core.History;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Pages;
using Zendalin.Platform;

namespace Zendalin.App.Pages;

/// <summary>The feedback dialog: a kind choice on top, an optional attached record (with its
/// recording, a typed correction and tags) and a shared draft area below — description,
/// images, contact, and the diagnostics that are sent along.</summary>
public partial class FeedbackDialog : Window
{
    /// <summary>
    /// Holds everything the user has entered (kind, text, attached record, correction, tags,
    /// images, contact, flags); the visible controls are re-derived from it rather than read back.
    /// </summary>
    private readonly FeedbackDraft _draft = new();
    private readonly AppServices _services;
    /// <summary>
    /// Built once in the constructor, so the rows shown in the diagnostics grid are the same rows
    /// passed to RequestBody at submit time.
    /// </summary>
    private readonly IReadOnlyList<KeyValuePair<string, string>> _diagnostics;
    /// <summary>
    /// True across OnSubmit's awaits; RefreshState keeps the submit button disabled while it is set
    /// and OnSubmit returns early if it is re-entered.
    /// </summary>
    private bool _isSubmitting;
    /// <summary>
    /// Fixed for the window's lifetime: true only when the dialog was created with a record.
    /// </summary>
    private readonly bool _reportOnly;
    /// <summary>
    /// Whether the correction editor is open; RenderRecord shows either the editor or the
    /// start-correction button based on it.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Non-null only while a recording is loaded for playback; RenderRecord picks the play/pause
    /// label from it and StopPlayback disposes and clears it.
    /// </summary>
    private SoundPlayer? _player;
    /// <summary>
    /// Set by onClosed; async handlers test it after each await so they stop instead of updating a
    /// closed window.
    /// </summary>
    private bool _closed;

    private FeedbackDialog(AppServices services, Window owner, FeedbackRecord? record)
    {
        InitializeComponent();
        Owner = owner;
        _services = services;
        _reportOnly = record != null;
        // The record must be attached before RenderRecord and RefreshState run, since both read
        // _draft.Record.
        _draft.Attach(record);
        if (_reportOnly)
        {
            Title = L.T("反馈问题");
            KindPanelBorder.Visibility = Visibility.Collapsed;
            NewRecordPanel.Visibility = Visibility.Collapsed;
            OpenFeedbackPageButton.Visibility = Visibility.Collapsed;
            DetachRecordButton.Visibility = Visibility.Collapsed;
        }
        GeneralKindRadio.Content = FeedbackKinds.Title(FeedbackKind.Other);
        BugKindRadio.Content = FeedbackKinds.Title(FeedbackKind.Bug);
        SuggestionKindRadio.Content = FeedbackKinds.Title(FeedbackKind.Idea);
        BugKindRadio.IsChecked = true;
        // Diagnostics are gathered before RefreshDiagnostics, which renders exactly this list.
        _diagnostics = BuildDiagnostics();
        RefreshDiagnostics();
        RenderRecord();
        RefreshState();
        // Focus is deferred to Loaded because the text box cannot take focus before the window is
        // shown.
        Loaded += (_, _) => DescriptionTextBox.Focus();
        Closed += onClosed;
    }

    /// <summary>
    /// Passing a record opens the dialog in report-only mode with that record attached; without one
    /// the user chooses a kind and may attach history.
    /// </summary>
    internal static FeedbackDialog Create(AppServices h, Window owner, FeedbackRecord? record = null) => new FeedbackDialog(h, owner, record);

    void OnKindChanged(object sender, RoutedEventArgs e)
    {
        // Any sender other than the bug or suggestion radio maps to Other.
        _draft.Kind = ReferenceEquals(sender, BugKindRadio) ? FeedbackKind.Bug : ReferenceEquals(sender, SuggestionKindRadio) ? FeedbackKind.Idea : FeedbackKind.Other;
        // Only bug reports carry a record, so picking another kind drops the record while keeping
        // the typed description.
        if (_draft.Kind != FeedbackKind.Bug && _draft.Record != null)
        {
            ClearReference();
        }
        RefreshState();
    }

    void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        _draft.Text = DescriptionTextBox.Text;
        // Any edit hides a previous submit error, since the draft it referred to has changed.
        HideValidation();
        RefreshState();
    }

    private void RefreshState()
    {
        var reference = _draft.Record;
        // Without a record the placeholder follows the kind; with one it depends on whether that
        // record failed.
        PlaceholderText.Text = reference == null
            ? FeedbackKinds.Placeholder(_draft.Kind)
            : reference.Failed ? L.T("比如：当时在哪里、连的什么网络") : L.T("比如：这个名字每次都写错");
        // Acts as a watermark: visible only while the description box is empty.
        PlaceholderText.Visibility = DescriptionTextBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SubmitButton.IsEnabled = _draft.CanSubmit && !_isSubmitting;
        AddImageButton.Visibility = _draft.CanAddImage ? Visibility.Visible : Visibility.Collapsed;

        RecordDetailsPanel.Visibility = reference == null ? Visibility.Collapsed : Visibility.Visible;
        GeneralHintPanel.Visibility = reference == null && !_reportOnly && _draft.Kind == FeedbackKind.Bug
            ? Visibility.Visible
            : Visibility.Collapsed;
        RecordHintText.Visibility = reference == null ? Visibility.Collapsed : Visibility.Visible;
        // The description box shrinks from 180 to 90 when a record is shown, to make room for the
        // record details above it.
        DescriptionTextBox.Height = reference == null ? 180 : 90;

        AudioPanel.Visibility = reference?.AudioPath == null ? Visibility.Collapsed : Visibility.Visible;
        PrivacyNoticeText.Visibility = reference == null ? Visibility.Collapsed : Visibility.Visible;
        // The notice mentions the recording only when the record has audio and the user left audio
        // included.
        PrivacyNoticeText.Text = reference?.AudioPath != null && _draft.IncludeAudio
            ? L.T("提交后，这条记录的文字和录音会发给 Zendalin 团队，只用来查这个问题；处理完后录音会删除。")
            : L.T("提交后，这条记录的文字会发给 Zendalin 团队，只用来查这个问题。");
    }

    /// <summary>The attached record: its summary line, its text (with the typed correction
    /// shown as a diff), the playback and correction controls, and the optional tags.</summary>
    private void RenderRecord()
    {
        var reference = _draft.Record;
        if (reference == null)
        {
            return;
        }
        var summary = new List<string>();
        // The time appears only when the record has one, giving e.g. "time · kind title";
        // otherwise the summary is just the kind title.
        if (reference.AtMs is { } atMs)
        {
            summary.Add(DateTimeOffset.FromUnixTimeMilliseconds(atMs).ToLocalTime()
                .ToString(L.T("M月d日 HH:mm"), CultureInfo.CurrentCulture));
        }
        summary.Add(FeedbackRecord.Title(reference.Kind));
        RecordSummaryText.Text = string.Join(" · ", summary);
        RecordInputText.Text = reference.Input ?? "";
        // The original input line is hidden for failed records and when there is no input.
        RecordInputText.Visibility = !reference.Failed && !string.IsNullOrEmpty(reference.Input)
            ? Visibility.Visible
            : Visibility.Collapsed;

        RecordTextBlock.Inlines.Clear();
        if (reference.Failed)
        {
            // A failed record shows only its text in the danger colour; no correction diff is
            // drawn for it.
            RecordTextBlock.Inlines.Add(new Run(L.T(reference.Text)) { Foreground = (Brush)FindResource("DangerBrush") });
        }
        else
        {
            var correction = _draft.EffectiveCorrection;
            if (correction != null)
            {
                // The correction is shown against the record text as four consecutive runs:
                // unchanged prefix, removed part struck through in red, added part in green,
                // unchanged suffix.
                var (prefix, removed, added, suffix) = FeedbackDraft.Diff(reference.Text, correction);
                RecordTextBlock.Inlines.Add(new Run(prefix));
                // Empty removed or added parts add no run, so a pure insertion shows only green
                // text between prefix and suffix.
                if (removed.Length > 0)
                {
                    RecordTextBlock.Inlines.Add(new Run(removed)
                    {
                        Foreground = (Brush)FindResource("DangerBrush"),
                        TextDecorations = TextDecorations.Strikethrough,
                    });
                }
                if (added.Length > 0)
                {
                    RecordTextBlock.Inlines.Add(new Run(added)
                    {
                        Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50)),
                        Background = new SolidColorBrush(Color.FromArgb(36, 46, 125, 50)),
                    });
                }
                RecordTextBlock.Inlines.Add(new Run(suffix));
            }
            else
            {
                RecordTextBlock.Inlines.Add(new Run(reference.Text));
            }
        }

        PlayAudioButton.Visibility = reference.AudioPath == null ? Visibility.Collapsed : Visibility.Visible;
        PlayAudioButton.Content = _player == null ? L.T("播放录音") : L.T("暂停");
        CorrectionPanel.Visibility = _editing ? Visibility.Visible : Visibility.Collapsed;
        // The start-correction button appears only when the record allows a correction and the
        // editor is not already open.
        StartCorrectionButton.Visibility = reference.AllowsCorrection && !_editing ? Visibility.Visible : Visibility.Collapsed;
        CorrectedLabel.Visibility = _draft.EffectiveCorrection == null ? Visibility.Collapsed : Visibility.Visible;

        // Tag buttons are rebuilt on every render, so each one's selected look is re-read from
        // _draft.Tags.
        var options = FeedbackRecordTags.Options(reference);
        TagsPanel.Visibility = options.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        TagsWrapPanel.Children.Clear();
        foreach (var tag in options)
        {
            TagsWrapPanel.Children.Add(ChoiceButton(tag));
        }
    }

    /// <summary>
    /// Builds a rounded pill button whose template replaces the default chrome; a selected tag
    /// swaps to a dark fill with card-coloured text. A click toggles the tag in the draft and
    /// re-renders the record, which replaces this button with a fresh one in the new state.
    /// </summary>
    private Button ChoiceButton(FeedbackRecordTag tag)
    {
        var selected = _draft.Tags.Contains(tag);
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
        border.SetValue(Border.PaddingProperty, new Thickness(12, 5, 12, 5));
        border.SetValue(Border.BackgroundProperty, selected
            ? FindResource("PrimaryTextBrush")
            : FindResource("SubtleFillBrush"));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        border.AppendChild(presenter);
        template.VisualTree = border;

        var button = new Button
        {
            Content = new TextBlock
            {
                Text = FeedbackRecordTags.Title(tag),
                FontSize = 13,
                Foreground = (Brush)(selected ? FindResource("CardBrush") : FindResource("PrimaryTextBrush")),
            },
            Template = template,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 0, 8, 8),
        };
        // The content is a TextBlock, so the accessible name is set explicitly to the tag title.
        AutomationProperties.SetName(button, FeedbackRecordTags.Title(tag));
        button.Click += (_, _) => { _draft.Toggle(tag); RenderRecord(); };
        return button;
    }

    void OnEdit(object sender, RoutedEventArgs e)
    {
        var reference = _draft.Record;
        if (reference == null)
        {
            return;
        }
        _editing = true;
        // The editor opens on the existing correction if there is one, otherwise on the record's
        // own text, with the caret at the end.
        CorrectionTextBox.Text = _draft.Corrected ?? reference.Text;
        RenderRecord();
        CorrectionTextBox.Focus();
        CorrectionTextBox.CaretIndex = CorrectionTextBox.Text.Length;
    }

    void OnEditChanged(object sender, TextChangedEventArgs e)
    {
        var reference = _draft.Record;
        if (reference == null)
        {
            return;
        }
        // Unchanged text is "no correction", not a correction equal to what the person
        // already wrote as their request.
        _draft.Corrected = CorrectionTextBox.Text == reference.Text ? null : CorrectionTextBox.Text;
        // The reset button is only useful while the editor text differs from the record text.
        ResetCorrectionButton.Visibility = CorrectionTextBox.Text == reference.Text ? Visibility.Collapsed : Visibility.Visible;
    }

    void OnRevert(object sender, RoutedEventArgs e)
    {
        var reference = _draft.Record;
        if (reference != null)
        {
            // Only the editor text is restored here; the draft's correction is updated by the
            // editor's text-changed handling.
            CorrectionTextBox.Text = reference.Text;
        }
    }

    void OnDone(object sender, RoutedEventArgs e)
    {
        // Closing the editor keeps the correction; the re-render then shows it as a diff.
        _editing = false;
        RenderRecord();
    }

    void OnIncludeAudioChanged(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so the indeterminate state counts as unchecked.
        _draft.IncludeAudio = IncludeAudioCheckBox.IsChecked == true;
        RefreshState();
    }

    void OnDetachRecordClick(object sender, RoutedEventArgs e)
    {
        ClearReference();
        RefreshState();
    }

    /// <summary>Back to a general report, but keep what's already been written.</summary>
    private void ClearReference()
    {
        // Playback and the editor belong to the record being dropped, so both end before
        // detaching; callers refresh the state afterwards.
        StopPlayback();
        _editing = false;
        _draft.Attach(null);
    }

    private void AttachHistory(FeedbackRecord record)
    {
        StopPlayback();
        _editing = false;
        _draft.Attach(record);
        // A newly attached record starts with its audio included and forces the kind to Bug, the
        // only kind that carries a record.
        IncludeAudioCheckBox.IsChecked = true;
        BugKindRadio.IsChecked = true;
        RenderRecord();
        RefreshState();
    }

    /// <summary>Pick one from this person's own recent history via `附上一条历史记录`.</summary>
    async void OnPickHistory(object sender, RoutedEventArgs e)
    {
        // Loads the newest 50 history entries on a worker thread; a load error is treated as an
        // empty history, which shows the empty message instead of a list.
        IReadOnlyList<InteractionLog> logs;
        try
        {
            logs = await Task.Run(() => _services.History.Load()
                .OrderByDescending(h => h.CreatedAt)
                .Take(50)
                .ToList());
        }
        catch (Exception)
        {
            logs = Array.Empty<InteractionLog>();
        }
        if (_closed)
        {
            return;
        }

        var list = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
        };
        var muted = (Brush)FindResource("MutedTextBrush");
        foreach (var log in logs)
        {
            var when = DateTimeOffset.FromUnixTimeMilliseconds(log.CreatedAt).ToLocalTime()
                .ToString(L.T("M月d日 HH:mm"), CultureInfo.CurrentCulture);
            // A translation label takes precedence; otherwise any non-dictation entry gets the
            // other label, and a failed label can be appended to either.
            if (log.IsTranslation) { when += " · " + L.T("翻译"); }
            else if (log.Kind != InteractionKind.Dictation) { when += " · " + L.T("说说"); }
            if (log.IsFailed) { when += " · " + L.T("失败"); }
            var row = new StackPanel { Margin = new Thickness(4, 6, 4, 6) };
            row.Children.Add(new TextBlock { Text = when, FontSize = 12, Foreground = muted });
            row.Children.Add(new TextBlock
            {
                Text = HistoryPageState.BestText(log),
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 60,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
            });
            // The log travels in Tag so choose can recover it from the selected item.
            list.Items.Add(new ListBoxItem { Content = row, Tag = log });
        }

        InteractionLog? chosen = null;
        var window = new Window
        {
            Title = L.T("附上一条历史记录"),
            Owner = this,
            Width = 480,
            Height = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Style = (Style)FindResource("DialogWindowStyle"),
            Content = list.Items.Count > 0 ? list : new TextBlock
            {
                Text = L.T("还没有历史记录"),
                Foreground = muted,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
        };
        void choose()
        {
            // Only a selected log item closes the picker, so a click that selects nothing leaves
            // it open.
            if (list.SelectedItem is ListBoxItem { Tag: InteractionLog log })
            {
                chosen = log;
                window.Close();
            }
        }
        list.PreviewMouseLeftButtonUp += (_, _) => choose();
        list.KeyDown += (_, args) => { if (args.Key == Key.Enter) { choose(); } };
        // ShowDialog blocks until the picker closes; chosen is non-null only if choose ran.
        window.ShowDialog();
        if (chosen != null && !_closed)
        {
            // The record pairs the chosen log with the resolved path of its recording file.
            AttachHistory(FeedbackRecord.From(chosen, _services.History.RecordingPath(chosen.AudioFileName)));
        }
    }

    async void OnPlayback(object sender, RoutedEventArgs e)
    {
        // A second press while a player exists stops playback instead of starting another.
        if (_player != null)
        {
            StopPlayback();
            RenderRecord();
            return;
        }
        var path = _draft.Record?.AudioPath;
        if (path == null)
        {
            return;
        }
        byte[] wav;
        try
        {
            // The stored recording is read and converted to WAV bytes off the UI thread, since
            // SoundPlayer plays WAV data.
            wav = await Task.Run(() => HistoryRecordingExport.ToWav(File.ReadAllBytes(path)));
        }
        catch (Exception)
        {
            // Unreadable — the button is already back to "播放录音".
            return;
        }
        if (_closed)
        {
            return;
        }
        _player = new SoundPlayer(new MemoryStream(wav));
        // If playback cannot start, the player is discarded so the button returns to its play
        // label.
        try { _player.Play(); } catch (Exception) { StopPlayback(); }
        RenderRecord();
    }

    /// <summary>
    /// Stop errors are swallowed so that disposal and clearing always happen; with no player both
    /// calls do nothing.
    /// </summary>
    private void StopPlayback()
    {
        try
        {
            _player?.Stop();
        }
        catch (Exception)
        {
        }
        _player?.Dispose();
        _player = null;
    }

    void OnImageAdded(object sender, RoutedEventArgs e)
    {
        // Several images can be picked at once; AttachImagesAsync drops any beyond the draft's
        // limit.
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = L.T("图片") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.heic;*.webp",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        _ = AttachImagesAsync(dialog.FileNames);
    }

    void OnImageDragOver(object sender, DragEventArgs e)
    {
        // Dropping is offered only for file lists and only while the draft can still take another
        // image.
        e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) && _draft.CanAddImage
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    void OnImageDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths)
        {
            _ = AttachImagesAsync(paths);
        }
    }

    /// <summary>
    /// Prepares each image on a worker thread and adds the encoded JPEG and its thumbnail together,
    /// keeping thumbnails and _draft.Images in the same order. The loop stops once the draft is
    /// full, and CanAddImage is checked again after the await because another attach may have
    /// filled it meanwhile.
    /// </summary>
    private async Task AttachImagesAsync(IEnumerable<string> paths)
    {
        HideValidation();
        foreach (var path in paths)
        {
            if (!_draft.CanAddImage)
            {
                break;
            }
            var image = await Task.Run(() => ImagePreparer.CreatePrepared(path));
            // Files that cannot be prepared come back null and are skipped without an error.
            if (image == null || !_draft.CanAddImage)
            {
                continue;
            }
            _draft.Images.Add(image.Value.Jpeg);
            AddThumbnail(image.Value.Thumbnail);
        }
        RefreshState();
    }

    private void AddThumbnail(BitmapSource thumbnail)
    {
        const int size = 72;
        var image = new System.Windows.Controls.Image
        {
            Source = thumbnail,
            Stretch = Stretch.UniformToFill,
            Width = size,
            Height = size,
        };
        var clip = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(10), Child = image, ClipToBounds = true };
        // The rounded clip geometry trims the image's corners to the same radius of 10 as the
        // border.
        clip.Clip = new RectangleGeometry(new Rect(0, 0, size, size), 10, 10);

        var remove = new Button
        {
            Content = new TextBlock
            {
                Text = "\uE711",
                FontFamily = (FontFamily)FindResource("IconFont"),
                FontSize = 10,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
            Width = 20,
            Height = 20,
            Margin = new Thickness(0, 4, 4, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = L.T("删除"),
            Template = CircleTemplate(),
        };
        AutomationProperties.SetName(remove, L.T("删除"));

        var container = new Grid
        {
            Width = size,
            Height = size,
            Margin = new Thickness(0, 0, 10, 0),
        };
        container.Children.Add(clip);
        container.Children.Add(remove);
        remove.Click += (_, _) =>
        {
            // The container's current position is used as the image index, not a captured one,
            // because earlier removals shift later thumbnails left.
            var index = ImagesWrapPanel.Children.IndexOf(container);
            if (index < 0 || index >= _draft.Images.Count)
            {
                return;
            }
            _draft.Images.RemoveAt(index);
            ImagesWrapPanel.Children.Remove(container);
            RefreshState();
        };
        // Inserting just before the add button keeps thumbnails in the order added, with the add
        // button last.
        ImagesWrapPanel.Children.Insert(ImagesWrapPanel.Children.IndexOf(AddImageButton), container);
    }

    /// <summary>
    /// On the 20 by 20 remove button a corner radius of 10 makes a circle, filled black at alpha
    /// 140 of 255 with the content centred.
    /// </summary>
    private static ControlTemplate CircleTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        return template;
    }

    void OnDiagnosticsChanged(object sender, RoutedEventArgs e)
    {
        _draft.IncludeDiagnostics = IncludeDiagnosticsCheckBox.IsChecked == true;
        // The expand toggle is offered only while diagnostics are included; unchecking also
        // collapses the list.
        DiagnosticsToggleButton.Visibility = _draft.IncludeDiagnostics ? Visibility.Visible : Visibility.Collapsed;
        if (!_draft.IncludeDiagnostics)
        {
            SetDiagnosticsExpanded(false);
        }
    }

    void OnDiagToggle(object sender, RoutedEventArgs e)
    {
        SetDiagnosticsExpanded(DiagnosticsGrid.Visibility != Visibility.Visible);
    }

    private void SetDiagnosticsExpanded(bool expanded)
    {
        DiagnosticsGrid.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        // The chevron glyph is found by name in the toggle's template; if it is absent only the
        // grid's visibility changes.
        if (DiagnosticsToggleButton.Template.FindName("Chevron", DiagnosticsToggleButton) is TextBlock chevron)
        {
            chevron.Text = expanded ? "\uE70D" : "\uE76C";
        }
    }

    /// <summary>The list as it will actually be sent, two columns, read-only.</summary>
    private void RefreshDiagnostics()
    {
        DiagnosticsGrid.Children.Clear();
        DiagnosticsGrid.RowDefinitions.Clear();
        var valueBrush = (Brush)FindResource("MutedTextBrush");
        for (var i = 0; i < _diagnostics.Count; i++)
        {
            DiagnosticsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var key = new TextBlock
            {
                Text = _diagnostics[i].Key,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Foreground = valueBrush,
                Margin = new Thickness(0, 1, 18, 1),
            };
            var value = new TextBlock
            {
                Text = _diagnostics[i].Value,
                FontSize = 12,
                Margin = new Thickness(0, 1, 0, 1),
                TextWrapping = TextWrapping.Wrap,
            };
            System.Windows.Controls.Grid.SetRow(key, i);
            System.Windows.Controls.Grid.SetRow(value, i);
            System.Windows.Controls.Grid.SetColumn(value, 1);
            DiagnosticsGrid.Children.Add(key);
            DiagnosticsGrid.Children.Add(value);
        }
    }

    private IReadOnlyList<KeyValuePair<string, string>> BuildDiagnostics()
    {
        // Stays 0 if enumeration throws.
        var inputDeviceCount = 0;
        try
        {
            inputDeviceCount = WaveInAudioCapture.EnumerateDeviceNames().Count;
        }
        catch (Exception)
        {
            // A broken driver stack is itself useful diagnostics — report 0 rather
            // than failing the dialog over it.
        }
        // The tier becomes null when unknown, otherwise true only for "pro".
        var tier = _services.Entitlements.Quota?.Tier;
        var rows = FeedbackDiagnostics.Build(
            VersionInfo.VersionOnly, VersionInfo.Build,
            RuntimeInformation.OSDescription.Trim(), ReadPchProductName(),
            L.LanguageTag, inputDeviceCount, ReadDisplay(),
            tier == null ? null : tier == "pro");
        var hotkeys = _services.Hotkeys;
        var list = rows.ToList();
        // The extra rows are appended after the shared ones; timestamps use the round-trip "O"
        // format.
        list.Add(new("diagnosticsCapturedAt", DateTimeOffset.UtcNow.ToString("O")));
        if (System.Windows.Application.Current is App app)
        {
            list.Add(new("launchMode", app.BackgroundLaunch ? "background" : "foreground"));
        }
        var failure = hotkeys.LastHookFailure;
        // The hook failure row appears only when a failure was recorded.
        if (failure != null) { list.Add(new("hotkeyHookFailure", failure)); }
        list.Add(new("hotkeyHookInstalled", hotkeys.IsHookInstalled ? "yes" : "no"));
        list.Add(new("hotkeyGesture", hotkeys.Gesture.ToString()));
        list.Add(new("dictateStage", _services.Dictation.StageWithoutLock.ToString()));
        list.Add(new("askStage", _services.Ask.StageWithoutLock.ToString()));
        if (hotkeys.LastShortcutAt is { } shortcutAt)
        {
            list.Add(new("lastShortcutAt", shortcutAt.ToString("O")));
        }
        return list;
    }

    /// <summary>The primary display's size in physical pixels — `SystemParameters` reports it
    /// in DIPs, so it is scaled by the owner window's DPI.</summary>
    private string ReadDisplay()
    {
        var dpiScale = VisualTreeHelper.GetDpi(Owner ?? this).DpiScaleX;
        var pixelWidth = (int)Math.Round(SystemParameters.PrimaryScreenWidth * dpiScale);
        var pixelHeight = (int)Math.Round(SystemParameters.PrimaryScreenHeight * dpiScale);
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{pixelWidth}x{pixelHeight}@{dpiScale:0.##}");
    }

    private static string? ReadPchProductName()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            var manufacturer = (key?.GetValue("SystemManufacturer") as string)?.Trim();
            var product = (key?.GetValue("SystemProductName") as string)?.Trim();
            // Joins the non-blank manufacturer and product with a space; if both are missing, or
            // the registry read throws, the result is null.
            var joined = string.Join(' ', new[] { manufacturer, product }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
            return joined.Length == 0 ? null : joined;
        }
        catch (Exception)
        {
            return null;
        }
    }

    async void OnSubmit(object sender, RoutedEventArgs e)
    {
        if (!_draft.CanSubmit || _isSubmitting)
        {
            return;
        }
        // Contact is read only at submit time rather than on each edit.
        _draft.Contact = ContactTextBox.Text;
        _isSubmitting = true;
        StopPlayback();
        HideValidation();
        RefreshState();
        // Off the dispatcher: the recording is read and the request body built on a worker thread.
        var audioPath = _draft.IncludeAudio ? _draft.Record?.AudioPath : null;
        var body = await Task.Run(() =>
        {
            byte[]? audio = null;
            try
            {
                // Recordings over 4 MiB (4,194,304 bytes), or ones that cannot be read, are left
                // out and the report goes without audio.
                if (audioPath != null && new FileInfo(audioPath).Length <= 4 * 1024 * 1024)
                {
                    audio = File.ReadAllBytes(audioPath);
                }
            }
            catch (Exception)
            {
                audio = null;
            }
            return _draft.RequestBody(_diagnostics, audio);
        });
        var result = await _services.Backend.SubmitFeedbackAsync(body);
        // Cleared before the closed check so the flag never stays set after the request finishes.
        _isSubmitting = false;
        if (_closed)
        {
            return;
        }
        if (result.Outcome == FeedbackSubmitOutcome.Sent)
        {
            // Setting DialogResult to true closes the dialog and reports success to the caller.
            DialogResult = true;
            return;
        }
        // On failure the dialog stays open with the backend's message, and RefreshState re-enables
        // submit for a retry.
        ErrorText.Text = result.UserMessage;
        ErrorText.Visibility = Visibility.Visible;
        RefreshState();
    }

    void OnOpenFeedbackPage(object sender, RoutedEventArgs e)
    {
        CopyAndOpenFeedbackLink(_services);
        CopiedHintText.Text = L.T("已复制版本信息，反馈时粘贴一下更方便");
    }

    private void onClosed(object? sender, EventArgs e)
    {
        // Marks the window closed for pending async work and releases any playing audio.
        _closed = true;
        StopPlayback();
    }

    private void HideValidation()
    {
        ErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Copies version and device details to the clipboard, then opens the feedback link through the
    /// shell. A clipboard failure is ignored so the link still opens; the return value is true only
    /// if launching succeeded, and missing build or product values fall back to "?" and "PC".
    /// </summary>
    internal static bool CopyAndOpenFeedbackLink(AppServices h)
    {
        try
        {
            var info =
                FeedbackLink.Diagnostics(VersionInfo.VersionOnly, VersionInfo.Build ?? "?", ReadPchProductName() ?? "PC", RuntimeInformation.OSDescription.Trim());
            Clipboard.SetText(info);
        }
        catch (Exception)
        {
        }
        try
        {
            Process.Start(new ProcessStartInfo { FileName = FeedbackLink.Url(h.RemoteConfig.Current?.Json), UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
