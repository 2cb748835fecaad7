/*
 * Runs a full-duplex 16 kHz mono 16-bit voice device. StartAsync opens a WaveInEvent recorder and
 * a WaveOutEvent player fed from a BufferedWaveProvider, then starts an AecCapturePump in the
 * background. Frames from either source reach PcmCaptured through OnCaptured or OnAecPipelineData,
 * and both of these are serialized by _deliveryLock. Only one source is delivered at a time: the
 * first AEC chunk flips _aecActive and retires the recorder. Lifecycle fields are swapped under
 * _lifecycleLock and compared by reference in callbacks, so devices or pumps from an earlier
 * session are ignored. StopAsync detaches everything under the lock and then tears the devices
 * down outside it, on the thread pool when it is called from a delivery thread.
 */
using NAudio.Wave;
using Zendalin.Core.Audio;
using Zendalin.Core.Input;

namespace Zendalin.Platform;

/// <summary>
/// 全双工语音声卡设备:16kHz 单声道 PCM16 的采集与播放。
/// <para>
/// 打开时先用 <see cref="WaveInEvent"/> 朴素采集、<see cref="WaveOutEvent"/> 播放,
/// 同时在后台启动 <see cref="AecCapturePump"/>(<see cref="WindowsAecSource"/>,系统级回声消除)。
/// AEC 源送来第一段数据后采集就切到 AEC(<see cref="IsAecActive"/> = true),朴素采集设备在线程池上关掉;
/// AEC 途中失败时发 <see cref="DeviceFailed"/>,由订阅者决定如何重建。
/// </para>
/// </summary>
public sealed class VoiceCaptureDspDevice : IVoiceAudioDevice, IDisposable
{
    // 两把锁:_lifecycleLock 守生命期状态(_recorder/_player/_playBuffer/_aecPump/_isRunning/_aecActive)与打开/关闭;
    // _deliveryLock 串行化向 PcmCaptured 订阅者送帧。
    private readonly Lock _lifecycleLock = new();
    private readonly Lock _deliveryLock = new();

    /// <summary>正在向订阅者送帧的线程身份;StopAsync 在这条线程上被调用时把清理切到线程池。</summary>
    private int _captureThreadId;

    /// <summary>
    /// Volatile backing field, so PreferredDeviceName can be set from any thread. StartAsync reads
    /// it once for the recorder and once more into micName for the AEC source.
    /// </summary>
    private volatile string? _preferredDeviceName;
    private volatile bool _isRunning;
    private volatile bool _aecActive;
    private volatile string? _lastError;
    /// <summary>
    /// Delegate lists for the two events. Only the CAS loops in the accessors write them. Invokers
    /// read the field once, so a concurrent unsubscribe cannot null it in the middle of a call.
    /// </summary>
    private Action? _deviceFailed;
    private Action<byte[]>? _pcmCaptured;

    /// <summary>
    /// _recorder is also nulled when AEC takes over, so a non-null _recorder means the plain
    /// recorder is still the one feeding PcmCaptured.
    /// </summary>
    private WaveInEvent? _recorder;
    private WaveOutEvent? _player;
    private BufferedWaveProvider? _playBuffer;
    private AecCapturePump? _aecPump;

    /// <summary>偏好的录音设备名,由 <see cref="AudioDeviceSelection.ResolveIndex"/> 解析成设备号。</summary>
    public string? PreferredDeviceName { get => _preferredDeviceName; set => _preferredDeviceName = value; }

    /// <summary>实时事实:采集 + 播放设备是否都已打开。</summary>
    public bool IsRunning => _isRunning;

    /// <summary>
    /// 采集/播放设备在运行中异常停止,或已接管采集的 AEC 源失败。
    /// </summary>
    public event Action? DeviceFailed
    {
        // Lock-free subscribe: combine with the last list seen and publish only if no other thread
        // swapped the field in between. Otherwise retry with the list that CompareExchange
        // returned.
        add
        {
            Action? seen = _deviceFailed;
            Action? expected;
            do
            {
                expected = seen;
                Action? updated = (Action?)Delegate.Combine(expected, value);
                seen = Interlocked.CompareExchange(ref _deviceFailed, updated, expected);
            }
            while (!ReferenceEquals(seen, expected));
        }
        // Same retry loop using Delegate.Remove. Removing a handler that was never subscribed
        // leaves the list unchanged.
        remove
        {
            Action? seen = _deviceFailed;
            Action? expected;
            do
            {
                expected = seen;
                Action? updated = (Action?)Delegate.Remove(expected, value);
                seen = Interlocked.CompareExchange(ref _deviceFailed, updated, expected);
            }
            while (!ReferenceEquals(seen, expected));
        }
    }

