using System.Threading;
using Zendalin.Core.Preferences;

namespace Zendalin.Core.Announcements;

/// <summary>
/// The app's announcement host. It fetches the list and keeps the last good copy when a fetch fails.
/// It keeps the inbox's local state on the device and flushes the event outbox. Images are cached ahead
/// of time, because a popup or home card is only offered once its art is on disk.
/// </summary>
public sealed class AnnouncementCenter
{
    public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(3);

    private IPreferenceStore _prefs;
    private Func<CancellationToken, Task<AnnouncementList>> _fetch;
    private Func<Announcement, CancellationToken, Task<bool>> _ensureImages;
    private Func<Announcement, bool> _imagesReady;
    private AnnouncementEventOutbox _outbox;
    private Func<bool> _isEnabled;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Lock _sync = new();
    private AnnouncementList _list = AnnouncementList.Empty;
    private DateTimeOffset? _fetchedAt;
    private bool _popupShownThisSession;
    private int _epoch;
    /// <summary>
    /// Ids are compared ordinally, so two ids that differ only in case are tracked separately.
    /// </summary>
    private readonly HashSet<string> _homeCardsShown = new(StringComparer.Ordinal);

    public AnnouncementCenter(IPreferenceStore prefs,
        Func<CancellationToken, Task<AnnouncementList>> fetch,
        Func<Announcement, CancellationToken, Task<bool>> ensureImages,
        Func<Announcement, bool> imagesReady,
        AnnouncementEventOutbox outbox,
        Func<bool> isEnabled,
        Func<DateTimeOffset>? clock = null)
    {
        _prefs = prefs;
        _fetch = fetch;
        _ensureImages = ensureImages;
        _imagesReady = imagesReady;
        _outbox = outbox;
        _isEnabled = isEnabled;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public event Action? Changed;

    /// <summary>The feature switch, read live; a failing switch counts as off.</summary>
    public bool IsEnabled => IsOn();

    /// <summary>The cached list, or the empty list while the feature is off.</summary>
    public AnnouncementList Current
    {
        get
        {
            // The switch is read before taking the lock, so a slow or throwing switch never runs
            // while the lock is held.
            if (!IsOn()) return AnnouncementList.Empty;
            lock (_sync) return _list;
        }
    }

    /// <summary>Whether the cached list has outlived its refresh budget (or never loaded) — the startup poll checks this.</summary>
    public bool IsStale(DateTimeOffset now)
    {
        // Stale when nothing has loaded yet, when the clock reads earlier than the fetch (a
        // negative age), or when the age has reached 300 s. A list fetched 299 s ago is fresh and
        // one fetched 300 s ago is stale. Because a backward clock counts as stale, setting the
        // clock back cannot keep an old list forever.
        lock (_sync) return _fetchedAt is not { } f || now - f < TimeSpan.Zero || now - f >= TimeSpan.FromSeconds(300);
    }

    /// <summary>
    /// Drains the outbox, fetches the list (keeping the last good copy on any failure), caches the images
    /// of pending popups and home cards, and notifies. While the feature is off the cached list is dropped.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        if (!IsOn())
        {
            bool hadItems;
            lock (_sync) hadItems = _list.Items.Count > 0;
            // Clearing fetchedAt as well makes IsStale report stale, so the first refresh after
            // the feature comes back fetches at once.
            Swap(AnnouncementList.Empty, null);
            // Handlers are notified only when there was something visible to clear.
            if (hadItems) Raise();
            return false;
        }
        int epoch;
        // The epoch is captured before any await. Reset increments it, so an answer that arrives
        // after a reset is recognised and dropped further down.
        lock (_sync) epoch = _epoch;
        await _outbox.FlushAsync(ct).ConfigureAwait(false);

        AnnouncementList fresh;
        // The bare catch also swallows cancellation, so a cancelled refresh returns false and
        // leaves the cached list in place.
        try { fresh = await _fetch(ct).ConfigureAwait(false); }
        catch { return false; }   // network / 5xx / decode: keep the cached list; try again later
        // A reset may land while the fetch is in flight; the old server's answer must not resurrect
        // the signed-out session's inbox.
        lock (_sync) { if (_epoch != epoch) return false; }

        // The list is published before any image work, so a slow or failing download never hides
        // the new list. The timestamp is the time the fetch finished.
        Swap(fresh, _clock());
        var state = AnnouncementLocalStore.Load(_prefs.Load()).Records;
        foreach (var item in fresh.Items)
        {
            if (!item.Active || !item.Popup || item.Images.Count == 0) continue; // the inbox needs no art
            if (_imagesReady(item)) continue;                     // every variant already on disk
            // Popups already done for this device get no art, since they will not be offered
            // again.
            if (AnnouncementEffectiveState.Of(item, state.GetValueOrDefault(item.Id)).Done) continue;
            try { await _ensureImages(item, ct).ConfigureAwait(false); } catch { /* the next arrival retries */ }
        }
        // Popup art is fetched first, then the first page of each pending home card.
        await EnsureImagesForAsync(fresh.Items, state, ct).ConfigureAwait(false);
        Raise();
        return true;
    }

