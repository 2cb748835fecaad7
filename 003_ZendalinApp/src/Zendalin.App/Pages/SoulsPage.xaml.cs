/*
 * Runs the souls settings page, which shows a preset list and a custom list. All of its view data
 * sits in one SoulsPageState record; Publish swaps a new record in on the UI thread and
 * ApplyChrome renders it. ReloadAsync reads presets, preset order, custom souls and the active id
 * from the backend, and checks after each await that no newer gesture or account switch has made
 * the result stale. Selecting a soul switches at once, then writes through a semaphore while a
 * depth counter holds off reloads. Add, edit and delete go through GestureAction, which shows a
 * toast and then reloads; reordering shows the new order first and then saves it.
 */
using System.Windows;
using System.Windows.Controls;
using Zendalin.App.Controls;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;
using Zendalin.Core.Pro;

namespace Zendalin.App.Pages;

// 灵魂页：系统预设 + 用户自定义两段，增删改、排序持久化。
// 点选用「激活」语义——选中即成为 active soul。
public partial class SoulsPage : UserControl
{
    // 用户手势 generation：激活/删除/重排/编辑等动作提交时自增；reload 记下发起时的 generation，
    // 落盘覆盖 _state 之前比对——期间若用户又动过手势，这次 load 的远端结果就是过期视图，
    // 丢弃。否则「冷启动加载中点激活 → load 用远端旧 active 覆盖乐观切换 → 按钮回退」。
    private readonly AppServices _services;
    private long _gesture;
    /// <summary>
    /// Account of the last reload; when it differs from the current account, the rows are wiped so
    /// the previous account's souls never show under the new one.
    /// </summary>
    private string? _loadAccount;
    /// <summary>
    /// Bumped only by SelectSoulAsync, so a selection still waiting on the gate after a newer one
    /// began skips its backend write.
    /// </summary>
    private long _loadGeneration;
    /// <summary>
    /// Number of selections still in flight; while it is above zero, ReloadAsync returns at once
    /// without loading.
    /// </summary>
    private int _loadDepth;

    /// <summary>
    /// Parameterless path for XAML creation; it uses the shared services.
    /// </summary>
    public SoulsPage() : this(AppServices.Shared) { }

    internal SoulsPage(AppServices services)
    {
        _services = services;
        InitializeComponent();
        // The empty-state action button opens the same create flow as CreateButton.
        CustomEmpty.ActionClick += Create;
        PageShell.PageTitle = ShellState.Title(ShellItem.Souls);
        PageShell.BackTitle = ShellState.Title(ShellItem.Settings);
        PageShell.BackClick += Back;
        PresetHeader.Text = SoulsPageState.PresetSectionHeader;
        CustomHeader.Text = SoulsPageState.CustomSectionHeader;
        SyncingText.Text = SoulsPageState.SyncingText;
        CustomEmpty.Title = SoulsPageState.CustomEmptyTitle;
        CustomEmpty.Subtitle = SoulsPageState.CustomEmptyDetail;
        CustomEmpty.ActionTitle = SoulsPageState.CreateButtonTitle;
        CreateButton.ToolTip = SoulsPageState.CreateButtonTitle;
        ApplyChrome();
        // Loaded can fire again whenever the page re-enters the visual tree, so the page reloads
        // each time it is shown.
        Loaded += async (_, _) => await ReloadAsync();
        Unloaded += (_, _) => _gesture++; // unload 时让任何 in-flight load 作废。
    }

    /// <summary>
    /// Lets only one SetActiveSoulAsync write from overlapping selections run at a time.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    private SoulsPageState _state = new([], [], null, true, null, false);

    /// <summary>
    /// Copies the derived flags and lists from _state into the controls; it touches UI elements, so
    /// it must run on the dispatcher thread.
    /// </summary>
    private void ApplyChrome()
    {
        SyncingRow.Visibility = VisibilityHelpers.ToVisibility(_state.ShowSyncingRow);
        CustomList.Visibility = VisibilityHelpers.ToVisibility(_state.ShowCustomList);
        CustomEmpty.Visibility = VisibilityHelpers.ToVisibility(_state.ShowCustomEmpty);
        CreateButton.Visibility = VisibilityHelpers.ToVisibility(_state.ShowCreateButton);
        CustomFooter.Text = _state.CustomFooterText;
        BrushHelpers.ApplyTextTone(CustomFooter, _state.IsFooterError);
        // The rows are rebuilt on every publish; the boolean is true for the preset list and false
        // for the custom list.
        PresetList.ItemsSource = SoulRow.Section(_state.Presets, _state, true);
        CustomList.ItemsSource = SoulRow.Section(_state.CustomSouls, _state, false);
    }

