using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;

namespace Zendalin.Platform;

/// <summary>
/// Windows' built-in voice-capture AEC DMO as a capture source:
/// DMO filter -> 16 kHz mono PCM -> the common Read() API.
/// </summary>
internal sealed class WindowsAecSource : IAecCaptureSource, IDisposable
{
    // the DMO instance, also exposing IPropertyStore for its AEC settings
    private object _ps;
    private IAecMediaObject _dmo;
    private readonly DmoOutputDataBuffer[] _buf = [new DmoOutputDataBuffer(32000)];
    private bool _streaming;

    [DllImport("msdmo.dll")]
    private static extern int MoInitMediaType(ref DmoMediaType mediaType, int formatBlockSize);
    [DllImport("msdmo.dll")]
    private static extern int MoFreeMediaType(ref DmoMediaType mediaType);

    public WindowsAecSource(string? microphone, bool allocate = true)
    {
        // Any failure below disposes the partly built object and rethrows; Dispose tolerates
        // fields that were never assigned.
        try
        {
            _ps = Activator.CreateInstance(
                Type.GetTypeFromCLSID(new Guid("745057c7-f353-4f2d-a7ee-58434477730e"), true)!)!;
            _dmo = (IAecMediaObject)_ps;
            var props = (IPropertyStore)_ps;
            Set(props, 2, PropVariant.Int(0));                      // SYSTEM_MODE = SINGLE_CHANNEL_AEC
            Set(props, 3, PropVariant.Bool(true));                  // DMO_SOURCE_MODE
            // DEVICE_INDEXES: render index in the high word (default),
            // capture index in the low word.
            int selectedIndex = allocate ? ResolveMicrophone(microphone) : -1;
            // Selected index -1 gives 0xFFFF in the low word, so the whole value is 0xFFFFFFFF.
            // Index 2 gives 0xFFFF0002.
            Set(props, 4, PropVariant.Int(unchecked((int)0xFFFF0000) | (selectedIndex & 0xFFFF)));
            var mt = new DmoMediaType();
            Check(MoInitMediaType(ref mt, 18));                     // sizeof(WAVEFORMATEX)
            try
            {
                // 16 kHz mono output format.
                mt.SetWaveFormat(new WaveFormat(WaveInAudioCapture.SampleRate, WaveInAudioCapture.BitsPerSample, WaveInAudioCapture.Channels));
                Check(_dmo.SetOutputType(0, ref mt, 0));
            }
            finally { MoFreeMediaType(ref mt); }
            if (allocate)
            {
                // Setting this first means that if allocation throws, the catch's Dispose still
                // calls FreeStreamingResources.
                _streaming = true;   // set BEFORE AllocateStreamingResources
                Check(_dmo.AllocateStreamingResources());
            }
        }
        catch { Dispose(); throw; }
    }

    private static int ResolveMicrophone(string? microphone)
    {
        // Null or blank means no preference, so -1 asks for the default capture device.
        if (string.IsNullOrWhiteSpace(microphone)) return -1;
        using var enumerator = new MMDeviceEnumerator();
        var endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        var matches = new List<int>();
        for (int index = 0; index < endpoints.Count; index++)
        {
            using var endpoint = endpoints[index];
            var friendly = endpoint.FriendlyName;
            // A prefix match counts only when the requested name is exactly 31 characters long. An
            // exact name match always counts.
            if (string.Equals(friendly, microphone, StringComparison.OrdinalIgnoreCase)
                || (friendly.StartsWith(microphone, StringComparison.OrdinalIgnoreCase)
                    && microphone.Length == 31))
            {
                matches.Add(index);
            }
        }
        // Both zero and several matches are rejected rather than picking the first candidate.
        if (matches.Count != 1)
            throw new InvalidOperationException("Preferred microphone cannot be resolved uniquely");
        return matches[0];
    }

    /// <summary>Creates an unallocated DMO only to observe its current output format.</summary>
    internal static WaveFormat ProbeConfiguration()
    {
        // With allocate false, no device is resolved and no streaming resources exist, so disposal
        // skips FreeStreamingResources.
        using var probe = new WindowsAecSource(microphone: null, allocate: false);
        Check(probe._dmo.GetOutputCurrentType(0, out var output));
        try { return output.GetWaveFormat()!; }
        finally { MoFreeMediaType(ref output); }
    }

    /// <summary>
    /// Returns the next filtered 16 kHz mono PCM chunk, or null if the DMO
    /// produced nothing this cycle or the source was disposed.
    /// </summary>
    public byte[]? Read()
    {
        // A local copy keeps a concurrent Dispose, which nulls _dmo, from breaking this call
        // midway.
        var dmo = _dmo;
        if (dmo == null) return null;   // disposed mid-stream -> end cleanly
        ((MediaBuffer)_buf[0].MediaBuffer).Length = 0;
        // Length was cleared just before, so _buf[0].Length reports only what this call produced.
        Check(dmo.ProcessOutput(
            DmoProcessOutputFlags.None, 1, _buf, out _));
        int n = _buf[0].Length;
        if (n == 0) return null;   // DMO may legally withhold a cycle
        // The chunk must fit the 32000-byte buffer and hold an even byte count.
        if (n < 0 || n > 32000 || n % 2 != 0) throw new InvalidDataException();
        var pcm = new byte[n];
        _buf[0].RetrieveData(pcm, 0);
        return pcm;
    }

    public void Dispose()
    {
        var dmo = _dmo;
        // Nulling this first makes any later Read return null.
        _dmo = null!;
        if (_streaming)
        {
            _streaming = false;
            // Errors are swallowed so the COM release and buffer disposal below still run.
            try { dmo?.FreeStreamingResources(); } catch { }
        }
        // _ps is the same COM object as _dmo, so it is released once, through this reference.
        var rel = _ps; _ps = null!;
        // finally: the buffer must not leak if a COM release throws
        try { if (rel != null && Marshal.IsComObject(rel)) Marshal.ReleaseComObject(rel); }
        finally { _buf[0].Dispose(); }
    }

    /// <summary>
    /// Only negative HRESULTs are failures. Positive success codes pass through.
    /// </summary>
    private static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
    private static void Set(IPropertyStore p, int id, PropVariant v)
    {
        // Every AEC setting shares this format GUID and differs only by id.
        var key = new PropertyKey(new Guid("6f52c567-0360-4bd2-9617-ccbf1421c939"), id);
        Check(p.SetValue(ref key, ref v));
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99")]
    private interface IPropertyStore
    {
        [PreserveSig] int GetCount(out int cProps);
        [PreserveSig] int GetAt(int iProp, out PropertyKey pkey);
        [PreserveSig] int GetValue(ref PropertyKey key, out PropVariant pv);
        [PreserveSig] int SetValue(ref PropertyKey key, ref PropVariant pv);
        [PreserveSig] int Commit();
    }
    private struct PropertyKey
    {
        public Guid fmtid; public int pid;
        public PropertyKey(Guid format, int id) { fmtid = format; pid = id; }
    }

    // PROPVARIANT: VARTYPE vt at 0, value at 8
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct PropVariant
    {
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public int i4;
        public static PropVariant Int(int v) => new() { vt = 3, i4 = v };
        /// <summary>
        /// VT_BOOL true is -1, all bits set, not 1.
        /// </summary>
        public static PropVariant Bool(bool v) => new() { vt = 11, i4 = v ? -1 : 0 };
    }
}
