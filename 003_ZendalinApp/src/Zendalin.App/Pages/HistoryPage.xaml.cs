/*
 * Shows the user's interaction history as a paged, filterable list with a usage heatmap and streak
 * counters, plus menus for copying, deleting, exporting, saving recordings, retention and sync.
 * All display state lives in an immutable HistoryPageState record; loaders build a new record with
 * `with` and hand it to Apply, which swaps it in on the UI thread and calls RenderState to push it
 * into the controls. Full reloads and incremental page loads are coordinated by a version counter,
 * a shared cancellation source and the _loadingMore flag, so stale results are dropped and only
 * one load-more runs at a time. On Loaded, the list is read first, then local daily usage, then
 * server usage while a sync runs alongside. Service change events come back through the dispatcher
 * to reload the list or re-render.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Zendalin.App.Controls;
using Zendalin.Core.History;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

/// <summary>历史页：UI 状态机解释。Core 的 <see cref="HistoryPageState"/> 拥有全部纯逻辑。</summary>
public partial class HistoryPage : UserControl
{
	private readonly AppServices _services = AppServices.Shared;
	private HistoryPageState _state = new([], null, HistoryFilter.All, HistoryPageState.PageSize, true, null, null, null);
	private double _width;
	private HistoryCursor? _cursor;
	/// <summary>
	/// Generation counter: each ReloadAsync increments it, and any load whose captured value no
	/// longer matches discards its result and leaves _loadingMore and rendering to the newer load.
	/// </summary>
	private int _version;
	/// <summary>
	/// Set by both reloads and load-more; it blocks further load-more calls and disables the
	/// load-more button until the current generation finishes.
	/// </summary>
	private bool _loadingMore;
	private CancellationTokenSource? _loadCancellation;
	/// <summary>
	/// Last Logs and daily-usage references that were rendered; RenderState and RenderHeatmap
	/// compare by reference to skip rebuilding ItemsSource when a new state record reuses the same
	/// lists.
	/// </summary>
	private IReadOnlyList<InteractionLog>? _renderedLogs;
	private IReadOnlyList<DailyUsageBucket>? _renderedDaily;
	/// <summary>
	/// Column count of the last heatmap render; resetting it to 0 forces the next RenderHeatmap to
	/// rebuild.
	/// </summary>
	private int _weeks;

	public HistoryPage()
	{
		InitializeComponent();
		PageShell.PageTitle = HistoryPageState.Title;
		PageShell.ScrollChanged += OnPageScrollChanged;
		EmptyPlaceholder.Title = HistoryPageState.EmptyTitle;
		EmptyPlaceholder.Subtitle = HistoryPageState.EmptyDetail;
		LoadingText.Text = L.T("加载中…");
		MoreButton.ToolTip = HistoryPageState.MoreTooltip;
		SyncToggle.Content = HistoryPageState.SyncToggleTitle;
		SyncToggle.ToolTip = HistoryPageState.SyncToggleDetail;
		FilterAllRadio.Content = HistoryPageState.FilterTitle(HistoryFilter.All);
		FilterDictateRadio.Content = HistoryPageState.FilterTitle(HistoryFilter.Dictate);
		FilterAskRadio.Content = HistoryPageState.FilterTitle(HistoryFilter.Ask);
		SyncedBadge.Text = UsageHeatmap.SyncedBadge;
		BrushHelpers.ApplyTextTone(ErrorText, true);
		// Renders the initial state before Loaded so the controls show something before the first
		// read finishes.
		RenderState();
		Loaded += OnLoaded;
		_services.History.Changed += RefreshLocalList;
		_services.Entitlements.Changed += OnEntitlementsChanged;
		Theme.ThemeManager.Changed += RefreshHeatmapLayout;
	}

	private async void OnLoaded(object sender, RoutedEventArgs e)
	{
		await LoadAsync();
	}

	public void RefreshLocalList()
	{
		// Queued on the dispatcher because the handler touches IsLoaded and page state, so
		// History.Changed can be raised from any thread.
		_ = Dispatcher.InvokeAsync(ReloadIfLoaded);
	}

	private void OnEntitlementsChanged()
	{
		_ = Dispatcher.InvokeAsync(RenderState);
	}

	private void ReloadIfLoaded()
	{
		if (IsLoaded) _ = ReloadAsync(true);
	}

	private async Task ReloadAsync(bool includeExisting = true)
	{
		int version = Interlocked.Increment(ref _version);
		_loadCancellation?.Cancel();
		_loadCancellation?.Dispose();
		CancellationTokenSource cancellation = _loadCancellation = new CancellationTokenSource();
		_loadingMore = true;
		HistoryFilter filter = _state.Filter;
		// With includeExisting, a refresh reads at least as many rows as are already loaded in one
		// request, so after three pages have been scrolled in the refreshed list still holds three
		// pages instead of dropping back to one.
		int take = includeExisting ? Math.Max(HistoryPageState.PageSize, _state.Logs.Count) : HistoryPageState.PageSize;
		try
		{
			// A null cursor reads from the start of the filtered history.
			HistoryPageSlice slice = await _services.History.ReadPageAsync(filter, null, take, cancellation.Token).ConfigureAwait(true);
			if (version != _version) return;
			_cursor = slice.NextCursor;
			Apply(_state with { Logs = slice.Items, VisibleCount = slice.Items.Count, MoreAvailable = slice.HasMore, IsLoading = false, ErrorMessage = null });
		}
		catch (OperationCanceledException) { }
		catch (Exception error)
		{
			if (version == _version)
				Apply(_state with { IsLoading = false, ErrorMessage = PageErrors.Describe(error, L.T("读取失败：")) });
		}
		finally
		{
			// Only the newest generation clears the flag; a superseded or cancelled reload
			// returning late must not unblock load-more while a newer one is running.
			if (version == _version) { _loadingMore = false; RenderState(); }
		}
	}

	private async Task LoadMoreAsync()
	{
		// No cursor means the last read reported no further page.
		if (_loadingMore || !_state.CanLoadMore || _cursor is null) return;
		int version = _version;
		HistoryFilter filter = _state.Filter;
		HistoryCursor cursor = _cursor;
		// Shares the current reload's token, so starting a reload cancels an in-flight load-more
		// as well.
		CancellationToken token = _loadCancellation?.Token ?? CancellationToken.None;
		_loadingMore = true;
		RenderState();
		try
		{
			HistoryPageSlice slice = await _services.History.ReadPageAsync(filter, cursor, HistoryPageState.PageSize, token).ConfigureAwait(true);
			if (version != _version) return;
			_cursor = slice.NextCursor;
			// Dedupes by Id, keeping the first copy, so a row returned both in the loaded list and
			// the new page appears once.
			List<InteractionLog> logs = _state.Logs.Concat(slice.Items).DistinctBy(log => log.Id).ToList();
			Apply(_state with { Logs = logs, VisibleCount = logs.Count, MoreAvailable = slice.HasMore });
		}
		catch (OperationCanceledException) { }
		catch (Exception error)
		{
			if (version == _version)
				ShowToast(PageErrors.Describe(error, L.T("读取失败：")), true);
		}
		finally
		{
			if (version == _version) { _loadingMore = false; RenderState(); }
		}
	}

	private async Task LoadAsync()
	{
		// The list is read before usage data so the page fills its main content first.
		await ReloadAsync(true).ConfigureAwait(true);
		try
		{
			IReadOnlyList<DailyUsageBucket> localDaily = await Task.Run(() => _services.History.ReadDailyUsageAsync(CancellationToken.None)).ConfigureAwait(true);
			Apply(_state with { LocalDaily = localDaily });
		}
		catch (Exception error) { ShowToast(PageErrors.Describe(error, L.T("读取失败：")), true); }
		// The sync starts now and runs while the server usage request is in flight; it is awaited
		// last so LoadAsync completes only after both.
		Task<bool> syncTask = Task.Run(() => _services.HistorySync.SyncNowAsync(DateTimeOffset.UtcNow, CancellationToken.None));
		try
		{
			Apply(_state with { ServerDaily = await _services.Backend.GetDailyUsageAsync(UsageHeatmap.DaysSpan, CancellationToken.None).ConfigureAwait(true) });
		}
		catch (Exception error) { ShowToast(PageErrors.Describe(error, L.T("用量同步失败：")), true); }
		await syncTask.ConfigureAwait(true);
	}

	private void Apply(HistoryPageState state)
	{
		// Invoke runs synchronously on the UI thread, so _state is replaced and rendered before
		// Apply returns, whichever thread calls it.
		Dispatcher.Invoke(() =>
		{
			_state = state;
			RenderState();
		});
	}

	private void ShowToast(string message, bool isError = false)
	{
		ToastHost.Show(this, message, isError);
	}

	private void RenderState()
	{
		FilterAllRadio.IsChecked = _state.Filter is HistoryFilter.All;
		FilterDictateRadio.IsChecked = _state.Filter is HistoryFilter.Dictate;
		FilterAskRadio.IsChecked = _state.Filter is HistoryFilter.Ask;
		HistorySyncEntry syncEntry = HistoryPageState.SyncEntryFor(_services.Entitlements.Current);
		SyncToggle.Visibility = VisibilityHelpers.ToVisibility(syncEntry != HistorySyncEntry.Hidden);
		SyncToggle.IsChecked = syncEntry == HistorySyncEntry.Toggle && _services.HistorySync.SyncEnabledByUser;
		ErrorText.Text = _state.ErrorMessage ?? "";
		VisibilityHelpers.SetListVisibility(_state.ListContent, LoadingText, ErrorText, EmptyPlaceholder, LogList);
		RenderHeatmap();
		// Rebuilds the grouped list only when the Logs list itself changed; grouping uses the
		// current time, so day headings are recomputed only on those rebuilds.
		if (!ReferenceEquals(_renderedLogs, _state.Logs))
		{
			_renderedLogs = _state.Logs;
			LogList.ItemsSource = HistoryGroupView.All(HistoryPageState.Group(_state.VisibleLogs, DateTimeOffset.UtcNow), _services.History.RecordingPath);
		}
		LoadMoreButton.Visibility = VisibilityHelpers.ToVisibility(_state.CanLoadMore);
		LoadMoreButton.IsEnabled = !_loadingMore;
	}

	/// <summary>
	/// Server buckets win when non-empty; otherwise local buckets, and an empty list if neither has
	/// loaded.
	/// </summary>
	private IReadOnlyList<DailyUsageBucket> HeatmapDaily =>
		_state.ServerDaily is { Count: > 0 } daily ? daily : _state.LocalDaily ?? [];

	/// <summary>热力图横向贴合：按实测宽度折算列数。</summary>
	private void RenderHeatmap()
	{
		DateTimeOffset now = DateTimeOffset.UtcNow;
		// About 16 px per week column: a width of 500 gives 500 / 16 = 31.25, truncated to 31,
		// then clamped to MinWeeks..52. Before the first size event the width is 0 and the default
		// week count is used.
		int weeks = _width <= 0 ? UsageHeatmap.Weeks : Math.Clamp((int)(_width / 16), UsageHeatmap.MinWeeks, 52);
		// Skips the rebuild when neither the column count nor the data reference changed, which
		// keeps theme and state re-renders cheap.
		if (_weeks == weeks && ReferenceEquals(_renderedDaily, HeatmapDaily)) return;
		_weeks = weeks;
		_renderedDaily = HeatmapDaily;
		IReadOnlyList<IReadOnlyList<UsageHeatmap.Cell>> rows = UsageHeatmap.Rows(HeatmapDaily, now, weeks);
		HeatmapRows.ItemsSource = HeatmapRowView.All(rows, UsageHeatmap.CellSize);
		WindowLabelText.Text = UsageHeatmap.WindowLabel(weeks);
		TotalText.Text = HomePageState.FormatChars(UsageHeatmap.Total(rows));
		AccountUsageTitle.Text = L.T("账号在所有设备上的用量");
		UsageStreak streak = UsageStreak.From(HeatmapDaily, DateOnly.FromDateTime(now.LocalDateTime));
		ActiveDaysText.Text = L.T("{0} 天", streak.ActiveDays);
		CurrentStreakText.Text = L.T("{0} 天", streak.CurrentStreak);
		LongestStreakText.Text = L.T("{0} 天", streak.LongestStreak);
		IReadOnlyDictionary<int, string> months = UsageHeatmap.MonthLabels(now.LocalDateTime, weeks);
		// One label slot per week column; weeks without a month label get an empty string so the
		// slots stay aligned with the cells.
		MonthLabelItems.ItemsSource = Enumerable.Range(0, weeks).Select(week => new { Text = months.TryGetValue(week, out string? label) ? label : "", Width = 13d }).ToList();
	}

	private void OnHeatmapSizeChanged(object sender, SizeChangedEventArgs e)
	{
		// Changes under half a pixel are ignored to avoid rebuilding the heatmap on layout jitter.
		if (Math.Abs(e.NewSize.Width - _width) < 0.5) return;
		_width = e.NewSize.Width;
		RenderHeatmap();
	}

	private void RefreshHeatmapLayout()
	{
		// Theme changes keep width and data the same, so the cached count is cleared to defeat the
		// early return.
		_weeks = 0;
		RenderHeatmap();
	}

	private void OnPageScrollChanged(object sender, ScrollChangedEventArgs e)
	{
		// Triggers only on downward scrolling within 240 px of the bottom; LoadMoreAsync's own
		// guards drop repeated triggers while a page is loading.
		if (e.VerticalChange > 0 && e.ExtentHeight - e.VerticalOffset - e.ViewportHeight < 240) _ = LoadMoreAsync();
	}

	private void OnFilterAll(object sender, RoutedEventArgs e)
	{
		SetFilter(HistoryFilter.All);
	}

	private void OnFilterDictate(object sender, RoutedEventArgs e)
	{
		SetFilter(HistoryFilter.Dictate);
	}

	private void OnFilterAsk(object sender, RoutedEventArgs e)
	{
		SetFilter(HistoryFilter.Ask);
	}

	private void SetFilter(HistoryFilter filter)
	{
		if (_state.Filter == filter) return;
		// The state is swapped without Apply because ReloadAsync renders when it finishes; passing
		// false restarts the new filter from a single page.
		_state = _state.WithFilter(filter);
		_ = ReloadAsync(false);
		PageShell.ScrollToTop();
	}

	private async void OnLoadMoreClick(object sender, RoutedEventArgs e)
	{
		await LoadMoreAsync();
	}

	private void OnRowOpenClick(object sender, RoutedEventArgs e)
	{
		HistoryDetailDialog.For(RowOf(sender).Source, Window.GetWindow(this)).ShowDialog();
	}

	private void OnClearClick(object sender, RoutedEventArgs e)
	{
		if (!ConfirmDialog.Ask(
			Window.GetWindow(this),
			HistoryPageState.ClearConfirmTitle, HistoryPageState.ClearConfirmDetail, L.T("清空"), true)) return;
		_services.HistorySync.ClearAll(DateTimeOffset.UtcNow);
		_ = _services.HistorySync.SyncNowAsync(DateTimeOffset.UtcNow, CancellationToken.None);
		// The local list and local usage are emptied right away instead of waiting for a reload;
		// server usage is left as it is.
		Apply(_state with { Logs = HistoryLogList.Clear(), MoreAvailable = false, LocalDaily = [] });
		ShowToast(HistoryPageState.ClearedToast);
	}

	private void OnMoreClicked(object sender, RoutedEventArgs e)
	{
		MenuItem retention = new()
		{
			Header = HistoryPageState.RetentionMenuTitle,
		};
		HistoryRetentionPeriod selected = _services.HistoryRetentionSetting;
		// The menu is rebuilt on each click, so the checked period and the enabled items reflect
		// the current setting and state; each lambda captures its own loop item.
		foreach (HistoryRetentionPeriod item in HistoryRetention.All)
		{
			MenuItem period = new()
			{
				Header = HistoryRetention.DisplayLabel(item),
				IsCheckable = true,
				IsChecked = item == selected,
			};
			period.Click += (_, _) => _services.SetHistoryRetention(item);
			retention.Items.Add(period);
		}
		MenuItem clear = new()
		{
			Header = HistoryPageState.ClearHistoryMenuTitle,
			IsEnabled = _state.IsClearEnabled,
		};
		clear.Click += OnClearClick;
		MenuItem export = new()
		{
			Header = HistoryPageState.ExportMenuTitle,
			IsEnabled = _state.IsExportEnabled,
		};
		export.Click += OnExportClick;
		ContextMenu menu = new() { PlacementTarget = MoreButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
		menu.Items.Add(retention);
		menu.Items.Add(clear);
		// The export item and its separator are added only when the entitlement allows the entry
		// to be shown.
		if (HistoryPageState.ShowExportEntry(_services.Entitlements.Current))
		{
			menu.Items.Add(new Separator());
			menu.Items.Add(export);
		}
		ActionMenus.Open(menu);
	}

	private void OnRowMoreClick(object sender, RoutedEventArgs e)
	{
		OpenRowMenu(RowOf(sender), (UIElement)sender);
	}

	private void OnRowRightClick(object sender, MouseButtonEventArgs e)
	{
		OpenRowMenu(RowOf(sender), (UIElement)sender);
		e.Handled = true;
	}

	/// <summary>行动作菜单（保存录音 / 删除）。</summary>
	private void OpenRowMenu(HistoryRow row, UIElement target)
	{
		ContextMenu menu = new() { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
		if (row.CanSaveRecording)
		{
			MenuItem save = new() { Header = HistoryPageState.SaveRecordingMenuTitle };
			save.Click += (_, _) => OnSaveRecordingClick(row.Source);
			menu.Items.Add(save);
		}
		MenuItem delete = new() { Header = HistoryPageState.DeleteMenuTitle };
		delete.Click += (_, _) => DeleteLog(row.Source);
		menu.Items.Add(delete);
		ActionMenus.Open(menu);
	}

	// 复制历史原文，按钮切成"已复制"1.6s。
	private async void OnRowCopy(object sender, RoutedEventArgs e)
	{
		HistoryRow row = RowOf(sender);
		string text = HistoryPageState.BestText(row.Source);
		try
		{
			System.Windows.Clipboard.SetText(text);
		}
		catch (Exception error)
		{
			ShowToast(PageErrors.Describe(error, L.T("复制失败：")), true);
			return;
		}
		// The value from MarkCopied is handed back to ClearCopied once 1.6 s have passed.
		int copied = row.MarkCopied();
		await Task.Delay(1600).ConfigureAwait(true);
		row.ClearCopied(copied);
	}

	private async void OnExportClick(object sender, RoutedEventArgs e)
	{
		// The entry check is repeated here, and export is further gated; a user who sees the entry
		// but lacks export rights gets the upgrade dialog instead.
		if (!HistoryPageState.ShowExportEntry(_services.Entitlements.Current)) return;
		if (!HistoryExportGate.Allowed(_services.Entitlements.Current))
		{
			UpgradeDialog.For(null, Window.GetWindow(this), UpgradeReason.HistoryExport).ShowDialog();
			return;
		}
		DateTimeOffset now = DateTimeOffset.UtcNow;
		Microsoft.Win32.SaveFileDialog dialog = new()
		{
			Title = HistoryPageState.ExportMenuTitle,
			FileName = HistoryPageState.ExportFileName(now),
			DefaultExt = ".txt",
			Filter = L.T("文本文件 (*.txt)|*.txt"),
		};
		if (dialog.ShowDialog() is not true) return;
		try
		{
			await Task.Run(() =>
			{
				// Exports the full stored history from Load, not only the pages loaded into the
				// list, and writes it off the UI thread.
				IReadOnlyList<InteractionLog> all = _services.History.Load();
				File.WriteAllText(dialog.FileName, HistoryPageState.RenderForExport(all, now));
			}).ConfigureAwait(true);
			ShowToast(HistoryPageState.ExportedToast);
		}
		catch (Exception error)
		{
			ShowToast(PageErrors.Describe(error, L.T("导出失败：")), true);
		}
	}

	private async void OnRetryRowClick(object sender, RoutedEventArgs e)
	{
		HistoryRow source = RowOf(sender);
		source.SetRetrying(true);
		bool ok = false;
		// Only cancellation is caught here; a cancelled retry leaves ok false and shows the
		// failure toast.
		try { ok = await _services.RetryTranscriptionAsync(source.Source, CancellationToken.None).ConfigureAwait(true); }
		catch (OperationCanceledException) { }
		source.SetRetrying(false);
		ShowToast(ok ? L.T("重试成功，文本已存入历史") : L.T("重试失败，请稍后再试"), !ok);
		// A successful retry reruns the whole page load, including usage reads and a sync.
		if (ok) await LoadAsync().ConfigureAwait(true);
	}

	/// <summary>录音文件导出。</summary>
	private async void OnSaveRecordingClick(InteractionLog log)
	{
		string? path = _services.History.RecordingPath(log.AudioFileName);
		// No recording path means there is nothing to save, so the method returns without a
		// message.
		if (path is null) return;
		string extension = HistoryRecordingExport.SaveExtension(path);
		Microsoft.Win32.SaveFileDialog dialog = new()
		{
			Title = HistoryPageState.SaveRecordingMenuTitle,
			FileName = HistoryRecordingExport.FileName(log.CreatedAt, null, extension),
			DefaultExt = "." + extension,
			Filter = extension == "wav" ? L.T("WAV 音频 (*.wav)|*.wav") : L.T("OGG 音频 (*.ogg)|*.ogg"),
		};
		if (dialog.ShowDialog() is not true) return;
		string destination = dialog.FileName;
		try
		{
			await Task.Run(() =>
			{
				// Only the first tuple element, the bytes to write, is used.
				byte[] output = HistoryRecordingExport.SaveData(File.ReadAllBytes(path)).Item1;
				File.WriteAllBytes(destination, output);
			}).ConfigureAwait(true);
			ShowToast(HistoryPageState.RecordingSavedToast);
		}
		catch (Exception error)
		{
			ShowToast(PageErrors.Describe(error, L.T("保存录音失败：")), true);
		}
	}

	private void DeleteLog(InteractionLog log)
	{
		// The list isn't edited here; it changes when a reload runs, such as the one started by
		// History.Changed.
		_services.HistorySync.Delete(log.Id);
		ShowToast(PageStatus.DeletedText);
		_ = _services.HistorySync.SyncNowAsync(DateTimeOffset.UtcNow, CancellationToken.None);
	}

	private async void OnSyncToggleClick(object sender, RoutedEventArgs e)
	{
		// Without the toggle entry the checkbox is forced back to unchecked, and the upgrade
		// dialog is shown only when the user tried to turn it on.
		if (HistoryPageState.SyncEntryFor(_services.Entitlements.Current) != HistorySyncEntry.Toggle)
		{
			bool wanted = SyncToggle.IsChecked == true;
			SyncToggle.IsChecked = false;
			if (wanted)
				UpgradeDialog.For(null, Window.GetWindow(this), UpgradeReason.HistorySync).ShowDialog();
			return;
		}
		bool enabled = SyncToggle.IsChecked == true;
		_services.HistorySync.SyncEnabledByUser = enabled;
		if (enabled)
			await _services.HistorySync.SyncNowAsync(DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(true);
	}

	private static HistoryRow RowOf(object sender)
	{
		// Every row control's DataContext is expected to be a HistoryRow; any other context makes
		// this cast throw.
		return (HistoryRow)((FrameworkElement)sender).DataContext;
	}
}