    /// <summary>
    /// Dispatcher.Invoke runs synchronously on the UI thread, so continuations that resume
    /// elsewhere can still publish safely.
    /// </summary>
    private void Publish(SoulsPageState state) => Dispatcher.Invoke(() => { _state = state; ApplyChrome(); });

    private void Toast(string message, bool error = false)
        => ToastHost.Show(this, message, error);

    /// <summary>Load the page: ensure premade/custom rows are populated and active selected.
    /// Safe to call multiple times.</summary>
    internal async Task ReloadAsync()
    {
        // A reload during a selection is dropped, not queued; SelectSoulAsync calls it again
        // itself when its write fails.
        if (_loadDepth > 0) return;
        // Taking a new generation also makes any earlier reload still running stale, so the latest
        // reload wins.
        var generation = ++_gesture;
        var stamp = _services.BuildSoulCacheStamp();
        if (_loadAccount != stamp.Account)
            _state = new SoulsPageState([], [], null, false, null, false);
        _loadAccount = stamp.Account;
        Publish(_state with { IsLoading = true, SyncError = null });
        try
        {
            IReadOnlyList<Soul> presets, custom;
            string? active;
            try
            {
                presets = await _services.Backend.GetSystemSoulsAsync();
                // Stale after any new gesture or stamp change; the early return leaves the finally
                // block to decide whether to clear the spinner.
                if (!IsCurrentLoad(generation, stamp)) return;
                var presetOrder = await _services.Backend.GetPresetOrderAsync();
                if (!IsCurrentLoad(generation, stamp)) return;
                presets = SoulsPageState.OrderPresets(presets, presetOrder);
                custom = await _services.Backend.GetSoulsAsync();
                if (!IsCurrentLoad(generation, stamp)) return;
                active = await _services.Backend.GetActiveSoulAsync();
                if (!IsCurrentLoad(generation, stamp)) return;
                var state = _state with
                {
                    Presets = presets,
                    CustomSouls = custom,
                    ActiveSoulId = active,
                    IsLoading = false,
                    SyncError = null
                };
                // The active id is cleared on the backend before it is cleared locally, so the
                // next load does not bring it back.
                if (state.ShouldClearActive)
                {
                    await _services.Backend.SetActiveSoulAsync(null);
                    if (!IsCurrentLoad(generation, stamp)) return;
                    state = state with { ActiveSoulId = null };
                }
                // Only a resolved active soul is cached; a null active leaves the cache as it was.
                if (state.ActiveSoul is { } cached) _services.CacheActiveSoul(cached);
                Publish(state);
            }
            catch (Exception ex)
            {
                // Stale failures are dropped silently; a current failure keeps the existing rows
                // and adds the prefixed error.
                if (!IsCurrentLoad(generation, stamp)) return;
                Publish(_state with
                {
                    IsLoading = false,
                    SyncError = PageErrors.Describe(ex, SoulsPageState.SyncErrorPrefix)
                });
            }
        }
        finally
        {
            // Covers early returns that still own the generation but left IsLoading set. Example:
            // the account switches mid-fetch, IsCurrentLoad fails on the stamp and returns,
            // _gesture still equals generation, and the accounts now differ, so the rows are reset
            // to empty instead of only stopping the spinner.
            if (_gesture == generation && _state.IsLoading)
                Publish(stamp.Account == _services.BuildSoulCacheStamp().Account
                    ? _state with { IsLoading = false }
                    : new SoulsPageState([], [], null, false, null, false));
        }
    }

