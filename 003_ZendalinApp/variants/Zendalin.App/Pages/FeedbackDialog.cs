/*
 * Runs a window where the user composes feedback: they pick a kind, type a message, attach images,
 * optionally include diagnostics, and send it to the backend. A single FeedbackDraft holds the
 * input. Each handler updates it and calls Refresh, which works out the placeholder, the submit
 * state and the add-image button from the draft. Attached images go into the draft's Images list
 * in the same order as their thumbnails in ImagesPanel, so a thumbnail can be removed by its
 * position. Diagnostics are collected once for display and again when sending. A successful send
 * closes the window with DialogResult true; a failure shows the backend's message.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Zendalin.Core.Feedback;
using Zendalin.Core.I18n;
using Zendalin.Net;
using Zendalin.Platform;
using AppBuildInfo = Zendalin.App.AppBuildInfo;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ImagePreparer = Zendalin.App.ImagePreparer;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using PixelFormat = System.Windows.Media.PixelFormat;
using Point = System.Windows.Point;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using Screen = System.Windows.Forms.Screen;
using Stretch = System.Windows.Media.Stretch;
using UserControl = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Zendalin.App.Pages;

public partial class FeedbackDialog : Window
{
    private readonly AppServices _services;

    /// <summary>
    /// Holds the kind, text, images, contact and diagnostics choice, and decides CanSubmit and
    /// CanAddImage for the controls.
    /// </summary>
    private readonly FeedbackDraft _draft = new();

    /// <summary>
    /// Key/value rows shown in DiagnosticsGrid and sent with the request; they are collected again
    /// at submit, but the grid keeps the rows built at construction.
    /// </summary>
    private IReadOnlyList<KeyValuePair<string, string>> _info;

    /// <summary>
    /// _submitting blocks a second send and disables the button while the request runs; _closed
    /// lets the code after the await see that the window has already closed.
    /// </summary>
    private bool _submitting, _closed;

    private FeedbackDialog(AppServices services, Window owner)
    {
        InitializeComponent();
        // Owner must be set before CollectInfo, because Displays reads the owner's DPI.
        Owner = owner;
        _services = services;
        GeneralRadio.Content = FeedbackKinds.Title(FeedbackKind.Feedback);
        BugRadio.Content = FeedbackKinds.Title(FeedbackKind.Bug);
        SuggestionRadio.Content = FeedbackKinds.Title(FeedbackKind.Chat);
        GeneralRadio.IsChecked = true;
        // Must run before BuildInfo, which renders these rows.
        _info = CollectInfo();
        BuildInfo();
        Refresh();
        // MessageBox here is the dialog's named text input, not the alias, since Focus and Text
        // are used on it.
        Loaded += (_, _) => MessageBox.Focus();
        Closed += (_, _) => _closed = true;
    }

    internal static FeedbackDialog Open(AppServices services, Window owner)
    {
        return new FeedbackDialog(services, owner);
    }

    private void Kind_Click(object sender, RoutedEventArgs e)
    {
        // Any sender other than BugRadio or SuggestionRadio counts as Feedback; SuggestionRadio
        // maps to Chat.
        _draft.Kind = sender == BugRadio ? FeedbackKind.Bug : sender == SuggestionRadio ? FeedbackKind.Chat : FeedbackKind.Feedback;
        Refresh();
    }

    private void Draft_Changed(object sender, TextChangedEventArgs e)
    {
        _draft.Text = MessageBox.Text;
        // An error from a failed send is hidden as soon as the user edits the text.
        HideError();
        Refresh();
    }

    private void Refresh()
    {
        PlaceholderText.Text = FeedbackKinds.Placeholder(_draft.Kind);
        // The placeholder follows the text box itself and shows only while it is empty.
        PlaceholderText.Visibility = MessageBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The button stays disabled while a request is in flight, even if the draft is valid.
        SubmitButton.IsEnabled = _draft.CanSubmit && !_submitting;
        AddImageButton.Visibility = _draft.CanAddImage ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddImage_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() { Multiselect = true, Filter = Localizer.T("图片") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.heic;*.webp" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // Runs without awaiting, so the dialog stays responsive while files are decoded.
        _ = Attach(dialog.FileNames);
    }

    private void ImageWell_DragOver(object sender, DragEventArgs e)
    {
        // A copy effect is offered only for file drops while the draft can still take images;
        // Handled keeps this effect from being overridden.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && _draft.CanAddImage ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void ImageWell_Drop(object sender, DragEventArgs e)
    {
        // Drops that carry no file list are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            _ = Attach(paths);
        }
    }

    /// Reads and re-encodes (off the UI thread); extras the cap cannot take are dropped, a file that cannot decode is skipped.
    async Task Attach(IEnumerable<string> paths)
    {
        HideError();
        foreach (string path in paths)
        {
            // Stops before decoding more files once the draft is full.
            if (!_draft.CanAddImage)
            {
                break;
            }
            ImagePreparer.PreparedImage? image = await Task.Run(() => ImagePreparer.PrepareUpload(path));
            // The cap is checked again after the await, because another Attach started by a second
            // drop can fill the draft meanwhile; a null result means the file could not be
            // prepared.
            if (image == null || !_draft.CanAddImage)
            {
                continue;
            }
            // The image and its thumbnail are added together, which keeps list index and panel
            // position aligned.
            _draft.Images.Add(image.Value.Jpeg);
            AddThumbnail(image.Value.Thumbnail);
        }
        Refresh();
    }

    void AddThumbnail(BitmapSource thumbnail)
    {
        Image picture = new() { Source = thumbnail, Stretch = Stretch.UniformToFill, Width = 72, Height = 72 };
        Border clip = new() { Width = 72, Height = 72, CornerRadius = new CornerRadius(10), Child = picture, ClipToBounds = true };
        // A Border's CornerRadius does not clip its child and ClipToBounds clips only to the
        // rectangle, so this rounded geometry gives the image its rounded corners.
        clip.Clip = new RectangleGeometry(new Rect(0, 0, 72, 72), 10, 10);
        Button remove = new()
        {
            Content = new System.Windows.Controls.TextBlock { Text = "\uE711", FontFamily = (FontFamily)FindResource("IconFont"), FontSize = 10, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Width = 20, Height = 20, Margin = new Thickness(0, 4, 4, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Cursor = Cursors.Hand, ToolTip = Localizer.T("删除"), Template = RoundButtonTemplate()
        };
        System.Windows.Automation.AutomationProperties.SetName(remove, Localizer.T("删除"));
        Grid thumb = new() { Width = 72, Height = 72, Margin = new Thickness(0, 0, 10, 0), Children = { clip, remove } };
        remove.Click += delegate
        {
            // This assumes thumbnails are the panel's leading children, in the order images were
            // added; the bounds check skips removal if that does not hold.
            int index = ImagesPanel.Children.IndexOf(thumb);
            if (index < 0 || index >= _draft.Images.Count)
            {
                return;
            }
            _draft.Images.RemoveAt(index);
            ImagesPanel.Children.Remove(thumb);
            Refresh();
        };
        // Inserts before AddImageButton so the button stays last; with two thumbnails the button
        // sits at index 2, the new thumb takes 2 and the button moves to 3.
        ImagesPanel.Children.Insert(ImagesPanel.Children.IndexOf(AddImageButton), thumb);
    }

    /// Round translucent button (no chrome).
    static ControlTemplate RoundButtonTemplate()
    {
        // The template has only a Border and a centred ContentPresenter, so the button loses its
        // default chrome. The radius of 10 on a 20×20 button makes a circle, filled with black at
        // alpha 140.
        ControlTemplate template = new(typeof(Button));
        FrameworkElementFactory chip = new(typeof(Border));
        chip.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        chip.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)));
        FrameworkElementFactory mark = new(typeof(ContentPresenter));
        mark.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        mark.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        chip.AppendChild(mark);
        template.VisualTree = chip;
        return template;
    }

    private void Contact_Changed(object sender, RoutedEventArgs e)
    {
        // Only an explicit true counts; unchecking also hides the toggle and collapses the open
        // details.
        _draft.IncludeDiagnostics = IncludeDiagnosticsCheck.IsChecked == true;
        DiagnosticsToggle.Visibility = _draft.IncludeDiagnostics ? Visibility.Visible : Visibility.Collapsed;
        if (!_draft.IncludeDiagnostics)
        {
            SetInfoOpen(false);
        }
    }

    private void Details_Toggle(object sender, RoutedEventArgs e)
    {
        // Flips the details open or closed based on whether the grid is currently visible.
        SetInfoOpen(DiagnosticsGrid.Visibility != Visibility.Visible);
    }

    private void SetInfoOpen(bool open)
    {
        DiagnosticsGrid.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // The chevron is looked up by name inside the toggle's template; if it is not found, only
        // the grid changes.
        if (DiagnosticsToggle.Template.FindName("Chevron", DiagnosticsToggle) is TextBlock chevron)
        {
            chevron.Text = open ? "\uE70D" : "\uE76C";
        }
    }

    /// 扫描型文档化的内容 — 设备 / 系统 / 语言，纯读取、随发送一起发出去。
    private void BuildInfo()
    {
        // Clearing rows and children first lets the grid be rebuilt without duplicates.
        DiagnosticsGrid.Children.Clear();
        DiagnosticsGrid.RowDefinitions.Clear();
        Brush muted = (Brush)FindResource("MutedTextBrush");
        // Each pair gets an auto-height row, with the key in column 0 and the wrapping value in
        // column 1.
        for (int i = 0; i < _info.Count; i++)
        {
            DiagnosticsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock key = new() { Text = _info[i].Key, FontFamily = new FontFamily("Consolas"), FontSize = 12, Foreground = muted, Margin = new Thickness(0, 1, 18, 1) };
            TextBlock value = new() { Text = _info[i].Value, FontSize = 12, Margin = new Thickness(0, 1, 0, 1), TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(key, i);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            DiagnosticsGrid.Children.Add(key);
            DiagnosticsGrid.Children.Add(value);
        }
    }

    private IReadOnlyList<KeyValuePair<string, string>> CollectInfo()
    {
        int mics;
        // A failed microphone enumeration is reported as zero so the dialog still opens.
        try { mics = WaveInAudioCapture.EnumerateDeviceNames().Count; } catch (Exception) { mics = 0; }
        string tier = _services.Entitlements.Quota?.Tier;
        // The version is cut at the first '+', so "1.2.3+abc" becomes "1.2.3". A missing tier
        // gives null; otherwise the flag is true only for exactly "pro".
        return FeedbackDiagnostics.Build(AppBuildInfo.Display.Split('+')[0], AppBuildInfo.Build, System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim(), DeviceName(), Localizer.LanguageTag, mics, Displays(), tier == null ? null : tier == "pro");
    }

    private string Displays()
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(Owner ?? this);
        double scale = dpi.DpiScaleX;
        return FormattableString.Invariant($"{(int)Math.Round(SystemParameters.PrimaryScreenWidth * scale)}x{(int)Math.Round(SystemParameters.PrimaryScreenHeight * scale)}@{scale:0.##}");
    }

    private static string? DeviceName()
    {
        try
        {
            using RegistryKey? bios = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            // Manufacturer and product name are trimmed, blanks are dropped and the rest are
            // joined with a space; an empty result or any exception gives null.
            string? oem = (bios?.GetValue("SystemManufacturer") as string)?.Trim();
            string? model = (bios?.GetValue("SystemProductName") as string)?.Trim();
            string device = string.Join(' ', new[] { oem, model }.Where(part => !string.IsNullOrWhiteSpace(part)));
            return device.Length == 0 ? null : device;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        // Guards against clicks that arrive after the button was disabled.
        if (!_draft.CanSubmit || _submitting)
        {
            return;
        }
        // Contact is read only here, unlike the message text, which tracks every change.
        _draft.Contact = ContactBox.Text;
        _submitting = true;
        HideError();
        Refresh();
        // Collected again so the request carries the current microphone count, display and tier.
        _info = CollectInfo();

        // The default token means the request cannot be cancelled from the dialog.
        FeedbackSubmitResult result = await _services.Backend.SubmitFeedbackAsync(_draft.RequestBody(_info), default);
        _submitting = false;
        // The flag is cleared first so nothing stays blocked; if the user closed the window
        // meanwhile, its state is left alone.
        if (_closed)
        {
            return;
        }
        if (result.Outcome == FeedbackSubmitOutcome.Sent)
        {
            // Setting DialogResult closes the window.
            DialogResult = true;
            return;
        }
        ErrorText.Text = result.UserMessage;
        ErrorText.Visibility = Visibility.Visible;
        // Refresh here re-enables the button so the user can retry after the error.
        Refresh();
    }

    private void ReportLink_Click(object sender, RoutedEventArgs e)
    {
        CopyDiagnostics(_services);
        // The status text is set whether or not the copy or the page launch succeeded.
        CopyStatusText.Text = Localizer.T("已复制版本信息，反馈时粘贴一下更方便");
    }

    private void HideError()
    {
        ErrorText.Visibility = Visibility.Collapsed;
    }

    /// Copies a paste-ready version block and opens the feedback page. True when the page opened.
    internal static bool CopyDiagnostics(AppServices services)
    {
        try
        {
            // Clipboard failures are ignored; a missing build falls back to "?" and a missing
            // device name to "PC".
            System.Windows.Clipboard.SetText(FeedbackLink.Diagnostics(AppBuildInfo.Display.Split('+')[0], AppBuildInfo.Build ?? "?", DeviceName() ?? "PC", System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim()));
        }
        catch (Exception) { }
        try
        {
            // The address comes from the current remote config JSON, which may be absent; shell
            // execute opens it with the system handler, and true is returned only if the start did
            // not throw.
            Process.Start(new ProcessStartInfo { FileName = FeedbackLink.Url(services.RemoteConfig.Current?.Json), UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
