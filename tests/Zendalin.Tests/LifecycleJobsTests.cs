/*
 * Exercises lifecycle jobs against in-memory collaborators: announcement refresh and popups, the
 * signed update download and launch, the install-or-upgrade decision, onboarding steps, settings
 * sync, feedback request bodies, diagnostics timeouts and the tray menu. Each test builds its own
 * preference store or host, calls the code under test in a fixed order, then checks both what came
 * back and what the collaborators recorded. Edition gating comes in through Entitlements that the
 * With helper builds by mapping feature ids to modes such as "off" or "locked".
 */
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;
using Zendalin.Core.Announcements;
using Zendalin.Core.Diagnostics;
using Zendalin.Core.Feedback;
using Zendalin.Core.Input;
using Zendalin.Core.Install;
using Zendalin.Core.Onboarding;
using Zendalin.Core.Pages;
using Zendalin.Core.Preferences;
using Zendalin.Core.Pro;
using Zendalin.Core.Settings;
using Zendalin.Core.Update;

namespace Zendalin.Tests;

public class LifecycleJobsTests
{
    /// <summary>
    /// The same local application data root goes to both the code under test and InstallLocation,
    /// so the staged and installed paths the tests compute match the ones the flows derive.
    /// </summary>
    private const string LocalAppData = @"C:\Users\u\AppData\Local";
    /// <summary>
    /// ToDictionary throws if the same feature id is passed twice.
    /// </summary>
    private static Entitlements With(params (string Id, string Mode)[] features) =>
        new(Features: features.ToDictionary(f => f.Id, f => f.Mode));

    [Fact]
    public async Task AnnouncementRefreshFeedsInboxAndOnePopupPerSession()
    {
        var prefs = new InMemoryPreferenceStore();
        // The fetch delegate captures this flag, so the second refresh can be made to throw
        // HttpRequestException without building a new center.
        var fail = false;
        var center = new AnnouncementCenter(prefs,
            _ => fail ? throw new HttpRequestException() : Task.FromResult(AnnouncementList.Parse(
                """{"items":[{"id":"a1","active":true,"popup":true,"title":"T","pages":[{"title":"p","body":"b"}]}]}""")),
            (_, _) => Task.FromResult(true), _ => true,
            new AnnouncementEventOutbox(prefs, (_, _) => Task.CompletedTask), () => true);

        Assert.True(await center.RefreshAsync());
        Assert.Equal(1, center.UnreadCount);
        // TakePopup hands the popup out once and returns null on the second call. The unread count
        // also drops to zero, so showing the popup counts as reading it.
        Assert.Equal("a1", center.TakePopup("1.0.0", true, false)?.Id);
        Assert.Null(center.TakePopup("1.0.0", true, false));
        Assert.Equal(0, center.UnreadCount);
        fail = true;
        // A failed fetch reports false but keeps the item loaded earlier in the inbox.
        Assert.False(await center.RefreshAsync());
        Assert.Single(center.InboxRows());
    }

    private sealed class UpdateHost(string manifest, byte[] package) : IUpdateHost
    {
        public readonly Dictionary<string, byte[]> Files = new();
        public (string Exe, IReadOnlyList<string> Args)? Launched;
        public Task<string> FetchManifestAsync(CancellationToken ct) => Task.FromResult(manifest);
        public Task DownloadAsync(string url, string destinationPath, IProgress<long> bytesSoFar, CancellationToken ct)
        {
            // Every download writes the same package under the requested path, whatever the url,
            // and reports its full length in one progress step.
            Files[destinationPath] = package;
            bytesSoFar.Report(package.Length);
            return Task.CompletedTask;
        }
        public bool Exists(string path) => Files.ContainsKey(path);
        public Stream OpenRead(string path) => new MemoryStream(Files[path]);
        public void Delete(string path) => Files.Remove(path);
        public void Move(string from, string to) { Files[to] = Files[from]; Files.Remove(from); }
        public bool Launch(string exePath, IReadOnlyList<string> arguments) { Launched = (exePath, arguments); return true; }
    }

