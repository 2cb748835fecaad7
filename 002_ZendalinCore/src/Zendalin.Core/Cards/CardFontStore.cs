/*
 * Keeps one downloaded card font in a directory and tidies that directory. Restore runs once per
 * instance and reloads the persisted state. It keeps at most one file that the loader can open and
 * deletes every other file except state.json. SyncAsync merges overlapping calls into one
 * SyncInner. SyncInner asks the fetcher for the current font, lets CardFontPlan.Next pick Keep,
 * Clear or Download, and records the outcome through SettleNow, Unsettle or Reject, which all
 * persist through Save. Publish swaps the current reference and raises Changed only on a real
 * change. Every sync path calls Restore first, so the state it reads already reflects the disk.
 */
using System.Security.Cryptography;

namespace Zendalin.Core.Cards;

/// <summary>
/// 卡片字体盘上的那一份。只拾掇<b>自己下过的</b>那几个文件:状态记着的那份再不睬,其余一律清。
/// 源诗盘上还有字体缓存、读图的、临时文件,误收进来就是删用户的东西。
/// </summary>
public sealed class CardFontStore
{
    private readonly string directory;
    private readonly ICardFontFetcher fetcher;
    private readonly ICardFontLoader loader;
    private readonly string installStamp;
    private readonly Func<double> now;
    private readonly Action<string> log;

    /// <summary>
    /// gate serialises Restore; syncGate only guards reading and replacing syncTask.
    /// </summary>
    private readonly object gate = new();
    private readonly object syncGate = new();
    private Task? syncTask;
    /// <summary>
    /// Set before any disk work, so a Restore that hits an IO error is not retried by this
    /// instance.
    /// </summary>
    private bool restored;

    /// <summary>
    /// Both fields are replaced wholesale rather than edited in place; volatile lets other threads
    /// see the newest reference without taking a lock.
    /// </summary>
    private volatile CardFontCurrent? current;
    private volatile CardFontState state = new(null, null, null);

    public CardFontStore(string directory, ICardFontFetcher fetcher, ICardFontLoader loader, string installStamp, Func<double>? now = null, Action<string>? log = null)
    {
        this.directory = directory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zendalin", "card-fonts");
        this.fetcher = fetcher;
        this.loader = loader;
        this.installStamp = installStamp;
        // Default clock is Unix time in seconds with a millisecond fraction, e.g. 1700000000123 ms
        // becomes 1700000000.123.
        this.now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
        this.log = log ?? (_ => { });
    }

    /// <summary>存放目录。</summary>
    public string Directory => directory;

    /// <summary>当前正卡着哪份;<c>null</c> 在卡默认字体并落回源诗。一次原子引用读取,PaintSurface 时段随便读。</summary>
    public CardFontCurrent? Current => current;

    /// <summary>失败熔断那份状态。</summary>
    public CardFontState State => state;

    /// <summary>启用的字体变了。<b>在后台线程触发</b>,要碰界面的自己回消息队列。</summary>
    public event Action? Changed;

    /// <summary>恢复盘上那份,并拾掇垃圾。启动时一次,放后台线程。</summary>
    public Task RestoreAsync() => Task.Run(Restore);

    /// <summary>窗口恢复到屏幕时调一次:没到点就什么也不做。</summary>
    public Task SyncIfDueAsync(CancellationToken ct = default) => Task.Run(async () =>
    {
        Restore();
        if (!CardFontPlan.ShouldAsk(now(), state.SettledAt)) { return; }
        await SyncAsync(ct).ConfigureAwait(false);
    });

    /// <summary>问一次接口。<b>两次调用挨着</b>,只会真跑一次,否则下载会被另一次掐掉。</summary>
    public Task SyncAsync(CancellationToken ct = default)
    {
        lock (syncGate)
        {
            // A still-running sync is returned as is, so the second caller's token is ignored; a
            // finished task is replaced by a fresh run.
            if (syncTask is { IsCompleted: false } running) { return running; }
            return syncTask = Task.Run(() => SyncInner(ct));
        }
    }

