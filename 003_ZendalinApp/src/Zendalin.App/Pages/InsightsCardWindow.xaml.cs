/*
 * Shows the user's writing stats as a share card and lets them cycle quotes, copy the card image
 * to the clipboard or save it as a PNG. Render builds the card from a stats snapshot, a daily
 * usage calendar, the current quote and the card fonts. It runs at construction, again once usage
 * has loaded, on every font change and on each shuffle. Copy and save results replace the button
 * text, and a timer restores the labels after the hold.
 */
using Zendalin.Core.I18n;
using Zendalin.Core.Insights;
using Zendalin.Core.Profile;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace Zendalin.App.Pages;

public partial class InsightsCardWindow : Window
{
    /// 揭晓文案要稍微停留才能读完。
    private static readonly TimeSpan RevealHold = TimeSpan.FromSeconds(1.5);

    private readonly AppServices app = AppServices.Shared;
    private readonly UserStats _snapshot;
    private IReadOnlyList<DailyUsageBucket> _usage = [];
    private int _quoteIndex;
    private readonly DispatcherTimer _revealTimer = new() { Interval = RevealHold };

    private InsightsCardWindow(UserStats stats, Window owner)
    {
        InitializeComponent();
        Owner = owner;
        // A null snapshot falls back to UserStats.Empty, so CurrentStats never reads from null.
        _snapshot = stats ?? UserStats.Empty;
        Title = L.T("我的 Zendalin");
        NextButton.Content = L.T("换一句");
        ResetStatus();
        _revealTimer.Tick += OnRevealTimerTick;
        // Stopping the timer on close keeps a pending tick from resetting buttons on a closed
        // window.
        Closed += (_, _) => _revealTimer.Stop();

        // This first render uses the empty calendar, so streaks read as empty until LoadUsageAsync
        // replaces _usage.
        Render();
        Loaded += async (_, _) => await LoadUsageAsync();

        app.CardFonts.Changed += OnFontsChanged;
        Closed += OnClosed;
        // The sync is not awaited; any font update reaches the card through Changed.
        _ = app.CardFonts.SyncAsync();
    }

    /// <summary>
    /// BeginInvoke queues Render on this window's dispatcher, so the card is rebuilt on the UI
    /// thread whichever thread raises Changed.
    /// </summary>
    private void OnFontsChanged() =>
        Dispatcher.BeginInvoke(Render);

    public static InsightsCardWindow For(UserStats stats, Window owner) => new(stats, owner);

    /// 总量来自传入的统计，连击跟着日历走。
    private ZendalinInsights.Stats CurrentStats()
    {
        // Only days with a nonzero total count as active; a Date that fails to parse as yyyy-MM-dd
        // becomes null and OfType drops it.
        var calendar = _usage.Where(b => b.Total > 0)
            .Select(b => DateOnly.TryParseExact(b.Date, "yyyy-MM-dd", out var d) ? (DateOnly?)d : null)
            .OfType<DateOnly>();
        var today = DateOnly.FromDateTime(DateTime.Now);
        return new ZendalinInsights.Stats(_snapshot.TotalCharsAllTime,
            _snapshot.SecondsSavedAllTime,
            _snapshot.TotalDictateSeconds,
            _snapshot.AverageCharsPerMinute,
            ZendalinInsights.StreaksOf(calendar, today));
    }

    private IReadOnlyList<string> Sentences(ZendalinInsights.Stats s) =>
        ZendalinInsights.Sentences(s.SavedSeconds, s.Chars).Select(line => ZendalinInsights.Text(line, s)).ToList();

    private void Render()
    {
        var s = CurrentStats();
        var sentences = Sentences(s);
        // The shuffle button only appears when there is more than one sentence to cycle through.
        NextButton.Visibility = VisibilityHelpers.ToVisibility(sentences.Count > 1);
        // The modulo keeps the ever-growing index in range: with 3 sentences, index 4 picks
        // sentence 1.
        CardHost.Content = ShareCardRenderer.BuildShareCard(s, sentences[_quoteIndex % sentences.Count],
            _usage, DateTimeOffset.Now, CardFontFactory.Default(app.CardFonts));
    }

    private BitmapSource RenderImage()
    {
        var s = CurrentStats();
        var sentences = Sentences(s);
        // The card is rebuilt the same way as Render, so the image carries the quote currently on
        // screen.
        return ShareCardRenderer.RenderToBitmap(ShareCardRenderer.BuildShareCard(s, sentences[_quoteIndex % sentences.Count],
            _usage, DateTimeOffset.Now, CardFontFactory.Default(app.CardFonts)));
    }

    /// 取不到服务端数据就用本机记录兜底；只在加载时取一次。
    private async Task LoadUsageAsync()
    {
        // 182 days are requested from the backend; any failure falls back to local history, then
        // to an empty calendar.
        try { _usage = await app.Backend.GetDailyUsageAsync(182); }
        catch { try { _usage = await app.History.ReadDailyUsageAsync(); } catch { _usage = []; } }
        Dispatcher.Invoke(Render);
    }

    private void OnShuffleClick(object sender, RoutedEventArgs e)
    {
        // Resetting clears a leftover result label before the new quote is shown.
        _quoteIndex++;
        ResetStatus();
        Render();
    }

    /// 把两个按钮恢复成原来的动词。
    private void ResetStatus()
    {
        _revealTimer.Stop();
        CopyButton.Content = L.T("复制");
        SaveButton.Content = L.T("另存为…");
    }

    /// 结果落在按钮上，按钮不会变窄。
    private void Reveal(System.Windows.Controls.Button button, string text)
    {
        // Both labels are restored first, so only one button shows a result at a time.
        ResetStatus();
        // Pinning MinWidth to the current width stops a shorter result text from narrowing the
        // button.
        button.MinWidth = button.ActualWidth;
        button.Content = text;
        // Stop then Start restarts the full hold from now even if a reveal is already showing.
        _revealTimer.Stop();
        _revealTimer.Start();
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any exception from rendering or the clipboard becomes the failure label.
            Clipboard.SetImage(RenderImage());
            Reveal(CopyButton, L.T("已复制"));
        }
        catch (Exception)
        {
            Reveal(CopyButton, L.T("复制失败"));
        }
    }

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = L.T("另存为…"),
            FileName = L.T("我的 Zendalin") + ".png",
            DefaultExt = ".png",
            Filter = "PNG (*.png)|*.png",
        };
        // Cancelling the dialog leaves everything unchanged.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(RenderImage()));
            // File.Create overwrites an existing file, and the using disposes the stream after
            // saving.
            using var stream = File.Create(dialog.FileName);
            encoder.Save(stream);
            Reveal(SaveButton, L.T("已保存"));
        }
        catch (Exception)
        {
            Reveal(SaveButton, L.T("保存失败"));
        }
    }

    /// <summary>
    /// ResetStatus also stops the timer, so each reveal ticks just once.
    /// </summary>
    private void OnRevealTimerTick(object sender, EventArgs e) => ResetStatus();

    /// <summary>
    /// Unsubscribing stops the shared font service from holding this window and calling Render
    /// after close.
    /// </summary>
    private void OnClosed(object sender, EventArgs e) =>
        app.CardFonts.Changed -= OnFontsChanged;
}