    [Fact]
    public async Task UpdateFlowDownloadsVerifiesAndLaunchesTheSignedPackage()
    {
        byte[] package = "MZ new build"u8.ToArray();
        // The size and lowercase hex SHA-256 always match the package, so only the signature
        // decides whether the flow accepts the manifest.
        string Json(string signature) => JsonSerializer.Serialize(new
        {
            version = "1.4.0", build = "12", size = package.Length, url = "https://dl.example/z.exe",
            sha256 = Convert.ToHexStringLower(SHA256.HashData(package)), signature,
        });
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The payload comes from a manifest that carries a placeholder signature. The test relies
        // on SigningPayloadBytes not depending on the signature field, or the real manifest would
        // fail to verify.
        var signature = Convert.ToBase64String(key.SignData(UpdateManifest.Parse(Json("c2ln"))!.SigningPayloadBytes(), HashAlgorithmName.SHA256));
        var host = new UpdateHost(Json(signature), package);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

        // Current version 1.3.0 build 5 is older than the manifest's 1.4.0 build 12, so the flow
        // goes on to download.
        var flow = new UpdateFlow(host, publicKey, "1.3.0", "5", LocalAppData, @"C:\Apps\Zendalin.exe", 42);
        Assert.True(await flow.RunAsync());
        var staged = InstallLocation.UpdateDownloadPath(LocalAppData, "1.4.0", "12")!;
        Assert.Equal(staged, host.Launched?.Exe);
        Assert.Equal(LaunchArguments.ForApplyUpdate(@"C:\Apps\Zendalin.exe", 42), host.Launched?.Args);
        // Only the staged download path remains among the host's files after the run.
        Assert.Equal([staged], host.Files.Keys);

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signed manifest and package are the same but the verification key differs, so the
        // signature check alone must make the run fail.
        var forged = new UpdateFlow(new UpdateHost(Json(signature), package),
            Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()), "1.3.0", "5", LocalAppData, @"C:\Apps\Zendalin.exe", 42);
        Assert.False(await forged.RunAsync());
        Assert.Equal(UpdateFlow.BadSignatureMessage, forged.State.Message);
    }

    [Fact]
    public void InstallDecisionOffersInstallUpgradeOrTheInstalledCopy()
    {
        // The running version is fixed at 1.4.0 build 12. The installed version string ends in its
        // build number, as in 1.4.0.11.
        InstallAction For(string path, string? installed, bool declined = false, LaunchKind kind = LaunchKind.Normal) =>
            InstallDecision.For(new InstallContext(kind, path, LocalAppData, declined, installed, "1.4.0", "12"));
        const string download = @"C:\Users\u\Downloads\Zendalin.exe";

        Assert.Equal(InstallAction.OfferInstall, For(download, null));
        Assert.Equal(InstallAction.RunNormally, For(download, null, declined: true));
        Assert.Equal(InstallAction.OfferUpgrade, For(download, "1.4.0.11"));
        Assert.Equal(InstallAction.LaunchInstalledCopy, For(download, "1.4.0.12"));
        // Running from the installed exe path runs normally even when the installed version is
        // older, and a background launch never prompts.
        Assert.Equal(InstallAction.RunNormally, For(InstallLocation.InstalledExe(LocalAppData), "1.3.0.1"));
        Assert.Equal(InstallAction.RunNormally, For(download, null, kind: LaunchKind.Background));
    }

    [Fact]
    public void OnboardingWalksMicrophoneCheckAndSkipsPracticeTheEditionHides()
    {
        Assert.Equal(OnboardingStep.MicrophoneCheck, OnboardingFlow.Next(OnboardingStep.Welcome));
        Assert.Equal(OnboardingStep.Dictate, OnboardingFlow.Next(OnboardingStep.MicrophoneCheck));
        var noSayIt = With(("sayIt", "off"));
        // With the sayIt feature off, Dictate is followed directly by Translate.
        Assert.Equal(OnboardingStep.Translate, OnboardingFlow.Next(OnboardingStep.Dictate, noSayIt));
        Assert.Equal(OnboardingStep.Done, OnboardingFlow.Next(OnboardingStep.Translate, noSayIt));
        Assert.Null(OnboardingFlow.Next(OnboardingStep.Done));

        // With no action yet the practice waits, and a different action counts as wrong. With the
        // right action it still waits while the last two strings are equal, and it passes once
        // they differ.
        Assert.Equal(PracticeOutcome.Waiting, OnboardingFlow.Evaluate(HotkeyAction.Ask, null, "", "x"));
        Assert.Equal(PracticeOutcome.WrongAction, OnboardingFlow.Evaluate(HotkeyAction.Ask, HotkeyAction.Translate, "", "x"));
        Assert.Equal(PracticeOutcome.Waiting, OnboardingFlow.Evaluate(HotkeyAction.Ask, HotkeyAction.Ask, "a", "a"));
        Assert.Equal(PracticeOutcome.Passed, OnboardingFlow.Evaluate(HotkeyAction.Ask, HotkeyAction.Ask, "a", "b"));
    }

    private sealed class SettingsApi : ISettingsSyncApi
    {
        public IReadOnlyDictionary<string, string>? Pushed;
        public Task<RemoteSettings> PullSettingsAsync(string account, CancellationToken ct) =>
            Task.FromResult(new RemoteSettings(7, [new RemoteSetting("dictation.noPunctuation", "true", 7, null)]));
        public Task<SettingsPushResult> PushSettingsAsync(string account, string mutationId,
            IReadOnlyDictionary<string, string> changes, CancellationToken ct)
        {
            Pushed = changes;
            return Task.FromResult(new SettingsPushResult(8, [.. changes.Keys], []));
        }
    }

    [Fact]
    public async Task SettingsSyncAdoptsRemoteChangesAndPushesExplicitLocalOnes()
    {
        var prefs = new InMemoryPreferenceStore();
        // This is the only preference set explicitly, so it is the only one pushed, under the
        // remote id desktop.interactionSounds.
        prefs.Update(p => p.With("zendalin.windows.interactionSounds", false));
        var api = new SettingsApi();
        var engine = new SettingsSyncEngine(prefs, api, () => "a@b.c");

        var outcome = await engine.RunAsync();

        Assert.Equal(SettingsSyncStatus.Synced, outcome.Status);
        Assert.True(prefs.Load().Bool("zendalin.windows.dictationNoPunctuation", false));
        Assert.Equal(["dictation.noPunctuation"], outcome.Adopted.Select(a => a.Id));
        Assert.Equal(new Dictionary<string, string> { ["desktop.interactionSounds"] = "false" }, api.Pushed);
        // The known revision is the one returned by the push, 8, not the pulled 7.
        Assert.Equal(8, engine.KnownRevision());
    }

    [Fact]
    public void FeedbackBodyCarriesTheAttachedRecordAndOnlyARealCorrection()
    {
        var draft = new FeedbackDraft { Kind = FeedbackKind.Idea, Text = "  hi  ", IncludeDiagnostics = false };
        draft.Attach(new FeedbackRecord(FeedbackRecordKind.Dictate, "原文", RequestId: "r1"));
        // Once surrounding spaces are trimmed the correction equals the original text, so it must
        // not be sent as record.corrected.
        draft.Corrected = " 原文 ";
        JsonElement Body(byte[]? audio) => JsonDocument.Parse(draft.RequestBody([new("os", "win")], audio)).RootElement;

        var body = Body([1, 2]);
        Assert.Equal("bug", body.GetProperty("kind").GetString());
        // The body carries the trimmed text and leaves out diagnostics. Audio is attached when
        // bytes are passed and IncludeAudio keeps its default.
        Assert.Equal("hi", body.GetProperty("text").GetString());
        Assert.False(body.TryGetProperty("diagnostics", out _));
        Assert.False(body.GetProperty("record").TryGetProperty("corrected", out _));
        Assert.True(body.TryGetProperty("audio", out _));
        // A real change is sent as record.corrected. With IncludeAudio off, audio is dropped even
        // though bytes are still passed.
        draft.Corrected = "改文";
        draft.IncludeAudio = false;
        body = Body([1, 2]);
        Assert.Equal("改文", body.GetProperty("record").GetProperty("corrected").GetString());
        Assert.False(body.TryGetProperty("audio", out _));
    }

    [Fact]
    public async Task DiagnosticsTurnThrowsAndTimeoutsIntoFailures()
    {
        DiagnosticCheck Check(string name, Func<CancellationToken, Task<DiagnosticResult>> run) => new(name, run);
        // The slow check waits on its token without end, so it only finishes when the runner
        // cancels it after the 50 ms limit.
        var results = await DiagnosticRunner.RunAllAsync(
        [
            Check("ok", _ => Task.FromResult(new DiagnosticResult("ok", DiagnosticStatus.Pass, "", ""))),
            Check("boom", _ => throw new InvalidOperationException("x")),
            Check("slow", async ct => { await Task.Delay(Timeout.Infinite, ct); return null!; }),
        ], TimeSpan.FromMilliseconds(50));

        Assert.Equal([DiagnosticStatus.Pass, DiagnosticStatus.Fail, DiagnosticStatus.Fail], results.Select(r => r.Status));
        // The summary ends with the pass, fail and skip counts, here 1, 2 and 0.
        Assert.EndsWith("通过 1 · 失败 2 · 跳过 0", DiagnosticReport.Summarize(results, DateTimeOffset.UnixEpoch));
    }

    [Fact]
    public void TrayMenuDropsHiddenFeaturesAndLocksProOnes()
    {
        var items = TrayMenu.Items(HotkeyBindings.Default, "1.4.0", null, With(("voiceAgent", "off"), ("translation", "locked")));
        var commands = items.Where(i => !i.IsSeparator).Select(i => i.Command!.Value).ToList();

        // A feature set to "off" removes its entry. A "locked" one stays in the menu, marked
        // locked and labelled Pro.
        Assert.DoesNotContain(TrayCommand.VoiceDialog, commands);
        Assert.Contains(TrayCommand.AddDictionaryWord, commands);
        var translate = items.Single(i => i.Command == TrayCommand.Translate);
        Assert.True(translate.IsLocked);
        Assert.Equal("Pro", translate.Trailing);
    }
}
