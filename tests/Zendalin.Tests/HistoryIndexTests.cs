/*
 * Checks that JsonFileHistoryStore returns pages newest first, continues from a cursor with a kind
 * filter, and notices when the JSON file is rewritten outside the store. Each test instance works
 * in its own temporary directory, which Dispose deletes.
 */
using Xunit;
using Zendalin.Core.History;

namespace Zendalin.Tests;

public sealed class HistoryIndexTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public async Task PagesComeFromTheIndexAndAnOutsideEditRebuildsIt()
    {
        var path = Path.Combine(dir, "history.json");
        var store = new JsonFileHistoryStore(path, Path.Combine(dir, "recordings"));
        // Ids 1 to 5 with CreatedAt rising by id; even ids are speech questions and odd ids are
        // dictations.
        store.Save(Enumerable.Range(1, 5)
            .Select(i => new InteractionLog(i, i % 2 == 0 ? InteractionKind.SpeechQuestion : InteractionKind.Dictation, $"in{i}", $"out{i}", 1_700_000_000_000 + i))
            .ToList());

        var first = await store.ReadPageAsync(HistoryFilter.All, null, 2);
        Assert.Equal([5, 4], first.Items.Select(l => l.Id));
        Assert.True(first.HasMore);
        // A second store on the same file, with the Dictate filter and a cursor after id 4,
        // returns the odd ids 3 and 1 and reports no more.
        var next = await new JsonFileHistoryStore(path).ReadPageAsync(HistoryFilter.Dictate, HistoryCursor.For(first.Items[^1]), 2);
        Assert.Equal([3, 1], next.Items.Select(l => l.Id));
        Assert.False(next.HasMore);

        File.WriteAllText(path, """[{"Id":9,"Kind":"speechQuestion","InputText":"","OutputText":"x","CreatedAt":1700000000999}]""");
        // The write time is moved a minute ahead so the outside edit differs from what the store
        // last read, and the next read returns only id 9.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        Assert.Equal([9], (await store.ReadPageAsync()).Items.Select(l => l.Id));
    }
}
