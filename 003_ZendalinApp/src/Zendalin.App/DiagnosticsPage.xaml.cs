/*
 * Runs a set of diagnostic checks, shows each result as a coloured row and copies a text report to
 * the clipboard. The page runs the checks once automatically, the first time it is loaded and
 * visible, and again whenever the Run button is clicked. RunAsync fills _results and _finishedAt,
 * and OnCopy later reads both to build the report. DiagnosticRow turns each result into read-only
 * values for data binding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zendalin.Core.Diagnostics;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;

namespace Zendalin.App;

/// <summary>上线前自检（<see cref="Zendalin.Core.Diagnostics.DiagnosticRunner"/>）。
/// 「复制全部结果」拿到的是一段能整体发回来的文本，远比让客户手输说明 / 截图排障有效。</summary>
public partial class DiagnosticsPage : UserControl
{
    private IReadOnlyList<DiagnosticResult> _results = Array.Empty<DiagnosticResult>();
    private DateTimeOffset? _finishedAt;
    private bool _busy;
    /// <summary>
    /// Set by the first automatic run, so later Loaded or visibility events never start another
    /// one.
    /// </summary>
    private bool _ranOnLoad;

    public DiagnosticsPage()
    {
        InitializeComponent();
        PageFrame.PageTitle = ShellState.Title(ShellItem.Diagnostics);
        PageFrame.Subtitle = L.T("跑完之后请点「复制全部结果」，把粘贴出来的文字发回来 —— 比截图信息量大得多。");
        Loaded += OnLoaded;
        // Loaded can fire while the page is hidden. Rechecking when visibility changes lets the
        // first run start once the page is actually shown, and the hide event returns early.
        IsVisibleChanged += (_, _) => OnLoaded(this, new RoutedEventArgs());
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_ranOnLoad || !IsVisible) { return; }
        _ranOnLoad = true;
        await RunAsync();
    }

    private async void OnRun(object sender, RoutedEventArgs e) => await RunAsync();

    private async Task RunAsync()
    {
        // The flag is set before the first await, so a click during a run, including the automatic
        // one, returns here.
        if (_busy) { return; }
        _busy = true;
        RunButton.IsEnabled = false;
        CopyButton.IsEnabled = false;
        StatusText.Text = L.T("正在跑…");
        // Clears the old rows so they are not shown while the new run is in progress.
        ResultsList.ItemsSource = null;

        try
        {
            double dpiScale = GetDpiScale();
            _results = await DiagnosticRunner.RunAllAsync(DiagnosticChecks.CreateChecks(AppServices.Shared, dpiScale));
            _finishedAt = DateTimeOffset.Now;

            ResultsList.ItemsSource = _results.Select(DiagnosticRow.From).ToList();
            StatusText.Text = DiagnosticReport.Summarize(_results, _finishedAt);
        }
        finally
        {
            // This runs even if a check throws, so the buttons never stay disabled.
            _busy = false;
            RunButton.IsEnabled = true;
            CopyButton.IsEnabled = true;
        }
    }

    /// <summary>当前显示器的 DPI 缩放比（100% = 1.0，125% = 1.25）。拿不到就按 100%。</summary>
    private double GetDpiScale()
    {
        try
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            // Only the horizontal scale is used; for example, 120 DPI against the 96 baseline
            // gives 1.25.
            return dpi.DpiScaleX;
        }
        catch (Exception)
        {
            return 1.0;
        }
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(DiagnosticReport.Build(_results, VersionInfo.Display, _finishedAt));
            StatusText.Text = L.T("已复制到剪贴板 —— 直接粘贴发回来就行。");
        }
        catch (Exception ex)
        {
            StatusText.Text = L.T("复制失败（{0}），请改用截图：{1}", ex.GetType().Name, ex.Message);
        }
    }
}

/// <summary>一行诊断结果，供界面绑定。</summary>
public sealed class DiagnosticRow
{
    /// <summary>
    /// Frozen brushes are read-only, which lets every row share these three instances.
    /// </summary>
    private static readonly Brush Pass = Freeze(new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)));
    private static readonly Brush Fail = Freeze(new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)));
    private static readonly Brush Skip = Freeze(new SolidColorBrush(Color.FromRgb(0x75, 0x75, 0x75)));

    private DiagnosticRow(DiagnosticResult r)
    {
        Header = "[" + DiagnosticReport.StatusLabel(r.Status) + "] " + r.Name;
        Summary = r.Summary;
        Detail = r.Detail ?? "";
        // Detail that is only whitespace is hidden even though Detail still holds it.
        DetailVisibility = string.IsNullOrWhiteSpace(r.Detail) ? Visibility.Collapsed : Visibility.Visible;
        // Any status other than Pass or Fail is shown in gray.
        StatusBrush = r.Status switch
        {
            DiagnosticStatus.Pass => Pass,
            DiagnosticStatus.Fail => Fail,
            _ => Skip,
        };
    }

    public string Header { get; }
    public string Summary { get; }
    public string Detail { get; }
    public Visibility DetailVisibility { get; }
    public Brush StatusBrush { get; }

    public static DiagnosticRow From(DiagnosticResult r) => new(r);

    private static Brush Freeze(SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }
}