    // 激活这个灵魂（设当前 soul 上下文）：先乐观切换并缓存，再经 gate 串行写入远端；
    // 期间 depth 计数挡住 reload，免得 load 用远端旧 active 覆盖乐观选中态。
    internal async Task SelectSoulAsync(Soul soul)
    {
        // The account is captured first so that a late write or error can be ignored once the user
        // has switched accounts.
        var account = _services.BuildSoulCacheStamp().Account;
        var gen = ++_loadGeneration;
        // Bumping _gesture makes any running reload stale, so it cannot overwrite the optimistic
        // active id.
        _gesture++;
        _loadDepth++;
        Publish(_state with { ActiveSoulId = soul.Id, IsLoading = false });
        _services.CacheActiveSoul(soul);
        (Window.GetWindow(this) as MainWindow)?.OnActiveSoulChanged();
        var refresh = false;
        try
        {
            try
            {
                await _loadGate.WaitAsync();
                try
                {
                    // Rechecked after taking the gate. Example: A is writing while B (gen 2) and C
                    // (gen 3) wait; B gets the gate, sees _loadGeneration 3, and returns without
                    // writing; C then writes.
                    if (_loadGeneration != gen || _services.BuildSoulCacheStamp().Account != account) return;
                    await _services.Backend.SetActiveSoulAsync(soul.Id); // Soul.Id == slug for presets/customs alike
                }
                finally
                {
                    _loadGate.Release();
                }
            }
            catch (Exception ex)
            {
                // A failure from a superseded selection or an old account gets no toast and no
                // refresh.
                if (_loadGeneration != gen || _services.BuildSoulCacheStamp().Account != account) return;
                Toast(PageErrors.Describe(ex, L.T("切换失败：")), error: true);
                refresh = true;
            }
        }
        finally
        {
            // Decremented before the refresh so that ReloadAsync's depth guard lets it through; if
            // another selection is still in flight, that reload is still skipped.
            _loadDepth--;
        }
        if (refresh)
            await ReloadAsync();
    }

    private async void SelectSoul(object sender, RoutedEventArgs e)
        => await SelectSoulAsync(RowOf(sender).Source);

    /// <summary>
    /// Bumps _gesture to make a running reload stale, runs the action, and shows a success or
    /// prefixed error toast. It then reloads in both cases, but returns without toast or reload if
    /// the account changed meanwhile.
    /// </summary>
    private async Task GestureAction(Func<Task> action, string ok, string failurePrefix)
    {
        var account = _services.BuildSoulCacheStamp().Account;
        _gesture++;
        try
        {
            await action();
            if (_services.BuildSoulCacheStamp().Account != account) return;
            Toast(ok);
        }
        catch (Exception ex)
        {
            if (_services.BuildSoulCacheStamp().Account != account) return;
            Toast(PageErrors.Describe(ex, failurePrefix), true);
        }
        await ReloadAsync();
    }

    /// <summary>
    /// Same flow, but the success text is built from the action's result, as the delete path does
    /// with PageStatus.ForSoulDelete.
    /// </summary>
    private async Task GestureAction<T>(Func<Task<T>> action,
        Func<T, string> ok, string failurePrefix)
    {
        var account = _services.BuildSoulCacheStamp().Account;
        _gesture++;
        try
        {
            var outcome = await action();
            if (_services.BuildSoulCacheStamp().Account != account) return;
            Toast(ok(outcome));
        }
        catch (Exception ex)
        {
            if (_services.BuildSoulCacheStamp().Account != account) return;
            Toast(PageErrors.Describe(ex, failurePrefix), true);
        }
        await ReloadAsync();
    }

    /// <summary>
    /// Edit mode is local view state only and is never sent to the backend.
    /// </summary>
    private void ToggleEdit(object sender, RoutedEventArgs e)
        => Publish(_state with { IsEditing = !_state.IsEditing });

    private async void Create(object sender, RoutedEventArgs e)
    {
        // At the soul cap, the upgrade dialog replaces the editor and nothing is added.
        if (!_state.CanAddMore(_services.Entitlements.SoulCap))
        {
            UpgradeDialog.For(null, Window.GetWindow(this), UpgradeReason.SoulCap).ShowDialog();
            return;
        }
        var dialog = SoulEditorDialog.ForCreate(Window.GetWindow(this));
        // A cancelled editor leaves everything as it was.
        if (dialog.ShowDialog() != true) return;
        await GestureAction(
            () => _services.Backend.AddSoulAsync(
                dialog.Result.Id, dialog.Result.DisplayName,
                dialog.Result.Emoji, dialog.Result.PromptText, dialog.Result.Tagline),
            L.T("已添加。"), L.T("添加失败："));
    }

    private async void Edit(object sender, RoutedEventArgs e)
    {
        var soul = RowOf(sender).Source;
        var dialog = SoulEditorDialog.ForEdit(soul, Window.GetWindow(this));
        if (dialog.ShowDialog() != true) return;
        // The existing soul.Id is passed unchanged, so editing never changes a soul's id; only the
        // create path takes an id from the dialog.
        await GestureAction(
            () => _services.Backend.UpdateSoulAsync(
                soul.Id, dialog.Result.DisplayName, dialog.Result.Emoji,
                dialog.Result.PromptText, dialog.Result.Tagline),
            L.T("已保存。"), L.T("保存失败："));
    }