    /// <summary>Foreground launch/resume: the once-per-session marker.</summary>
    public void BeginForegroundSession()
    {
        lock (_sync) _popupShownThisSession = false;
    }

    /// <summary>
    /// The one at-most-once popup decision for this foreground session, taken before any modal UI opens.
    /// Records the shown event on the device and returns what to present, or null.
    /// </summary>
    public Announcement? TakePopup(string appVersion, bool onboardingCompleted, bool blocked)
    {
        if (!IsOn()) return null;
        var now = _clock();
        var store = AnnouncementLocalStore.Load(_prefs.Load());
        Announcement picked;
        AnnouncementLocalRecord record;
        lock (_sync)
        {
            var popupId = AnnouncementDecision.PickPopup(new AnnouncementPopupInput(
                now, appVersion,
                store.WhatsNewSeenVersion,
                onboardingCompleted, blocked,
                _popupShownThisSession, store.GlobalLastPopAt,
                _list.Settings.MinIntervalHours,
                _list.Items, store.Records, _imagesReady)).PopId;
            var found = popupId is null ? null : _list.Items.FirstOrDefault(a => a.Id == popupId);
            if (found is null) return null;
            picked = found;
            // Setting the flag inside the same lock as the pick means two concurrent callers
            // cannot both be handed a popup.
            _popupShownThisSession = true;   // any attempt counts this session, shown or offline-failed
        }
        record = AnnouncementLocalRecord.Apply(store.Record(picked.Id), picked,
            AnnouncementEventType.Shown, AnnouncementPlacement.App, now);
        store = store.With(picked.Id, record);
        // An upgrade popup advances only the seen version, so it does not start the min-interval
        // gap for other popups. When appVersion does not parse, the stored version is kept.
        if (picked.Trigger.Type == AnnouncementTriggerType.Upgrade)
            store = store with { WhatsNewSeenVersion = Update.UpdateCheck.ParseVersion(appVersion) ?? store.WhatsNewSeenVersion };
        else
            store = store with { GlobalLastPopAt = now };
        _prefs.Update(store.SaveTo);
        Enqueue(new AnnouncementEvent(picked.Id, picked.Revision, AnnouncementEventType.Shown,
            AnnouncementPlacement.App, 1, now));
        Raise();
        return picked;
    }

    /// <summary>
    /// Records a user event locally when it touches the local row (<see cref="AnnouncementLocalRecord.Touches"/>),
    /// so the inbox reflects it at once, and queues it for the outbox.
    /// </summary>
    public void Record(AnnouncementEvent ev, Announcement item)
    {
        if (AnnouncementLocalRecord.Touches(ev.Type, ev.Placement))
        {
            var store = AnnouncementLocalStore.Load(_prefs.Load());
            var record = AnnouncementLocalRecord.Apply(store.Record(item.Id), item, ev.Type, ev.Placement, ev.At);
            _prefs.Update(store.With(item.Id, record).SaveTo);
        }
        Enqueue(ev);
        Raise();
    }

    /// <summary>Inbox view: the visible items with the unread count.</summary>
    public AnnouncementInboxResult Inbox()
    {
        var state = AnnouncementLocalStore.Load(_prefs.Load()).Records;
        return AnnouncementDecision.Inbox(Current.Items, state);
    }

    /// <summary>The inbox list exactly as the screen shows it (same visibility + order as
    /// <see cref="Inbox"/>), each row with its derived state.</summary>
    public IReadOnlyList<AnnouncementInboxRow> InboxRows()
    {
        var result = Inbox();
        var state = AnnouncementLocalStore.Load(_prefs.Load()).Records;
        return AnnouncementInboxRow.Build(result, state, _clock());
    }

    public int UnreadCount => Inbox().UnreadCount;

    public Announcement? Find(string id) => Current.Items.FirstOrDefault(a => a.Id == id);

    public bool ImagesReady(Announcement item) => _imagesReady(item);

    /// <summary>Caches every image of one item; true when nothing is missing afterwards. Never throws.</summary>
    public async Task<bool> EnsureImagesAsync(Announcement item, CancellationToken ct = default)
    {
        // An item with no images, or with all of them on disk, reports true without calling the
        // downloader.
        if (item.Images.Count == 0 || _imagesReady(item)) return true;
        try { return await _ensureImages(item, ct).ConfigureAwait(false); }
        catch { return false; }
    }