    /// <summary>
    /// 采集到一段 PCM16 mono 16kHz(朴素采集或 AEC 源,二者只会有一路在送)。
    /// </summary>
    public event Action<byte[]>? PcmCaptured
    {
        // Same CAS pattern as DeviceFailed. Neither accessor takes a lock, so subscribing from
        // inside a delivery callback cannot block on _deliveryLock.
        add
        {
            Action<byte[]>? seen = _pcmCaptured;
            Action<byte[]>? expected;
            do
            {
                expected = seen;
                Action<byte[]>? updated = (Action<byte[]>?)Delegate.Combine(expected, value);
                seen = Interlocked.CompareExchange(ref _pcmCaptured, updated, expected);
            }
            while (!ReferenceEquals(seen, expected));
        }
        remove
        {
            Action<byte[]>? seen = _pcmCaptured;
            Action<byte[]>? expected;
            do
            {
                expected = seen;
                Action<byte[]>? updated = (Action<byte[]>?)Delegate.Remove(expected, value);
                seen = Interlocked.CompareExchange(ref _pcmCaptured, updated, expected);
            }
            while (!ReferenceEquals(seen, expected));
        }
    }

    /// <summary>播放端缓冲里是否还有没放完的 PCM。</summary>
    public bool IsPlaybackBuffered
    {
        get
        {
            // The field is read once into a local, because StopAsync may null _playBuffer between
            // the null check and the BufferedBytes read.
            BufferedWaveProvider? buffer = _playBuffer;
            return buffer != null && buffer.BufferedBytes > 0;
        }
    }

    /// <summary>采集是不是真的走在 WASAPI AEC 上。</summary>
    public bool IsAecActive => _aecActive;

    /// <summary>最近一次失败的人话原因;从没失败过是 null。</summary>
    public string? LastError => _lastError;