    private void ContextMenu(object sender, ContextMenuEventArgs e)
    {
        // Marked handled to suppress the default menu, then the page builds its own for the row.
        e.Handled = true;
        ShowMenu((FrameworkElement)sender);
    }

    private void MenuClick(object sender, RoutedEventArgs e) => ShowMenu((FrameworkElement)sender);

    private void ShowMenu(FrameworkElement target)
    {
        var row = RowOf(target);
        var menu = new ContextMenu { PlacementTarget = target };
        // Preset rows only get the move items; edit and delete appear for custom rows only.
        if (!row.IsPresetSection)
        {
            // Each item calls its handler with the row's element as sender, so RowOf resolves the
            // same row again.
            menu.Items.Add(ActionMenus.Item(L.T("编辑"), "\uE70F", () => Edit(target, new RoutedEventArgs()), false, true));
        }
        menu.Items.Add(ActionMenus.Item(L.T("上移"), "\uE74A", () => MoveUp(target, new RoutedEventArgs()), false, row.CanMoveUp));
        menu.Items.Add(ActionMenus.Item(L.T("下移"), "\uE74B", () => MoveDown(target, new RoutedEventArgs()), false, row.CanMoveDown));
        if (!row.IsPresetSection)
        {
            menu.Items.Add(ActionMenus.Item(L.T("删除"), "\uE74D", () => Delete(target, new RoutedEventArgs()), true, !row.IsPresetSection));
        }
        ActionMenus.Open(menu);
    }

    private async void Delete(object sender, RoutedEventArgs e)
    {
        var soul = RowOf(sender).Source;
        await GestureAction(
            () => _services.Backend.DeleteSoulAsync(soul.Id),
            PageStatus.ForSoulDelete,
            L.T("删除失败："));
    }

    private async void MoveUp(object sender, RoutedEventArgs e) => await Move(RowOf(sender), true);

    private async void MoveDown(object sender, RoutedEventArgs e) => await Move(RowOf(sender), false);

    // 重排这一行：落盘路径由段选择——预设段走 SetPresetOrderAsync，自定义段走 ReorderSoulsAsync。
    // 先乐观发布新顺序；落盘失败且期间没有新手势时 toast 并重新加载。
    private async Task Move(SoulRow row, bool up)
    {
        // row.Index indexes into the list of the row's own section.
        var source = row.IsPresetSection ? _state.Presets : _state.CustomSouls;
        var plan = up ? SoulReorder.MoveUp(source, row.Index) : SoulReorder.MoveDown(source, row.Index);
        // A null plan ends the move with no publish and no backend call.
        if (plan is null) return;

        var account = _services.BuildSoulCacheStamp().Account;
        // The new generation makes a running reload stale, so it cannot overwrite the optimistic
        // order.
        var gen = ++_gesture;
        Publish(row.IsPresetSection
            ? _state with { Presets = plan.Items }
            : _state with { CustomSouls = plan.Items });

        try
        {
            // On success nothing else happens: there is no toast and no reload, and the optimistic
            // order stays.
            if (row.IsPresetSection)
                await _services.Backend.SetPresetOrderAsync(plan.Ids);
            else
                await _services.Backend.ReorderSoulsAsync(plan.Ids);
        }
        catch (Exception ex)
        {
            // If another gesture started in the meantime, that gesture's own reload owns the view,
            // so this failure stays silent.
            if (_gesture != gen || _services.BuildSoulCacheStamp().Account != account) return;
            Toast(PageErrors.Describe(ex, L.T("排序保存失败：")), error: true);
            await ReloadAsync();
        }
    }

    // 帮手：取 handler sender 的 DataContext 作为数据源行。
    private static SoulRow RowOf(object sender) => (SoulRow)((FrameworkElement)sender).DataContext;

    private void Back(object sender, RoutedEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.SelectPage(ShellItem.Settings);

    /// <summary>
    /// A load is current only if no gesture has bumped _gesture since it began and the whole stamp
    /// still equals a fresh one.
    /// </summary>
    private bool IsCurrentLoad(long generation, SoulCacheStamp stamp)
        => _gesture == generation
            && stamp == _services.BuildSoulCacheStamp();
}