    /// <summary>
    /// Caches the first page's art for every inbox row that has a thumbnail, so the inbox shows art at once.
    /// Notifies when anything was filled. Never throws.
    /// </summary>
    public async Task<bool> EnsureThumbnailsAsync(CancellationToken ct = default)
    {
        var filled = false;
        foreach (var item in Inbox().Items)
        {
            if (item.Thumbnail is null) continue;
            var firstPage = FirstPageOnly(item);
            if (_imagesReady(firstPage)) continue;
            try
            {
                if (await _ensureImages(firstPage, ct).ConfigureAwait(false)) filled = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { /* next attempt or the next arrival retries */ }
        }
        if (filled) Raise();
        return filled;
    }

    /// <summary>A card without a thumbnail is text only and always ready; otherwise its first page's
    /// art must be on disk.</summary>
    public bool HomeCardImageReady(Announcement item)
    {
        if (item.Thumbnail is null) return true;
        // A throwing readiness check counts as not ready, so a card is never offered without its
        // art.
        try { return _imagesReady(FirstPageOnly(item)); }
        catch { return false; }
    }

    /// <summary>
    /// The home card to show, or null: the one the decision picks among the items whose card art is ready.
    /// </summary>
    public Announcement? HomeCard()
    {
        if (!IsOn()) return null;
        var state = AnnouncementLocalStore.Load(_prefs.Load()).Records;
        AnnouncementList list;
        lock (_sync) list = _list;
        var pick = AnnouncementDecision.PickHomeCard(list.Items, state, HomeCardImageReady);
        // The id is resolved against the same snapshot it was picked from, so a concurrent swap
        // cannot return an item from a different list.
        return pick is null ? null : list.Items.FirstOrDefault(a => a.Id == pick);
    }

    /// <summary>
    /// Background-caches what <see cref="HomeCard"/> may show and notifies when anything was filled. Never throws.
    /// </summary>
    public async Task<bool> EnsureHomeCardImagesAsync(CancellationToken ct = default)
    {
        if (!IsOn()) return false;
        AnnouncementList list;
        // The snapshot is taken under the lock, then iterated outside it, so the awaits below
        // never hold the lock.
        lock (_sync) list = _list;
        var filled = await EnsureImagesForAsync(list.Items, AnnouncementLocalStore.Load(_prefs.Load()).Records, ct)
                  .ConfigureAwait(false);
        if (filled) Raise();
        return filled;
    }

    /// <summary>Queues the card's shown event once per item for the lifetime of this host.</summary>
    public bool RecordHomeCardShown(Announcement item)
    {
        if (!IsOn()) return false;
        lock (_sync)
        {
            // HashSet.Add returns false for an id already present. The set is cleared by neither
            // Reset nor BeginForegroundSession, so each id is queued at most once per instance.
            if (!_homeCardsShown.Add(item.Id)) return false;
        }
        Enqueue(new AnnouncementHomeCard(item).Event(AnnouncementEventType.Shown, _clock()));
        return true;
    }

    public void DismissHomeCard(Announcement item)
    {
        Record(new AnnouncementHomeCard(item).Event(AnnouncementEventType.Dismiss, _clock()), item);
    }

    /// <summary>Records the click and returns the link the card opens.</summary>
    public string? ClickHomeCard(Announcement item)
    {
        var card = new AnnouncementHomeCard(item);
        Record(card.Event(AnnouncementEventType.Click, _clock()), item);
        return card.WebsiteUrl;
    }

    /// <summary>
    /// This requires at least one page, because Pages[0] throws on an empty list.
    /// HomeCardImageReady turns that throw into "not ready".
    /// </summary>
    private static Announcement FirstPageOnly(Announcement e) => e with { Pages = [e.Pages[0]] };

    private async Task<bool> EnsureImagesForAsync(IReadOnlyList<Announcement> items,
        IReadOnlyDictionary<string, AnnouncementLocalRecord> state, CancellationToken ct)
    {
        var filled = false;
        foreach (var item in items)
        {
            if (!item.Active || !item.Home || HomeCardImageReady(item)) continue;
            if (AnnouncementEffectiveState.Of(item, state.GetValueOrDefault(item.Id)).Done) continue;
            try
            {
                // The first page only: that is all the card draws.
                if (await _ensureImages(FirstPageOnly(item), ct).ConfigureAwait(false)) filled = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { /* next attempt or the next arrival retries */ }
        }
        return filled;
    }

    /// <summary>Stops showing the server's announcements at once — UI state only; local records are kept
    /// for when it comes back.</summary>
    public void Reset()
    {
        lock (_sync)
        {
            // Bumping the epoch makes an in-flight RefreshAsync discard its result instead of
            // restoring the cleared list.
            _epoch++;
            _list = AnnouncementList.Empty;
            _fetchedAt = null;
            _popupShownThisSession = false;
        }
        Raise();
    }

    /// <summary>Queues the event and flushes the outbox in the background.</summary>
    private void Enqueue(AnnouncementEvent ev)
    {
        _outbox.Add(ev);
        // The flush runs in the background and its result is discarded, so the UI thread that
        // records an event never waits on the network.
        _ = Task.Run(Flush);
    }

    /// <summary>
    /// The flush is given no token, so no caller's cancellation can abandon events that are already
    /// queued.
    /// </summary>
    private Task<int> Flush() => _outbox.FlushAsync(CancellationToken.None);

    private void Swap(AnnouncementList fresh, DateTimeOffset? fetchedAt)
    {
        lock (_sync) { _list = fresh; _fetchedAt = fetchedAt; }
    }

    private bool IsOn()
    {
        try { return _isEnabled(); }
        catch { return false; }
    }

    private void Raise()
    {
        try { Changed?.Invoke(); } catch { /* a handler fault must not escape the refresh task */ }
    }
}
