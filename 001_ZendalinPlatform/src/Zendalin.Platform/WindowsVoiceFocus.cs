/*
 * Installs a hash-pinned model pack, keeps one voice profile per account encrypted with per-user
 * DPAPI, and passes 16-bit PCM and profiles to a native library for enrollment, profile checks and
 * filtering. DownloadAsync reads the pack from an embedded resource or over HTTPS, checks its
 * SHA-256, extracts the required entries into a staging folder and moves that folder to the
 * install path. Enrollment, profile checks and filtering all require HasPack. Enroll returns a
 * clear profile, and the caller stores it with SaveProfile. ProfileState, FilterAsync and
 * BeginFilter read it back through Unprotect and zero the clear copy after the native call.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Zendalin.Core.Dictate;
using Zendalin.Core.Pro;

namespace Zendalin.Platform;

/// <summary>Windows voice focus: downloads the pinned model pack, enrolls one voice into a protected
/// profile, and filters PCM so that only the enrolled speaker remains.</summary>
public sealed class WindowsVoiceFocus
{
    /// <summary>
    /// Size of the buffer that native enrollment fills. Unprotect also accepts CompactProfileBytes,
    /// which is 16 bytes shorter.
    /// </summary>
    private const int ProfileBytes = 1296;
    private const int CompactProfileBytes = 1280;
    /// <summary>
    /// Sample count passed to enrollment, so the sample buffer holds 480000 bytes of PCM.
    /// </summary>
    private const int EnrollmentSamples = 240000;
    /// <summary>
    /// This is 160 MiB. It is enforced against the declared Content-Length and again against the
    /// bytes actually written, because the header may be absent.
    /// </summary>
    private const long MaxPackBytes = 167772160L;
    /// <summary>
    /// Extra DPAPI entropy. Changing it makes every saved profile fail to unprotect.
    /// </summary>
    static readonly byte[] ProfileEntropy = "Zendalin Voice Focus v1"u8.ToArray();
    // Cached ABI check of the native library; a missing or incompatible library reports false.
    static readonly Lazy<bool> AbiSupported = new(static () =>
    {
        // Only ABI 2 is accepted. The first call loads the library, so a load failure reaches the
        // catch. Lazy caches the result for the life of the process.
        try { return NativeVoiceFocus.ZendalinVoiceFocusAbi() == 2; }
        catch (Exception e) when (e is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException) { return false; }
    });
    private readonly string root;
    /// <summary>
    /// Stays null when the constructor rejects the hash or the location.
    /// </summary>
    private readonly Uri? packUri;
    private readonly string? packSha;
    const string PackResourceName = "Zendalin.VoiceFocus.Models.zip";
    private Func<VoiceFocusConfig>? config;
    /// <summary>
    /// Evaluated once. When the resource exists, DownloadAsync uses it and never contacts packUri.
    /// </summary>
    static readonly bool HasEmbeddedPack = typeof(WindowsVoiceFocus).Assembly.GetManifestResourceInfo(PackResourceName) is not null;
    /// <summary>
    /// A streaming session over one native handle opened from the profile on disk. Callers feed it
    /// with Append, drain it with Finish, and Dispose closes the handle.
    /// </summary>
    private sealed class NativeSpeakerFilterStream : ISpeakerFilterStream
    {
        private readonly string profilePath;
        private readonly byte[] protectedProfile;
        private readonly nint session;

        public NativeSpeakerFilterStream(string models, string profilePath, (string[] Names, double[] Percents, int[] Values) settings, int packModelEpoch)
        {
            this.profilePath = profilePath;
            // The protected bytes are kept so that ProfileIsCurrent can detect a replaced profile
            // file later.
            protectedProfile = File.ReadAllBytes(this.profilePath);
            var clear = Unprotect(protectedProfile);
            try
            {
                // Names.Length is passed as the count for both Names and Percents, so Percents
                // must be at least that long.
                session = NativeVoiceFocus.ZendalinVoiceFocusOpen(models, clear, clear.Length,
                    settings.Names, settings.Percents, settings.Names.Length, packModelEpoch,
                    settings.Values, settings.Values.Length);
            }
            finally { CryptographicOperations.ZeroMemory(clear); }
            // A zero handle means the native side refused the profile or the settings.
            if (session == 0) throw new InvalidDataException();
        }

        /// <summary>
        /// count is in bytes, and halving it gives samples: 3200 bytes become 1600 samples. Any
        /// return other than 1 counts as failure.
        /// </summary>
        public void Append(byte[] pcm, int count) { if (NativeVoiceFocus.ZendalinVoiceFocusAppend(session, pcm, count / 2) != 1) throw new InvalidDataException(); }
        /// <summary>
        /// The buffer is sized in bytes, and the native side is told bytes / 2 samples.
        /// </summary>
        public byte[] Finish(int bytes) { var output = new byte[bytes]; if (NativeVoiceFocus.ZendalinVoiceFocusFinish(session, output, bytes / 2) != 1) throw new InvalidDataException(); return output; }
        /// <summary>
        /// Compares the encrypted bytes exactly. DPAPI output normally differs on every Protect
        /// call, so re-saving even the same profile makes this false.
        /// </summary>
        public bool ProfileIsCurrent() => protectedProfile.AsSpan().SequenceEqual(File.ReadAllBytes(profilePath));
        public void Dispose() => NativeVoiceFocus.ZendalinVoiceFocusClose(session);
    }

    /// <summary>The pack location must be absolute HTTPS without user info; the SHA-256 pins its bytes.</summary>
    public WindowsVoiceFocus(string root, string location, string sha)
    {
        this.root = root;
        // An invalid hash leaves packSha and packUri null, so Offered is false and no exception is
        // raised.
        if (sha is not { Length: 64 } || !sha.All(Uri.IsHexDigit))
            return;
        // Lowercased because it names the install folder, so the caller's hex casing does not
        // change the path.
        packSha = sha.ToLowerInvariant();
        // A relative, non-HTTPS or user-info URI leaves packUri null. Offered can still be true
        // when the pack is embedded.
        if (Uri.TryCreate(location, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(uri.UserInfo))
            packUri = uri;
    }

    /// <summary>
    /// Invoked on every Settings call, so a change applies to the next native call.
    /// </summary>
    public Func<VoiceFocusConfig>? Config { get => config; set => config = value; }

    /// <summary>
    /// The engine revision lets the config choose its settings. A null provider or a null config
    /// yields three empty arrays.
    /// </summary>
    private (string[] Names, double[] Percents, int[] Values) Settings()
        => Config?.Invoke()?.EngineSettings(NativeVoiceFocus.ZendalinVoiceFocusEngineRevision()) ?? ([], [], []);
    /// <summary>
    /// A missing manifest or folder, invalid JSON, a non-object root, a non-integer value or a
    /// value below 1 all yield 1. For example, "modelEpoch": 0 gives 1.
    /// </summary>
    private int ModelEpoch() { try { using var m = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(Pack, "manifest.json"))); return m.RootElement.TryGetProperty("modelEpoch", out var e) && e.TryGetInt32(out var n) && n >= 1 ? n : 1; } catch (Exception e) when (e is IOException or JsonException or InvalidOperationException) { return 1; } }
    /// <summary>The native library is usable and the pack is embedded or can be fetched from the pinned location.</summary>
    public bool Offered => AbiSupported.Value && packSha is not null && (HasEmbeddedPack || packUri is not null);
    /// <summary>
    /// Keyed by the pinned hash, so a different hash installs beside older packs instead of over
    /// them.
    /// </summary>
    private string Pack => Path.Combine(root, "models", packSha!);
    /// <summary>True once the versioned pack is on disk.</summary>
    public bool HasPack => Offered && File.Exists(Path.Combine(Pack, "ready"));
    /// <summary>
    /// The file name is the uppercase hex SHA-256 of the account's UTF-8 bytes. The account text
    /// never appears in the path, and accounts that differ only in case get different files.
    /// </summary>
    private string ProfilePath(string e) => Path.Combine(root, "profiles", Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(e))));
    public bool HasProfile(string account) => File.Exists(ProfilePath(account));
    /// <summary>
    /// File.Delete ignores a missing file but throws DirectoryNotFoundException if the profiles
    /// folder does not exist.
    /// </summary>
    public void DeleteProfile(string account) => File.Delete(ProfilePath(account));

    public async Task DownloadAsync(CancellationToken ct)
    {
        // An installed pack returns immediately, with no network or resource access.
        if (HasPack) return;
        if (!Offered) throw new InvalidOperationException();
        Directory.CreateDirectory(Path.GetDirectoryName(Pack)!);
        var parent = Path.GetDirectoryName(Pack)!;
        // A random stage name keeps concurrent downloads from sharing files. The archive sits
        // beside the stage folder.
        var stage = Path.Combine(parent, Guid.NewGuid().ToString("N"));
        var archive = stage + ".zip";
        try
        {
            // With redirects off, a 3xx response fails the OK check below instead of being
            // followed.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            using var http = new HttpClient(handler);
            // A null response selects the embedded resource.
            using var response = HasEmbeddedPack ? null
                : await http.GetAsync(packUri!, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A missing Content-Length passes this check, and the loop limit then applies.
            if (response is not null
                && (response.StatusCode != HttpStatusCode.OK
               || response.Content.Headers.ContentLength is > MaxPackBytes))
                throw new InvalidDataException();
            await using (var output = File.Create(archive))
            {
                {
                    // HasEmbeddedPack was true, yet a null stream here still aborts.
                    await using var input = response is null
                        ? (typeof(WindowsVoiceFocus).Assembly.GetManifestResourceStream(PackResourceName) ?? throw new InvalidDataException())
                        : await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[128 * 1024];
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) != 0)
                    {
                        // output.Length grows with every write. With 1 KiB left under the limit, a
                        // 128 KiB read aborts before anything is written.
                        if (output.Length + read > MaxPackBytes) throw new InvalidDataException();
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        sha.AppendData(buffer, 0, read);
                    }
                    // Hashes exactly the bytes written. On a mismatch nothing is extracted, and
                    // the finally block removes the archive.
                    if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()), packSha, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException();
                }
            }
            // Creates the stage folder and its models subfolder, where the models/ entries are
            // extracted.
            Directory.CreateDirectory(Path.Combine(stage, "models"));
            using (var opened = ZipFile.OpenRead(archive))
            {
                // Every model entry must exist; the ready stamp lands last.
                foreach (var member in ModelRecords())
                {
                    // Each entry is looked up under the VoiceFocusModels/ prefix first, then at
                    // the archive root. A missing entry aborts the whole install.
                    ct.ThrowIfCancellationRequested();
                    (opened.GetEntry($"VoiceFocusModels/{member}") ?? opened.GetEntry(member)
                        ?? throw new InvalidDataException())
                        .ExtractToFile(Path.Combine(stage, member));
                }
                // The manifest is optional. Without it, ModelEpoch falls back to 1.
                if ((opened.GetEntry("VoiceFocusModels/manifest.json") ?? opened.GetEntry("manifest.json")) is { } manifest)
                    manifest.ExtractToFile(Path.Combine(stage, "manifest.json"));
            }
            // Written only after every entry is extracted, so HasPack never sees a partial pack.
            await File.WriteAllBytesAsync(Path.Combine(stage, "ready"), [], ct).ConfigureAwait(false);
            try
            {
                // The pack appears at Pack already complete. If the move throws IOException while
                // HasPack is true, another caller finished first; any other failure propagates.
                Directory.Move(stage, Pack);
            }
            catch (IOException) when (HasPack)
            {
                // Another caller installed the pack first.
            }
        }
        finally
        {
            // After a successful move the stage no longer exists, so this only removes failed or
            // losing stages. The archive is always deleted.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            File.Delete(archive);
        }
    }

    /// <summary>
    /// Lists every entry the archive must contain: 3 root files, 3 family models and 32 + 32 + 6 +
    /// 6 numbered models, 82 in all.
    /// </summary>
    private static IEnumerable<string> ModelRecords()
    {
        yield return "mel.f32";
        yield return "width.i32";
        yield return "overlap-LICENSE";
        foreach (var family in new[] { "register", "verify", "overlap" })
            yield return $"models/{family}.onnx";
        // For example, ("bn", 32) yields models/bn0.onnx through models/bn31.onnx.
        foreach (var (family, count) in new[] { ("bn", 32), ("mask", 32), ("band_rnn", 6), ("band_comm", 6) })
            for (var index = 0; index < count; index++)
                yield return $"models/{family}{index}.onnx";
    }

    public byte[] Enroll(byte[] pcm)
    {
        // The 472000-byte minimum is below the 480000-byte buffer. Shorter input leaves the
        // trailing samples zero, and longer input is cut to its first 480000 bytes.
        if (!HasPack || pcm.Length < 472000) throw new InvalidDataException();
        var samples = new short[EnrollmentSamples];
        Buffer.BlockCopy(pcm, 0, samples, 0, Math.Min(pcm.Length, samples.Length * 2));
        var output = new byte[ProfileBytes];
        // The profile comes back unencrypted, and the caller seals it through SaveProfile.
        var result = NativeVoiceFocus.ZendalinVoiceFocusEnroll(Pack, samples, samples.Length, ModelEpoch(), output, output.Length);
        // Results 2 and 3 are raised as quality failures, and the flag is true only for 2.
        if (result is 2 or 3) throw new VoiceEnrollmentQualityException(result == 2);
        if (result != 1) throw new InvalidDataException();
        return output;
    }

    /// <summary>
    /// Returns 3 when the pack or profile is missing or unreadable. Otherwise the native result is
    /// passed through unchanged.
    /// </summary>
    public int ProfileState(string account)
    {
        if (!HasPack || !HasProfile(account)) return 3;
        byte[]? profile;
        // A profile sealed for another Windows user, or an altered one, fails DPAPI. A wrong
        // decrypted length fails in Unprotect.
        try { profile = Unprotect(File.ReadAllBytes(ProfilePath(account))); }
        catch (Exception e) when (e is IOException or CryptographicException or InvalidDataException) { return 3; }
        try
        {
            // Only Values reach the state check; names and percents are not used.
            var values = Settings().Values;
            return NativeVoiceFocus.ZendalinVoiceFocusProfileState(
                profile, profile.Length, ModelEpoch(), values, values.Length);
        }
        finally { CryptographicOperations.ZeroMemory(profile); }
    }
    public void SaveProfile(string account, byte[] profile)
    {
        var destination = ProfilePath(account);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The temporary file sits in the same folder, so the move replaces any existing profile in
        // place.
        var temporary = destination + "." + Guid.NewGuid().ToString("N");
        try
        {
            // Profiles are sealed with DPAPI for the current user.
            File.WriteAllBytes(temporary, ProtectedData.Protect(profile, ProfileEntropy, DataProtectionScope.CurrentUser));
            // The finally block then finds no temporary file, which File.Delete ignores.
            File.Move(temporary, destination, true);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>Filters 16-bit PCM so that only the enrolled speaker of the account remains.</summary>
    public async Task<byte[]> FilterAsync(string account, byte[] pcm, CancellationToken ct)
    {
        // ct only stops the work from starting; the native filter call cannot be interrupted.
        return await Task.Run(() =>
        {
            // An odd length would hold a partial sample. A missing profile surfaces as the
            // IOException from ReadAllBytes.
            if (!HasPack || pcm.Length % 2 != 0) throw new InvalidDataException();
            var profile = Unprotect(File.ReadAllBytes(ProfilePath(account)));
            var input = new short[pcm.Length / 2];
            var filtered = new short[input.Length];
            // Bytes are reinterpreted as shorts in machine byte order.
            Buffer.BlockCopy(pcm, 0, input, 0, pcm.Length);
            var (names, percents, values) = Settings();
            int result;
            try { result = NativeVoiceFocus.ZendalinVoiceFocusFilter(
                Pack, input, input.Length, profile, profile.Length,
                names, percents, names.Length, ModelEpoch(), values, values.Length, filtered); }
            finally { CryptographicOperations.ZeroMemory(profile); }
            if (result != 1) throw new InvalidDataException();
            // Cancellation is checked only after filtering, and a cancelled result is discarded.
            ct.ThrowIfCancellationRequested();
            var output = new byte[pcm.Length];
            Buffer.BlockCopy(filtered, 0, output, 0, output.Length);
            return output;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Decrypts the profile and accepts only the two known lengths. Any other result is zeroed
    /// before throwing, so clear bytes do not linger.
    /// </summary>
    private static byte[] Unprotect(byte[] e)
    {
        var f = ProtectedData.Unprotect(e, ProfileEntropy, DataProtectionScope.CurrentUser);
        var m = f.Length;
        if (m == CompactProfileBytes || m == ProfileBytes) return f;
        CryptographicOperations.ZeroMemory(f);
        throw new InvalidDataException();
    }
    /// <summary>
    /// Pack, profile path, settings and epoch are resolved only when LiveSpeakerFilter runs the
    /// factory, not when BeginFilter is called.
    /// </summary>
    public LiveSpeakerFilter BeginFilter(string account, WaveInAudioCapture capture) =>
        new LiveSpeakerFilter(capture.CopyRecordedPcm, () =>
        {
            // The pack may have disappeared since BeginFilter, so it is checked again here.
            if (!HasPack) throw new InvalidDataException();
            return new NativeSpeakerFilterStream(Pack, ProfilePath(account), Settings(), ModelEpoch());
        });

    /// <summary>
    /// Callers treat a return of 1 from Append, Finish, Enroll and Filter as success.
    /// </summary>
    private static class NativeVoiceFocus
    {
        private const string Library = "ZendalinVoiceFocus";
        /// <summary>
        /// The library is loaded from the assembly directory or safe directories, and its
        /// dependencies resolve through the DLL-directory rules.
        /// </summary>
        private const DllImportSearchPath SearchPaths = DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.SafeDirectories;

        /// <summary>
        /// Paths and setting names are marshaled as UTF-8, so non-ASCII paths survive.
        /// </summary>
        [DllImport(Library, EntryPoint = "zendalin_voice_focus_open", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(SearchPaths)]
        internal static extern nint ZendalinVoiceFocusOpen([MarshalAs(UnmanagedType.LPUTF8Str)] string models, byte[] profile, int profileLength,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPUTF8Str)] string[] names, double[] percents, int settingCount,
            int modelEpoch, int[] values, int valueCount);

        [DllImport(Library, EntryPoint = "zendalin_voice_focus_engine_revision", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(SearchPaths)]
        internal static extern int ZendalinVoiceFocusEngineRevision();

        [DllImport(Library, EntryPoint = "zendalin_voice_focus_profile_state", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(SearchPaths)]
        internal static extern int ZendalinVoiceFocusProfileState(byte[] profile, int profileLength, int modelEpoch, int[] values, int valueCount);

        [DllImport(Library, EntryPoint = "zendalin_voice_focus_append", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(SearchPaths)]
        internal static extern int ZendalinVoiceFocusAppend(nint session, byte[] pcm, int samples);

        [DllImport(Library, EntryPoint = "zendalin_voice_focus_finish", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(SearchPaths)]
        internal static extern int ZendalinVoiceFocusFinish(nint session, [Out] byte[] output, int samples);

        [DllImport(Library, EntryPoint = "zendalin_voice_focus_close", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(SearchPaths)]
        internal static extern void ZendalinVoiceFocusClose(nint session);

        [DllImport(Library, EntryPoint = "zendalin_voice_focus_abi", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(SearchPaths)]
        internal static extern int ZendalinVoiceFocusAbi();

        /// <summary>
        /// [Out] makes the profile bytes the native side writes be copied back into the managed
        /// array.
        /// </summary>
        [DllImport(Library, EntryPoint = "zendalin_voice_focus_enroll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(SearchPaths)]
        internal static extern int ZendalinVoiceFocusEnroll([MarshalAs(UnmanagedType.LPUTF8Str)] string models, short[] pcm, int samples,
            int modelEpoch, [Out] byte[] profile, int profileLength);

        [DllImport(Library, EntryPoint = "zendalin_voice_focus_filter", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(SearchPaths)]
        internal static extern int ZendalinVoiceFocusFilter([MarshalAs(UnmanagedType.LPUTF8Str)] string models, short[] pcm, int samples,
            byte[] profile, int profileLength,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPUTF8Str)] string[] names, double[] percents, int settingCount,
            int modelEpoch, int[] values, int valueCount, [Out] short[] output);
    }
}