    public Task StartAsync(CancellationToken ct)
    {
        // When the token is already cancelled, this returns without touching state, LastError or
        // any device.
        if (ct.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        AecCapturePump? pump = null;
        WaveInEvent? failedRecorder = null;
        WaveOutEvent? failedPlayer = null;

        using (_lifecycleLock.EnterScope())
        {
            // A second start while running is a no-op. LastError is cleared only after this check,
            // so a running session keeps its last error.
            if (_isRunning)
            {
                return Task.CompletedTask;
            }

            _lastError = null;
            WaveInEvent? recorder = null;
            WaveOutEvent? player = null;
            BufferedWaveProvider? playBuffer = null;

            try
            {
                var format = new WaveFormat(WaveInAudioCapture.SampleRate, WaveInAudioCapture.BitsPerSample, WaveInAudioCapture.Channels);

                // 60 ms buffers at 16 kHz mono 16-bit give about 16000 × 2 × 0.06 = 1920 bytes per
                // DataAvailable callback.
                recorder = new WaveInEvent
                {
                    WaveFormat = format,
                    BufferMilliseconds = 60,
                    DeviceNumber = AudioDeviceSelection.ResolveIndex(
                        WaveInAudioCapture.EnumerateDeviceNames(), PreferredDeviceName)
                };
                recorder.DataAvailable += OnCaptured;
                // Only a stop that carries an exception while this recorder is still current
                // counts as a device failure. Teardown and the AEC handover both clear _recorder
                // first, so their own stops never raise DeviceFailed.
                recorder.RecordingStopped += (sender, e) =>
                {
                    if (e.Exception != null && _isRunning && _recorder == recorder)
                    {
                        InvokeDeviceFailed();
                    }
                };

                // When PlayPcm overfills the buffer, the extra bytes are dropped instead of
                // throwing, so a fast producer loses audio rather than failing.
                playBuffer = new BufferedWaveProvider(format)
                {
                    DiscardOnBufferOverflow = true
                };
                player = new WaveOutEvent { DesiredLatency = 120 };
                player.Init(playBuffer);
                player.PlaybackStopped += (sender, e) =>
                {
                    if (e.Exception != null && _isRunning && _player == player)
                    {
                        InvokeDeviceFailed();
                    }
                };

                // Cancellation is checked before opening and again after both devices start. A
                // cancel at the second check throws OperationCanceledException into the catch. The
                // catch stores it in LastError and cleans up both devices before any field has
                // been published.
                ct.ThrowIfCancellationRequested();
                recorder.StartRecording();
                player.Play();
                ct.ThrowIfCancellationRequested();

                _aecActive = false;
                _recorder = recorder;
                _player = player;
                _playBuffer = playBuffer;
                _isRunning = true;

                // The callbacks capture the local pump, which is assigned before Start runs
                // outside the lock. The handlers compare it against _aecPump and drop data or
                // errors from a pump that is no longer current.
                var micName = PreferredDeviceName;
                pump = new AecCapturePump(
                    () => new WindowsAecSource(micName, true),
                    data => OnAecPipelineData(pump!, data),
                    error => OnAecPipelineFailed(pump!, error));
                _aecPump = pump;
            }
            catch (Exception ex)
            {
                _lastError = ex.GetType().Name + ": " + ex.Message;
                failedRecorder = recorder;
                failedPlayer = player;
            }
        }

        if (failedRecorder == null && failedPlayer == null)
        {
            // AEC 源在后台打开,StartAsync 不等它。
            pump?.Start();
            return Task.CompletedTask;
        }

        // 任何一步失败都把半开的设备全清掉,否则麦克风/扬声器会被占着,下次 Start 打不开。
        // 各自单独隔离;清理自己的异常只追加到 LastError,不顶替原始打开失败的原因。
        if (failedRecorder != null)
        {
            try { failedRecorder.StopRecording(); }
            catch (Exception ex) { _lastError = _lastError + $"(清理采集设备时 StopRecording 又抛了 {ex.GetType().Name}: {ex.Message})"; }
            try { failedRecorder.Dispose(); }
            catch (Exception ex) { _lastError = _lastError + $"(清理采集设备时 Dispose 又抛了 {ex.GetType().Name}: {ex.Message})"; }
        }
        if (failedPlayer != null)
        {
            try { failedPlayer.Stop(); }
            catch (Exception ex) { _lastError = _lastError + $"(清理播放设备时 Stop 又抛了 {ex.GetType().Name}: {ex.Message})"; }
            try { failedPlayer.Dispose(); }
            catch (Exception ex) { _lastError = _lastError + $"(清理播放设备时 Dispose 又抛了 {ex.GetType().Name}: {ex.Message})"; }
        }

        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        WaveInEvent? recorder;
        WaveOutEvent? player;
        AecCapturePump? pump;
        // Every device and flag is detached under the lock first. Callbacks that re-check
        // _isRunning, _recorder or _aecPump therefore stop delivering before teardown begins. With
        // nothing running, nulls are passed on and the call completes immediately.
        using (_lifecycleLock.EnterScope())
        {
            recorder = _recorder;
            player = _player;
            pump = _aecPump;
            _aecPump = null;
            _recorder = null;
            _player = null;
            _playBuffer = null;
            _isRunning = false;
            _aecActive = false;
        }

        // DeviceFailed / PcmCaptured 订阅者可能在送帧线程上同步调用 StopAsync;
        // 在那条线程上同步停采集会等自己,所以切到线程池。
        if (Environment.CurrentManagedThreadId == Volatile.Read(ref _captureThreadId))
        {
            // The task returned here completes at once, so this caller does not wait for the
            // devices or the pump to stop.
            _ = Task.Run(() => TeardownFullDuplex(recorder, player, pump));
            return Task.CompletedTask;
        }

        return TeardownFullDuplex(recorder, player, pump);
    }

    /// <summary>
    /// Each step is isolated, so a failing recorder never leaves the player open. Later failures
    /// overwrite LastError, which ends up holding the last one. The pump is stopped last, and its
    /// task is what StopAsync returns.
    /// </summary>
    private Task TeardownFullDuplex(WaveInEvent? recorder, WaveOutEvent? player, AecCapturePump? pump)
    {
        if (recorder != null)
        {
            try { recorder.StopRecording(); }
            catch (Exception ex)
            {
                _lastError = $"停止采集失败 {ex.GetType().Name}: {ex.Message} —— 仍会继续清理播放设备。";
            }
            try { recorder.Dispose(); }
            catch (Exception ex)
            {
                _lastError = $"释放采集设备失败 {ex.GetType().Name}: {ex.Message} —— 麦克风可能没被释放,下次 Start 会打不开。";
            }
        }

        if (player != null)
        {
            try { player.Stop(); }
            catch (Exception ex)
            {
                _lastError = $"停止播放失败 {ex.GetType().Name}: {ex.Message} —— 仍会继续释放播放设备。";
            }
            try { player.Dispose(); }
            catch (Exception ex)
            {
                _lastError = $"释放播放设备失败 {ex.GetType().Name}: {ex.Message} —— 扬声器可能没被释放,下次 Start 会打不开。";
            }
        }

        return pump?.StopAsync() ?? Task.CompletedTask;
    }

    public void PlayPcm(byte[] pcm16)
    {
        // Null input is rejected. Empty input, and any call while no session runs (no
        // _playBuffer), is a silent no-op.
        ArgumentNullException.ThrowIfNull(pcm16);
        if (pcm16.Length == 0)
        {
            return;
        }

        try
        {
            _playBuffer?.AddSamples(pcm16, 0, pcm16.Length);
        }
        catch (Exception ex)
        {
            _lastError = "播放失败 " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    public void FlushPlayback()
    {
        // Drops the queued audio without stopping the player. Does nothing when no session is
        // running.
        try { _playBuffer?.ClearBuffer(); }
        catch (Exception ex)
        {
            _lastError = "冲刷播放缓冲失败 " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    private void OnCaptured(object? sender, WaveInEventArgs e)
    {
        // Cheap unlocked pre-check. The same conditions are repeated under _deliveryLock because
        // AEC can take over between the two checks.
        if (e.BytesRecorded <= 0 || !_isRunning || _aecActive || sender != _recorder)
        {
            return;
        }

        using (_deliveryLock.EnterScope())
        {
            if (!_isRunning || _aecActive || sender != _recorder)
            {
                return;
            }

            // Recording the delivering thread lets StopAsync detect a call made from a subscriber
            // on this thread and avoid stopping the recorder synchronously. The field is reset to
            // 0 in finally; managed thread ids are never 0.
            Volatile.Write(ref _captureThreadId, Environment.CurrentManagedThreadId);
            try
            {
                // The range creates a new array of exactly BytesRecorded bytes, so subscribers may
                // keep it after this callback returns.
                _pcmCaptured?.Invoke(e.Buffer[..e.BytesRecorded]);
            }
            catch (Exception ex)
            {
                // A subscriber exception is recorded by type only and never propagates into the
                // recorder's callback thread.
                _lastError = "PcmCaptured subscriber: " + ex.GetType().Name;
            }
            finally
            {
                Volatile.Write(ref _captureThreadId, 0);
            }
        }
    }

    /// <summary>
    /// AEC 源送来一段数据。第一段到达时采集切到 AEC,朴素采集设备在线程池上关掉。
    /// </summary>
    private void OnAecPipelineData(AecCapturePump pump, byte[] data)
    {
        WaveInEvent? replacedRecorder = null;
        // Under the lifecycle lock, chunks from a stale pump or chunks arriving after StopAsync
        // are dropped. On the first chunk only, capture switches to AEC and the recorder is
        // detached, so OnCaptured and its RecordingStopped handler ignore it from then on.
        using (_lifecycleLock.EnterScope())
        {
            if (!_isRunning || _aecPump != pump)
            {
                return;
            }

            if (!_aecActive)
            {
                _aecActive = true;
                replacedRecorder = _recorder;
                _recorder = null;
            }
        }

        if (replacedRecorder != null)
        {
            // The old recorder is stopped and disposed on the thread pool, outside the lock and
            // off this callback. Failures there are ignored, since it no longer feeds anything.
            _ = Task.Run(() =>
            {
                try { replacedRecorder.StopRecording(); }
                catch { }
                try { replacedRecorder.Dispose(); }
                catch { }
            });
        }

        using (_deliveryLock.EnterScope())
        {
            // Re-checked under the delivery lock, because StopAsync may have run since the
            // lifecycle check.
            if (!_isRunning || _aecPump != pump)
            {
                return;
            }

            Volatile.Write(ref _captureThreadId, Environment.CurrentManagedThreadId);
            try
            {
                _pcmCaptured?.Invoke(data);
            }
            catch (Exception ex)
            {
                _lastError = "AEC subscriber: " + ex.GetType().Name;
            }
            finally
            {
                Volatile.Write(ref _captureThreadId, 0);
            }
        }
    }

    /// <summary>AEC 源失败;若它已接管采集则发 <see cref="DeviceFailed"/>。</summary>
    private void OnAecPipelineFailed(AecCapturePump pump, string? error)
    {
        bool wasActive = false;
        // A failure before the first chunk leaves capture on the recorder, so only LastError
        // changes, and a null error changes nothing. After takeover the recorder is already gone,
        // so DeviceFailed is raised outside the lock for the subscriber to rebuild.
        using (_lifecycleLock.EnterScope())
        {
            if (!_isRunning || _aecPump != pump)
            {
                return;
            }

            wasActive = _aecActive;
            _aecActive = false;
            if (error != null)
            {
                _lastError = "AEC fallback: " + error;
            }
        }

        if (wasActive)
        {
            InvokeDeviceFailed();
        }
    }

    private void InvokeDeviceFailed()
    {
        try
        {
            // Subscriber exceptions are swallowed so they cannot escape onto NAudio or pump
            // callback threads.
            _deviceFailed?.Invoke();
        }
        catch { }
    }

    public void Dispose()
    {
        // Blocks until teardown ends, except on a delivery thread. There StopAsync hands teardown
        // to the thread pool and returns a completed task, so this never waits on its own thread.
        StopAsync().GetAwaiter().GetResult();
    }
}
