/*
 * Covers the user-data jobs and page models: revision-driven sync of phrases and knowledge,
 * dictionary and phrase editing, knowledge caps, recorded history with remote sync, and insight
 * statistics. Each test builds its objects directly with in-memory preferences and lambda
 * fetchers, so the assertions can count the remote calls and check the final page state. History
 * files are written to a temporary directory that Dispose deletes recursively.
 */
using Xunit;
using Zendalin.Core.Context;
using Zendalin.Core.History;
using Zendalin.Core.Insights;
using Zendalin.Core.Pages;
using Zendalin.Core.Preferences;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
using Zendalin.Core.UserData;

namespace Zendalin.Tests;

public sealed class DataJobsTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own empty directory.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public async Task RemoteRevisionsPullOnlyTheKindsThatChanged()
    {
        var prefs = new InMemoryPreferenceStore();
        var fetched = new List<UserDataKind>();
        // The fetch lambda locks the list because refreshes of different kinds may add to it at
        // the same time.
        var cache = new AccountContextCache(prefs, () => "a", (kind, _) => { lock (fetched) fetched.Add(kind); return Task.FromResult("[]"); });
        var revs = UserDataRevs.From([new(UserDataKind.Phrases, 1), new(UserDataKind.Knowledge, 1)]);
        // The refresh lambdas capture the variable revs rather than its value, so after revs is
        // reassigned further on, the Phrases refresh reads revision 2.
        var sync = new UserDataSync(prefs, () => "a", () => true, new Dictionary<UserDataKind, Func<CancellationToken, Task<bool>>>
        {
            [UserDataKind.Phrases] = _ => cache.RefreshAsync(UserDataKind.Phrases, revs.Of(UserDataKind.Phrases)),
            [UserDataKind.Knowledge] = _ => cache.RefreshAsync(UserDataKind.Knowledge, revs.Of(UserDataKind.Knowledge)),
        });

        // The first quota fetches both kinds; the second, with the same revisions, fetches
        // nothing; the third bumps only Phrases from 1 to 2, so Phrases is fetched twice and
        // Knowledge once.
        sync.OnQuota(revs);
        await sync.Idle;
        sync.OnQuota(revs);
        revs = UserDataRevs.From([new(UserDataKind.Phrases, 2), new(UserDataKind.Knowledge, 1)]);
        sync.OnQuota(revs);
        await sync.Idle;

        Assert.Equal(2, fetched.Count(kind => kind == UserDataKind.Phrases));
        Assert.Single(fetched, kind => kind == UserDataKind.Knowledge);
    }

    [Fact]
    public void DictionaryAddsOnlyNewTermsAndAnEditReplacesOneForSubmit()
    {
        // The input is split on both the ASCII comma and "、"; "Zendalin" already exists, so only
        // two terms are added, and the visible rows come back sorted.
        var (page, added) = new DictionaryPageState(["Zendalin"]).WithEntriesAdded("Zendalin, 小Ni、Ask");

        Assert.Equal(2, added);
        Assert.Equal(["Ask", "小Ni", "Zendalin"], page.VisibleRows.Select(row => row.Term));
        // Editing entry 0 to "Zendalin Pro" yields a submit list in which "Zendalin" is gone and
        // the new text comes last; changing the text to an existing term such as "Ask" gives no
        // submit list.
        var edit = DictionaryEntryEditState.For(page, 0)!.WithText("Zendalin Pro");
        Assert.True(edit.CanSave);
        Assert.Equal(["小Ni", "Ask", "Zendalin Pro"], edit.EntriesToSubmit);
        Assert.Null(edit.WithText("Ask").EntriesToSubmit);
    }

    [Fact]
    public async Task PhraseAddIsOneMutationReplayedUnderItsIdAndAdoptedByRevision()
    {
        var state = new PhrasesPageState([new ServerPhrase("p1", "Home", "1 Main St")]);
        // "home" clashes with the existing "Home" despite the different case, so no operation is
        // produced.
        Assert.Null(state.AddOp(new ServerPhrase("p2", "home", "x")));
        var op = state.AddOp(new ServerPhrase("p2", "Work", "2 Side St"))!;
        var ids = new List<string>();

        // The first send throws HttpRequestException, and the retry must carry the same mutation
        // id; the second send applies the operations to the current items at revision 5.
        var result = await PhraseMutation.Create(op).SendAsync((id, ops, _) =>
        {
            ids.Add(id);
            return ids.Count == 1
                ? throw new HttpRequestException()
                : Task.FromResult(new PhraseList(PhraseOps.ApplyOps(state.Items, ops), 5));
        });
        state = state.Adopt(result, "a");

        Assert.Equal(ids[0], ids[1]);
        Assert.Equal(["Home", "Work"], state.Items.Select(phrase => phrase.Name));
        // Adopting a list at revision 4, older than the adopted 5, returns the same state
        // unchanged.
        Assert.Same(state, state.Adopt(new PhraseList([], 4), "a"));
        Assert.False(state.CanAddMore(new FreeCapPolicy(2)));
    }

    [Fact]
    public void KnowledgeDraftsStopAtTheFreeCapAndCountOnlyWhenTheServerKeepsThem()
    {
        var cap = KnowledgeCapPolicy.ForMax(1);
        // A blank note title is taken from the first line of the body, and a blank URL title from
        // the host; a file: URL is refused with null.
        var note = KnowledgeDraft.FromNote(KnowledgeDraft.NewId(), " ", "First line\nmore")!;
        var url = KnowledgeDraft.FromUrl(KnowledgeDraft.NewId(), "", "https://example.com/a")!;

        var items = KnowledgePageState.WithItemAdded([], note, cap);

        Assert.Equal(("First line", "example.com"), (note.Title, url.Title));
        Assert.Null(KnowledgeDraft.FromUrl("x", "t", "file:///c:/notes.txt"));
        // With a cap of one, adding a second item returns the same list, so the URL draft is not
        // counted as accepted, and a page holding two items shows the over-cap notice.
        Assert.Same(items, KnowledgePageState.WithItemAdded(items, url, cap));
        Assert.False(KnowledgeDraft.WasAccepted(items, url.Id));
        Assert.NotNull(new KnowledgePageState([note, url], cap).OverCapNotice);
    }

    [Fact]
    public async Task RecordedHistoryPagesByKindAndSyncSendsDeletesAndAddsRemoteRows()
    {
        var now = DateTimeOffset.UtcNow;
        var at = now.ToUnixTimeMilliseconds();
        var store = new JsonFileHistoryStore(Path.Combine(dir, "history.json"));
        var deleted = new List<string>();
        // The remote log has request id r3 and is one second newer than the local ask r2, which is
        // newer than the local dictation r1.
        var remote = new ServerInteractionLog("ask", "r3", true, "q", "answer", at - 1000, "phone", "ios");
        var sync = new HistorySyncCoordinator(store, new InMemoryPreferenceStore(), () => new Entitlements(), "pc",
            _ => Task.FromResult(new InteractionLogsPage([remote], null)),
            (id, _) => { deleted.Add(id); return Task.CompletedTask; },
            (_, _) => Task.CompletedTask);
        store.AppendRecorded(InteractionKind.Dictation, "hello", at - 3000, "ok", "r1", null);
        store.AppendRecorded(InteractionKind.SpeechQuestion, "reply", at - 2000, "ok", "r2", null, "question");

        var dictations = await store.ReadPageAsync(HistoryFilter.Dictate);
        Assert.Equal(["hello"], dictations.Items.Select(log => log.OutputText));
        // Deleting the local dictation makes the next sync send a delete for its request id r1 and
        // merge in the remote r3, so the Ask filter lists "answer" before "reply" and r1 is no
        // longer on the page.
        sync.Delete(dictations.Items[0].Id);

        Assert.True(await sync.SyncNowAsync(now));
        Assert.Equal(["r1"], deleted);
        var asks = await store.ReadPageAsync(HistoryFilter.Ask);
        Assert.Equal(["answer", "reply"], asks.Items.Select(log => log.OutputText));
        Assert.Equal(["r3", "r2"], (await store.ReadPageAsync()).Items.Select(log => log.RequestId));

        // After the file is overwritten with truncated JSON, appending leaves that content as it
        // is instead of replacing it.
        File.WriteAllText(store.Path, "[{\"Id\":1,");
        store.AppendRecorded(InteractionKind.Dictation, "later", at, "ok", "r4", null);
        Assert.Equal("[{\"Id\":1,", File.ReadAllText(store.Path));
    }

    [Fact]
    public void InsightStreaksForgiveAnEmptyTodayAndSentencesNeedTwoOfAThing()
    {
        var today = new DateOnly(2025, 3, 10);

        // Today has no entry; the dates include a day given twice and one 400 days back, and the
        // expected Streaks value must hold despite both.
        var streaks = ZendalinInsights.StreaksOf([today.AddDays(-1), today.AddDays(-2), today.AddDays(-5), today.AddDays(-5), today.AddDays(-400)], today);

        Assert.Equal(new ZendalinInsights.Streaks(3, 2, 2), streaks);
        Assert.Equal([("run", 2)], ZendalinInsights.Sentences(3600, 100).Select(s => (s.Id, s.Count ?? 0)));
        // Sentences(3600, 100) gives exactly one sentence, "run" with count 2, while Sentences(59,
        // 0) gives only the fallback sentence.
        Assert.Equal(ZendalinInsights.SentenceKind.Fallback, Assert.Single(ZendalinInsights.Sentences(59, 0)).Kind);
    }
}