    /// <summary>
    /// Apart from a failed fetch, which returns early, any exception here ends in Unsettle so the
    /// next due check asks again.
    /// </summary>
    private async Task SyncInner(CancellationToken ct)
    {
        Restore();
        try
        {
            RemoteCardFont? remote;
            try
            {
                remote = await fetcher.CurrentAsync(ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // 读不到默认值就不拿它当兜底了:一断网大半用户就掉回 Segoe UI。
                log($"CARD-FONT: 问接口失败,保持现状:{e.Message}");
                // Returns without touching SettledAt or Current, so the installed font and the
                // schedule stay as they were.
                return;
            }

            var failure = state.Failure;
            // A failure recorded under another installStamp is dropped, so after a new install a
            // previously rejected font is eligible again.
            if (failure is not null && failure.InstallStamp != installStamp)
            {
                state = state with { Failure = null };
            }

            var action = CardFontPlan.Next(remote, current?.Sha256, state.Failure, now());
            switch (action.Kind)
            {
                case CardFontActionKind.Keep:
                    // A Keep with no remote font also drops any recorded failure.
                    if (remote is null) { state = state with { Failure = null }; }
                    SettleNow();
                    break;

                case CardFontActionKind.Clear:
                {
                    var dropped = current;
                    // State is persisted and published before the old file is deleted, so readers
                    // have already switched away from it.
                    state = state with { Current = null, Failure = null };
                    SettleNow();
                    Publish(null);
                    if (dropped is not null) { Remove(Path.Combine(directory, dropped.FileName)); }
                    log("CARD-FONT: 后台恢复默认字体");
                    break;
                }

                case CardFontActionKind.Download:
                    await Download(action.Font!, ct).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception e)
        {
            // 跑在拿作业名的后台任务里,漏出去就是随手数条进程关停阻塞项,还会盖掉真正的那条。
            log($"CARD-FONT: 意外失败:{e.Message}");
            try { Unsettle(); } catch (Exception) { }
        }
    }

    private async Task Download(RemoteCardFont font, CancellationToken ct)
    {
        System.IO.Directory.CreateDirectory(directory);
        // A GUID in N format gives 32 hex digits plus .download, which cannot clash with an
        // existing file.
        var temp = Path.Combine(directory, $"{Guid.NewGuid():N}.download");
        try
        {
            await fetcher.DownloadAsync(font, temp, ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Transient errors only unsettle, so no Failure is recorded for them.
            Remove(temp);
            // 临时失败(断网超时)不进熔断:下次唤回/7 点还会再试。
            Unsettle();
            log($"CARD-FONT: 没下下来(下次再试):{e.Message}");
            return;
        }

        // 长度和摘要不是安全边界,是传输校验;真正决定安不安装的是下面这条白名单。
        string? extension = null;
        // A missing file yields -1. Thanks to the short-circuit, only a file of exactly font.Bytes
        // length is hashed.
        var received = File.Exists(temp) ? new FileInfo(temp).Length : -1;
        if (received == font.Bytes && CardFontPlan.Accepts(received, Sha256Of(temp), font))
        {
            // The type comes from the first four bytes; null means the header is not one that
            // FileExtension recognises.
            extension = CardFontPlan.FileExtension(Header(temp));
        }
        if (extension is null)
        {
            Remove(temp);
            Reject(font);
            log($"CARD-FONT: 校验不过或不是 TTF / OTF,丢弃 {font.Sha256[..8]}");
            return;
        }

        // The name is derived from the digest, so re-downloading the same font lands on the same
        // path.
        var name = CardFontPlan.FileName(font.Sha256, extension);
        var destination = Path.Combine(directory, name);
        try
        {
            // 先验摘要再落盘;盘上已有的同名文件整份换掉。
            File.Move(temp, destination, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Remove(temp);
            Unsettle();
            return;
        }

        var family = loader.FamilyName(destination);
        if (family is null)
        {
            Remove(destination);
            Reject(font);
            log($"CARD-FONT: WPF 不认这款字体,丢弃 {font.Sha256[..8]}");
            return;
        }

        // 旧的那份不能立刻删,否则删文件那一下界面上的字会脱落。
        var old = current;
        // An old file with the same name was just overwritten by the move, so it must not be
        // deleted.
        var dropped = old is not null && old.FileName != name ? old : null;
        var installed = new CardFontCurrent(font.Sha256, name, family);
        state = state with { Current = installed, Failure = null };
        SettleNow();
        Publish(installed);
        if (dropped is not null) { Remove(Path.Combine(directory, dropped.FileName)); }
        log($"CARD-FONT: 已启用 {font.Sha256[..8]}({font.Bytes} 字节)");
    }

    /// <summary>记一次坏文件。</summary>
    private void Reject(RemoteCardFont font)
    {
        // The digest is lowercased so the failure matches the form Sha256Of produces.
        state = state with { Failure = new CardFontFailure(font.Sha256.ToLowerInvariant(), now(), installStamp) };
        SettleNow();
    }

    /// <summary>拾掇只认自己下过的(状态记着的那份 + 合格文件名),<b>其余一律清</b>。</summary>
    private void Restore()
    {
        lock (gate)
        {
            if (restored) { return; }
            restored = true;

            try
            {
                // With no directory, state keeps its defaults and nothing is published.
                if (!System.IO.Directory.Exists(directory)) { return; }

                var (persisted, loaded) = CardFontState.Load(directory);
                state = persisted;

                // 记着的那份优先;状态没读回来时退到盘上第一份合格文件(防状态丢了一次性打光所有字体)。
                var recorded = persisted.Current?.FileName;

                var candidates = new List<(string Path, string Sha, DateTime Time, string Name)>();
                foreach (var path in System.IO.Directory.EnumerateFiles(directory))
                {
                    var name = Path.GetFileName(path);
                    // state.json is the persisted state itself and is never treated as a font.
                    if (name == "state.json") { continue; }

                    var sha = CardFontPlan.VerifiedSha(name);
                    if (sha is null) { Remove(path); continue; }

                    candidates.Add((path, sha, File.GetLastWriteTimeUtc(path), name));
                }

                // Descending on a bool puts the recorded file first, then the newest write time,
                // then a stable ordinal tiebreak on the digest. Example: recorded a (older) and b
                // (newer) gives a, b; with no match, b comes first.
                var ordered = candidates
                .OrderByDescending(f => f.Name == recorded)
                .ThenByDescending(f => f.Time)
                .ThenByDescending(f => f.Sha, StringComparer.Ordinal)
                .ToList();

                CardFontCurrent? kept = null;
                for (var i = 0; i < ordered.Count; i++)
                {
                    var candidate = ordered[i];

                    // 摘要、长度都合格却 WPF 不认;再去 Segoe UI,否则下次拿回同一份摘要会空等。
                    if (i == 0 && (!loaded || candidate.Name == recorded))
                    {
                        var family = loader.FamilyName(candidate.Path);
                        if (family is not null)
                        {
                            kept = new CardFontCurrent(candidate.Sha, candidate.Name, family);
                            continue;
                        }
                    }

                    Remove(candidate.Path);
                }

                state = state with { Current = kept };
                // Saves only when something differs from what was loaded, which avoids rewriting
                // an unchanged state.
                if (state != persisted) { Save(); }

                Publish(kept);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log($"CARD-FONT: 读不回盘上那份:{e.Message}");
            }
        }
    }

    private static void Remove(string file)
    {
        // A file that cannot be deleted is left in place silently.
        try { if (File.Exists(file)) { File.Delete(file); } }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>流式拷贝,最多拷 <paramref name="limit"/> 个字节。</summary>
    public static async Task CopyCappedAsync(Stream source, string destination, long limit, CancellationToken ct)
    {
        // CreateNew throws if the destination already exists.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true);
        var buffer = new byte[65536];
        long copied = 0;
        while (copied < limit)
        {
            // Each read is capped at the remaining allowance. With a limit of 100000, the first
            // read takes up to 65536 bytes and the second up to 34464. Anything past the limit is
            // left unread without error.
            var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, limit - copied)), ct).ConfigureAwait(false);
            if (read == 0) { return; }
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            copied += read;
        }
    }

    /// <summary>前 4 个字节。读不到就给空,交给 <see cref="CardFontPlan.FileExtension"/> 判成不认识。</summary>
    public static byte[] Header(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            var buffer = new byte[4];
            // A short file returns fewer bytes; the slice trims the buffer, so a 2-byte file
            // yields 2 bytes.
            var read = stream.ReadAtLeast(buffer, 4, throwOnEndOfStream: false);
            return buffer[..read];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>小写 SHA-256;读不到回空串(必然对不上摘要)。</summary>
    public static string Sha256Of(string file)
    {
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            // Produces 64 lowercase hex characters.
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    // ---------- 发布 ----------

    /// <summary>记下这次已问过,再持盘。</summary>
    private void SettleNow()
    {
        state = state with { SettledAt = now() };
        Save();
    }

    /// <summary>清掉问过的时间,下次就再问,再持盘。</summary>
    private void Unsettle()
    {
        state = state with { SettledAt = null };
        Save();
    }

    /// <summary>持盘。持盘失败只写日志:内存里照样换过去。</summary>
    private void Save()
    {
        // Save reports failure through its return value instead of throwing.
        if (!state.Save(directory)) { log("CARD-FONT: 状态写不进去"); }
    }

    private void Publish(CardFontCurrent? picked)
    {
        // The static Equals treats two nulls as equal, so restoring "no font" twice raises
        // nothing.
        if (Equals(current, picked)) { return; }
        current = picked;
        // A subscriber exception is swallowed so it cannot abort the restore or sync that is
        // publishing.
        try { Changed?.Invoke(); }
        catch (Exception) { }
    }
}
