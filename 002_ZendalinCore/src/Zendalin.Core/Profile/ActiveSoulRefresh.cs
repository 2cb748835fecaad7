using System.Threading;

namespace Zendalin.Core.Profile;

/// <summary>
/// The result of one refresh attempt. Accepted with a null <see cref="Active"/> is an
/// applied clear — the fetch yielded no soul; rejected means nothing was applied.
/// </summary>
public sealed record ActiveSoulRefreshResult(bool Accepted, Soul? Active);

/// <summary>
/// One attempt to bring the active soul in sync with the server. It stamps the soul
/// cache, fetches outside any lock, then applies under the decision lock only if the
/// attempt was not cancelled, no newer attempt has begun since this one's own stamp,
/// and the stamp still matches. An accepted non-null soul is cached.
/// </summary>
public sealed class ActiveSoulRefresh
{
    private readonly System.Threading.Lock Gate = new();

    // Bumped at every attempt's own stamp, under the gate. Two attempts may capture
    // the same stamp, so the stamp cannot identify an attempt — this can: a later
    // generation means a newer attempt whose intent supersedes this one's.
    private long Generation;
    private readonly System.Func<SoulCacheStamp> Current;
    private readonly System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<Soul?>> Fetch;
    private readonly System.Action<Soul> Cache;
    private readonly System.Func<System.Func<ActiveSoulRefreshResult>,
                                 System.Threading.Tasks.Task<ActiveSoulRefreshResult>> Commit;

    public ActiveSoulRefresh(
        System.Func<SoulCacheStamp> current,
        System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<Soul?>> fetch,
        System.Action<Soul> cache,
        System.Func<System.Func<ActiveSoulRefreshResult>, System.Threading.Tasks.Task<ActiveSoulRefreshResult>> commit)
    {
        Current = current;
        Fetch = fetch;
        Cache = cache;
        Commit = commit;
    }

    /// <summary>
    /// The commit delegate runs the decision (stamp compare + set-or-clear) and returns
    /// its result; it is expected to serialize that decision against other writers.
    /// </summary>
    public async System.Threading.Tasks.Task<ActiveSoulRefreshResult> RefreshAsync(
        System.Threading.CancellationToken ct = default)
    {
        System.Int64      generation;
        SoulCacheStamp? stamp;
        // The stamp read and the generation bump happen under one gate entry, so no other attempt
        // can bump between them. Each attempt then owns a distinct generation, even when two
        // attempts capture equal stamps.
        using (Gate.EnterScope())
        {
            stamp = Current();
            generation = ++Generation;
        }

        // With no account there is nothing to fetch for, so the attempt is rejected before any
        // network call.
        if (stamp.Account is null)
            return new ActiveSoulRefreshResult(false, null);

        // The fetch runs outside the gate, so a slow fetch never blocks another attempt from
        // taking its stamp.
        var fetched = await Fetch(ct).ConfigureAwait(false);
        return await Commit(() =>
        {
            using (Gate.EnterScope())
            {
                // Record equality compares all four stamp fields by value. A change to any one of
                // them, a newer generation or a cancellation makes this fetch stale.
                if (ct.IsCancellationRequested || generation != Generation || Current() != stamp)
                    return new ActiveSoulRefreshResult(false, null);

                // A null fetch is still accepted as a clear, but nothing is written to the cache.
                if (fetched is not null) Cache(fetched);
                return new ActiveSoulRefreshResult(true, fetched);
            }
        }).ConfigureAwait(false);
    }
}
