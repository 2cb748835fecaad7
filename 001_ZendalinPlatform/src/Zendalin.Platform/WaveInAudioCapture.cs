/*
 * Records one microphone take at 16 kHz mono 16-bit. Start opens a WaveInEvent on the resolved
 * device along with a fresh MemoryStream, each DataAvailable callback appends to the stream, and
 * Stop stops the device and returns the whole buffer with its peak. While recording, callbacks
 * also feed an optional StreamingOpusUpload and raise PcmAvailable with a copy. When subscribed,
 * they also report a peak level scaled by short.MaxValue and spectrum bands. ListenFrom discards
 * whole callbacks that arrive before a given UTC time.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Zendalin.Core.Audio;
using Zendalin.Core.Input;
using Zendalin.Core.Overlay;

namespace Zendalin.Platform;

/// <summary>
/// 基于 <see cref="WaveInEvent"/> 的 16kHz 单声道 16bit 录音:Start 开始、Stop 交出整段 PCM,
/// 采集中实时报告电平与频谱波段。
/// </summary>
public sealed class WaveInAudioCapture : IAudioCapture, IAudioSpectrumSource, IDisposable
{
    // 锁分两把:_lifecycleLock 守采集生命周期;_bufferLock 只守 MemoryStream 与频谱分析器的替换。
    // _bufferLock 的临界区里绝不进 _lifecycleLock。
    private readonly Lock _lifecycleLock = new();
    private readonly Lock _bufferLock = new();

    public const int SampleRate = 16000;
    public const int Channels = 1;
    public const int BitsPerSample = 16;

    /// <summary>
    /// Preallocates 5 seconds of audio: 16000 samples/s × 2 bytes = 32000 bytes/s, and 160000 /
    /// 32000 = 5, so short takes never grow the stream.
    /// </summary>
    private const int InitialStreamCapacity = 160000;

    /// <summary>
    /// _stream and _upload exist only between Start and Stop and are swapped under _bufferLock.
    /// _upload stays null until StartUploadStream is called.
    /// </summary>
    private MemoryStream? _stream;
    private StreamingOpusUpload? _upload;
    private WaveInEvent? _recorder;
    private volatile bool _isCapturing;
    private volatile string? _lastError;
    /// <summary>
    /// Stats for the last finished take: Stop sets them and Start resets them to 0.
    /// </summary>
    private volatile int _lastCaptureBytes;
    private volatile int _lastCapturePeak;

    /// <summary>
    /// 偏好的输入设备名,由 <see cref="AudioDeviceSelection.ResolveIndex"/> 解析成设备号。
    /// </summary>
    public volatile string? PreferredDeviceName;

    /// <summary>
    /// Set only after StartRecording succeeds and left in place by Stop, so it names the last
    /// device that was actually opened.
    /// </summary>
    private volatile OpenedMicrophone? _openedMicrophone;

    /// <summary>系统当前能看到的所有录音设备名,下标即设备号。枚举失败时返回空表。</summary>
    public static IReadOnlyList<string> EnumerateDeviceNames()
    {
        try
        {
            var names = new List<string>();
            // The position in this list is the WaveIn device number that ResolveIndex chooses
            // from. Any exception during enumeration yields an empty list rather than a partial
            // one.
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                names.Add(WaveInEvent.GetCapabilities(i).ProductName);
            }
            return names;
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    private Action<double>? _levelChanged;
    private Action<double[]>? _bandsChanged;

    // 订阅用 CAS 增删;回调线程先取快照再调用。
    public event Action<double>? LevelChanged
    {
        // Same CAS retry loop as the other events: the combined list is published only if the
        // field still holds the list that was read.
        add
        {
            Action<double>? seen = _levelChanged;
            Action<double>? expected;
            do
            {
                expected = seen;
                Action<double>? updated = (Action<double>?)Delegate.Combine(expected, value);
                seen = Interlocked.CompareExchange(ref _levelChanged, updated, expected);
            }
            while (!ReferenceEquals(seen, expected));
        }
        remove
        {
            Action<double>? seen = _levelChanged;
            Action<double>? expected;
            do
            {
                expected = seen;
                Action<double>? updated = (Action<double>?)Delegate.Remove(expected, value);
                seen = Interlocked.CompareExchange(ref _levelChanged, updated, expected);
            }
            while (!ReferenceEquals(seen, expected));
        }
    }

    public event Action<double[]>? BandsChanged
    {
        add
        {
            Action<double[]>? seen = _bandsChanged;
            Action<double[]>? expected;
            do
            {
                expected = seen;
                Action<double[]>? updated = (Action<double[]>?)Delegate.Combine(expected, value);
                seen = Interlocked.CompareExchange(ref _bandsChanged, updated, expected);
            }
            while (!ReferenceEquals(seen, expected));
        }
        remove
        {
            Action<double[]>? seen = _bandsChanged;
            Action<double[]>? expected;
            do
            {
                expected = seen;
                Action<double[]>? updated = (Action<double[]>?)Delegate.Remove(expected, value);
                seen = Interlocked.CompareExchange(ref _bandsChanged, updated, expected);
            }
            while (!ReferenceEquals(seen, expected));
        }
    }

    /// <summary>
    /// Replaced for each take in Start under _bufferLock. OnDataAvailable reads it without the lock
    /// and uses it only when BandsChanged has subscribers.
    /// </summary>
    private SpectrumAnalyzer? _analyzer;

    /// <summary><see cref="ListenFrom"/> 的 UTC ticks;0 表示不限。</summary>
    private long _listenFromTicks;

    /// <summary>监听起点;在它之前采到的音频一律丢弃。null 表示不限。</summary>
    public DateTime? ListenFrom
    {
        get
        {
            // Stored as UTC ticks in a long, so readers and writers use Interlocked instead of a
            // lock. A value of 0 stands for null.
            long ticks = Interlocked.Read(ref _listenFromTicks);
            return ticks != 0 ? new DateTime(ticks, DateTimeKind.Utc) : null;
        }
        // Local and unspecified times are converted with ToUniversalTime before being stored, so
        // the comparison in OnDataAvailable runs against DateTime.UtcNow.
        set => Interlocked.Exchange(ref _listenFromTicks, value.HasValue ? value.Value.ToUniversalTime().Ticks : 0L);
    }

    public bool IsCapturing => _isCapturing;

    public string? LastError => _lastError;

    public int LastCaptureBytes => _lastCaptureBytes;

    public int LastCapturePeak => _lastCapturePeak;

    /// <summary>当前系统录音设备数;枚举异常时返回 <c>-1</c>(与"无麦克风"的 0 区分)。</summary>
    public int DeviceCount
    {
        get
        {
            try { return WaveInEvent.DeviceCount; }
            catch (Exception ex)
            {
                _lastError = "枚举录音设备失败: " + ex.GetType().Name + ": " + ex.Message;
                return -1;
            }
        }
    }

    /// <summary>
    /// 开始采集 16kHz 单声道 16bit —— 落在 <see cref="PreferredDeviceName"/> 解析出的那只
    /// 设备上。失败时不抛,原因记进 <see cref="LastError"/>。
    /// </summary>
    public void Start()
    {
        // The whole start runs under the lifecycle lock, so a concurrent Stop waits until the
        // recorder is either published or cleaned up.
        using var _ = _lifecycleLock.EnterScope();
        if (_isCapturing)
        {
            return;
        }

        // Clearing the previous error and stats here means each early return below leaves only its
        // own reason in LastError.
        _lastError = null;
        _lastCaptureBytes = 0;
        _lastCapturePeak = 0;

        int deviceCount;
        try
        {
            deviceCount = WaveInEvent.DeviceCount;
        }
        catch (Exception ex)
        {
            _lastError = $"枚举录音设备失败: {ex.GetType().Name}: {ex.Message} —— 本次不会录到任何音频。";
            return;
        }

        if (deviceCount <= 0)
        {
            _lastError = "系统里一个录音设备都没有(WaveInEvent.DeviceCount == 0) —— 本次不会录到任何音频。";
            return;
        }

        var deviceNames = EnumerateDeviceNames();
        // The index is resolved against the same name list later used to fill OpenedDevice, so the
        // stored name matches the chosen number.
        int deviceNumber = AudioDeviceSelection.ResolveIndex(deviceNames, PreferredDeviceName);

        WaveInEvent recorder;
        try
        {
            recorder = new WaveInEvent
            {
                WaveFormat = new WaveFormat(SampleRate, BitsPerSample, Channels),
                DeviceNumber = deviceNumber
            };
        }
        catch (Exception ex)
        {
            _lastError = $"创建 WaveInEvent 失败: {ex.GetType().Name}: {ex.Message} —— 本次不会录到任何音频。";
            return;
        }

        recorder.DataAvailable += OnDataAvailable;
        recorder.RecordingStopped += OnRecordingStopped;

        // The stream and analyzer are in place before StartRecording, so the very first callback
        // has somewhere to write. Clearing _upload stops a previous take's upload from being fed.
        using (_bufferLock.EnterScope())
        {
            _upload = null;
            _stream = new MemoryStream(InitialStreamCapacity);
            _analyzer = new SpectrumAnalyzer(SampleRate, VoiceSpectrumWaveform.BarCount);
        }

        try
        {
            recorder.StartRecording();
        }
        catch (Exception ex)
        {
            _lastError = $"StartRecording 失败: {ex.GetType().Name}: {ex.Message} —— " +
                "麦克风可能被别的程序独占、被系统隐私设置拦下,或不支持 16kHz 单声道。本次不会录到任何音频。";
            // On failure the recorder is disposed and the stream dropped, so IsCapturing stays
            // false and a later Stop returns an empty array.
            try
            {
                recorder.Dispose();
            }
            catch (Exception disposeEx)
            {
                _lastError = _lastError +
                    $"(清理时 Dispose 又抛了 {disposeEx.GetType().Name}: {disposeEx.Message})";
            }
            using (_bufferLock.EnterScope())
            {
                _stream?.Dispose();
                _stream = null;
            }
            return;
        }

        _recorder = recorder;
        // ProductName is null when the resolved number falls outside the enumerated names, for
        // example a negative number.
        _openedMicrophone = new OpenedMicrophone(
            DeviceNumber: deviceNumber,
            ProductName: deviceNumber >= 0 && deviceNumber < deviceNames.Count ? deviceNames[deviceNumber] : null);
        _isCapturing = true;
    }

    public OpenedMicrophone? OpenedDevice => _openedMicrophone;

    /// <summary>每段采到的 PCM(副本)与采样率,供实时字幕与声纹录入。</summary>
    public event Action<byte[], int>? PcmAvailable;

    /// <summary>
    /// 本次录音边录边编码成 Opus 上传片段:先补上已经录到的,之后每段回调都喂进去,直到下次 Start/Stop。
    /// </summary>
    public StreamingOpusUpload? StartUploadStream()
    {
        // The seed Append and the swap happen in one _bufferLock section, and callbacks append
        // under that same lock. Each recorded byte therefore reaches the upload once: bytes
        // recorded before this call arrive through the seed, later ones through OnDataAvailable.
        // Returns null when not recording.
        using (_bufferLock.EnterScope())
        {
            if (_stream == null)
            {
                return null;
            }
            var upload = new StreamingOpusUpload();
            upload.Append(_stream.GetBuffer(), (int)_stream.Length);
            _upload = upload;
            return upload;
        }
    }

    /// <summary>
    /// 把本次录音从 <paramref name="offset"/> 字节起的 PCM 拷进 <paramref name="buffer"/>;
    /// 返回拷了多少字节(还没录到那么多时比 buffer 短,没在录音时为 0)。
    /// </summary>
    public int CopyRecordedPcm(int offset, byte[] buffer)
    {
        // Example: with 3200 bytes recorded, offset 2000 and a 4096-byte buffer, count = min(4096,
        // 1200) = 1200. An offset of 3200 or more returns 0. GetBuffer is only valid up to Length,
        // and count never goes past it.
        using (_bufferLock.EnterScope())
        {
            if (_stream == null || offset >= _stream.Length)
            {
                return 0;
            }
            int count = (int)Math.Min(buffer.Length, _stream.Length - offset);
            Buffer.BlockCopy(_stream.GetBuffer(), offset, buffer, 0, count);
            return count;
        }
    }

    public byte[] Stop()
    {
        byte[] voiceData;

        using (_lifecycleLock.EnterScope())
        {
            // The recorder is detached and stopped before the buffer is taken. A StopRecording or
            // Dispose failure only sets LastError, so the audio captured so far is still returned.
            var recorder = _recorder;
            _recorder = null;
            _isCapturing = false;

            if (recorder != null)
            {
                try
                {
                    recorder.StopRecording();
                }
                catch (Exception ex)
                {
                    _lastError = $"StopRecording 失败: {ex.GetType().Name}: {ex.Message} —— 已采到的音频仍会照常交出。";
                }

                try
                {
                    recorder.Dispose();
                }
                catch (Exception ex)
                {
                    _lastError = $"Dispose WaveInEvent 失败: {ex.GetType().Name}: {ex.Message} —— 麦克风可能没被释放,下次录音会打不开。";
                }
            }

            using (_bufferLock.EnterScope())
            {
                // ToArray copies exactly Length bytes. Without a session the result is an empty
                // array, which then sets LastCaptureBytes and LastCapturePeak to 0.
                voiceData = _stream == null ? Array.Empty<byte>() : _stream.ToArray();
                _stream?.Dispose();
                _stream = null;
                _upload = null;
            }

            _lastCaptureBytes = voiceData.Length;
            _lastCapturePeak = ComputePeak(voiceData);
        }

        return voiceData;
    }

    public void Dispose()
    {
        // Dispose is Stop with the data discarded, so it also works when nothing is recording.
        Stop();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        try
        {
            // Empty callbacks are ignored before any other work.
            if (e.BytesRecorded <= 0) return;

            // 监听起点之前的音频整段丢弃:不进缓冲,也不报电平与频谱。
            if (ListenFrom is DateTime listenFrom && DateTime.UtcNow < listenFrom)
            {
                return;
            }

            // Stream and upload are written in one _bufferLock section, so StartUploadStream
            // always sees them in step.
            using (_bufferLock.EnterScope())
            {
                _stream?.Write(e.Buffer, 0, e.BytesRecorded);
                _upload?.Append(e.Buffer, e.BytesRecorded);
            }

            // The range copies the recorded bytes, so subscribers never hold the recorder's own
            // buffer. This runs on the recorder's callback thread, outside any lock.
            PcmAvailable?.Invoke(e.Buffer[..e.BytesRecorded], SampleRate);

            var levelChanged = _levelChanged;
            if (levelChanged != null)
            {
                // Peak absolute sample divided by short.MaxValue. A peak of 16384 gives 16384 /
                // 32767 ≈ 0.5, and a sample of -32768 gives slightly above 1.
                double level = ComputePeak(e.Buffer, e.BytesRecorded) / (double)short.MaxValue;
                levelChanged(level);
            }

            var bandsChanged = _bandsChanged;
            if (bandsChanged != null)
            {
                var analyzer = _analyzer;
                if (analyzer != null)
                {
                    double[] bands = analyzer.AnalyzePcm16(e.Buffer, e.BytesRecorded);
                    bandsChanged(bands);
                }
            }
        }
        catch (Exception ex)
        {
            // 回调线程上的异常没人接得住,只能记进 LastError。
            _lastError = $"音频回调异常: {ex.GetType().Name}: {ex.Message} —— 这一段音频可能是残缺的。";
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Only the reason is recorded. IsCapturing and the buffer stay unchanged until Stop.
        if (e.Exception != null)
        {
            _lastError = $"录音被异常中断: {e.Exception.GetType().Name}: {e.Exception.Message} —— " +
                "麦克风可能被拔掉或被别的程序抢走了,这一段音频是残缺的。";
        }
    }

    private static int ComputePeak(byte[] data)
    {
        return ComputePeak(data, data.Length);
    }

    /// <summary>
    /// Reads little-endian 16-bit samples in pairs, ignoring a trailing odd byte and clamping the
    /// length to the array; empty input returns 0. Example: bytes 0x00, 0x80 form -32768, whose
    /// absolute value 32768 fits because Math.Abs runs on int.
    /// </summary>
    private static int ComputePeak(byte[] data, int dataLength)
    {
        int peak = 0;
        int length = Math.Min(dataLength, data.Length);
        for (int i = 0; i + 1 < length; i += 2)
        {
            short sample = unchecked((short)(data[i] | (data[i + 1] << 8)));
            int abs = Math.Abs((int)sample);
            if (abs > peak)
            {
                peak = abs;
            }
        }
        return peak;
    }

    /// <summary>
    /// 偏好最终落在了哪只实际打开的设备上:设备号与打开时系统报告的设备名
    /// (设备号越界时名字为 null)。
    /// </summary>
    public sealed record OpenedMicrophone(int DeviceNumber, string? ProductName);
}
