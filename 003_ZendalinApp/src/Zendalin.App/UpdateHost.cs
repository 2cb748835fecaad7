/*
 * Supplies the update flow with its network and file operations. The manifest fetch and the
 * payload download go through the shared HttpClient, file checks, reads, deletes and moves go
 * straight to the file system, and launching is handed to the SelfInstaller. No state is held
 * beyond those two injected objects.
 */
using System;
using System.Collections.Generic;
using Zendalin.Platform;

namespace Zendalin.App;

/// <summary>
/// Zendalin update flow host bridging <see cref="Zendalin.Core.Update"/> to a real Windows App.
/// </summary>
internal sealed class UpdateHost : Zendalin.Core.Update.IUpdateHost
{
    private readonly System.Net.Http.HttpClient _http;
    private readonly SelfInstaller _installer;

    public UpdateHost(System.Net.Http.HttpClient http, SelfInstaller installer)
    {
        _http = http;
        _installer = installer;
    }

    public async System.Threading.Tasks.Task<string> FetchManifestAsync(System.Threading.CancellationToken ct)
    {
        // cache-bust manifest
        string url = $"https://dl.updates.example/downloads/windows/update.json?t={System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        using System.Net.Http.HttpResponseMessage r = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // A non-success status throws before the body is read, so an error page is never returned
        // as manifest text.
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    public async System.Threading.Tasks.Task DownloadAsync(string url, string destinationPath,
        System.IProgress<long> bytesSoFar, System.Threading.CancellationToken ct)
    {
        // The parent folder is created first so that the FileStream below does not fail on a
        // missing directory.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destinationPath)!);
        using System.Net.Http.HttpResponseMessage r = await _http
            .GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        r.EnsureSuccessStatusCode();
        await using System.IO.Stream src = await r.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create truncates any earlier partial file at this path. FileShare.None keeps
        // other openers out until the copy ends.
        await using System.IO.FileStream dst = new(destinationPath, System.IO.FileMode.Create,
            System.IO.FileAccess.Write, System.IO.FileShare.None, 64 * 1024, useAsync: true);
        byte[] buf = new byte[64 * 1024];
        long total = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            total += n;
            // Reports the running total, not the chunk size: chunks of 65536 and then 1000 bytes
            // report 65536 and then 66536.
            bytesSoFar.Report(total);
        }
    }

    public bool Exists(string path) => System.IO.File.Exists(path);

    public System.IO.Stream OpenRead(string path) =>
        new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

    public void Delete(string path) => System.IO.File.Delete(path);

    /// <summary>
    /// An existing file at the destination is replaced instead of causing an exception.
    /// </summary>
    public void Move(string from, string to) => System.IO.File.Move(from, to, overwrite: true);

    public bool Launch(string exePath, IReadOnlyList<string> arguments) =>
        _installer.Launch(exePath, arguments);
}
