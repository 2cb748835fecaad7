/*
 * Gathers the side effects an update needs: fetching the manifest as text, downloading with byte
 * progress, checking, reading, deleting and moving files, and launching an executable with
 * arguments, which returns a bool.
 */
namespace Zendalin.Core.Update;

/// <summary>更新流程要用到的网络、文件与进程操作。</summary>
public interface IUpdateHost
{
    Task<string> FetchManifestAsync(CancellationToken ct);

    Task DownloadAsync(string url, string destinationPath, IProgress<long> bytesSoFar, CancellationToken ct);

    bool Exists(string path);

    Stream OpenRead(string path);

    void Delete(string path);

    void Move(string from, string to);

    bool Launch(string exePath, IReadOnlyList<string> arguments);
}
