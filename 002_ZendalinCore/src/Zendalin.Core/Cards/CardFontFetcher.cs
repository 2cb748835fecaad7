/*
 * Wraps two caller-supplied delegates as an ICardFontFetcher. Each interface method forwards its
 * arguments unchanged to the matching delegate and returns that delegate's task.
 */
namespace Zendalin.Core.Cards;

/// <summary>用一对委托实现「问默认值」和「下载」两步,免得各写一份实现。</summary>
public sealed class DelegateCardFontFetcher : ICardFontFetcher
{
    private readonly Func<CancellationToken, Task<RemoteCardFont?>> current;
    private readonly Func<RemoteCardFont, string, CancellationToken, Task> download;

    /// <summary>
    /// Neither delegate is checked here, so a null one only fails when its method is first invoked.
    /// </summary>
    public DelegateCardFontFetcher(
        Func<CancellationToken, Task<RemoteCardFont?>> current,
        Func<RemoteCardFont, string, CancellationToken, Task> download)
    {
        this.current = current;
        this.download = download;
    }

    public Task<RemoteCardFont?> CurrentAsync(CancellationToken ct) => current(ct);

    public Task DownloadAsync(RemoteCardFont font, string destination, CancellationToken ct) => download(font, destination, ct);
}
