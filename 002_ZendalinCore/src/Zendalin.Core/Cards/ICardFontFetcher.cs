/*
 * Contract for looking up the current card font, which may be null, and downloading it.
 */
namespace Zendalin.Core.Cards;

/// <summary>问服务端当前的卡片字体,并把字体文件下载到指定路径。</summary>
public interface ICardFontFetcher
{
    Task<RemoteCardFont?> CurrentAsync(CancellationToken ct);
    Task DownloadAsync(RemoteCardFont font, string destination, CancellationToken ct);
}
