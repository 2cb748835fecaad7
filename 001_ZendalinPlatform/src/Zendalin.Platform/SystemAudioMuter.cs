/*
 * Lowers the volume of other programs' audio sessions while recording and puts it back afterwards.
 * Mute walks every active playback device through ForEachSession and asks AudioDuckPolicy for a
 * target volume. For each session it changes, it records the original and lowered levels by
 * session instance ID. Restore walks the sessions again and touches only the ones in that map that
 * ShouldRestore accepts. Both run under one lock, and the map also serves as the muted flag, so
 * calls are expected in Mute-then-Restore pairs.
 */
using NAudio.CoreAudioApi;
using Zendalin.Core.Audio;

namespace Zendalin.Platform;

/// <summary>
/// 录音时压低别的程序的声音:每个播放设备上的每个音频会话按 <see cref="AudioDuckPolicy"/> 压低,
/// 录完还原——期间被用户自己调过音量的会话不还原。本进程的会话(提示音)不动。
/// </summary>
public sealed class SystemAudioMuter
{
    /// <summary>
    /// Guards _ducked, so Mute, Restore and IsMuted never see a half-built map.
    /// </summary>
    private readonly Lock _gate = new();

    // 压低过的会话:会话实例 ID → (原音量, 压下去的音量)。null = 当前没压低。
    private Dictionary<string, (float Original, float Ducked)>? _ducked;
    /// <summary>
    /// Volatile so LastError can be read without the lock; it is only written inside it.
    /// </summary>
    private volatile string? _lastError;

    /// <summary>当前是否处于被我们压低的状态。</summary>
    public bool IsMuted
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _ducked != null;
            }
        }
    }

    /// <summary>最近一次压低 / 还原失败的人话原因;成功压低一次就清掉。</summary>
    public string? LastError => _lastError;

    public void Mute()
    {
        using (_gate.EnterScope())
        {
            // A second Mute would read the already-lowered volumes as the originals, so it does
            // nothing until Restore runs.
            if (_ducked != null)
            {
                return;
            }

            var ducked = new Dictionary<string, (float Original, float Ducked)>();
            try
            {
                ForEachSession(session =>
                {
                    var volume = session.SimpleAudioVolume;
                    var current = volume.Volume;
                    // A null target means the policy leaves this session alone; it is not
                    // recorded, so Restore will not touch it either.
                    if (AudioDuckPolicy.DuckedVolume(current) is not { } target)
                    {
                        return;
                    }

                    volume.Volume = target;
                    // Keyed by instance ID rather than the session object, because Restore
                    // enumerates fresh session objects and matches them by this ID.
                    ducked[session.GetSessionInstanceIdentifier] = (current, target);
                });
                // The error is cleared only when the whole walk succeeded.
                _lastError = null;
            }
            catch (Exception ex)
            {
                _lastError = "压低音量失败 " + ex.GetType().Name + ": " + ex.Message;
            }

            // 压了一半失败也记下来,还原时把压过的那些还回去。
            _ducked = ducked;
        }
    }

    public void Restore()
    {
        using (_gate.EnterScope())
        {
            var ducked = _ducked;
            if (ducked == null)
            {
                return;
            }

            // Cleared before restoring, so even if restoring throws, the muter counts as unmuted
            // and the next Mute starts fresh.
            _ducked = null;
            // Nothing was lowered, because every session was skipped or the failure came first, so
            // there is no need to enumerate devices.
            if (ducked.Count == 0)
            {
                return;
            }

            try
            {
                ForEachSession(session =>
                {
                    // Sessions that appeared after Mute are not in the map and are skipped.
                    if (!ducked.TryGetValue(session.GetSessionInstanceIdentifier, out var entry))
                    {
                        return;
                    }

                    var volume = session.SimpleAudioVolume;
                    // If the user moved the volume away from the level we set, their level is kept
                    // and the original is not written back.
                    if (AudioDuckPolicy.ShouldRestore(volume.Volume, entry.Ducked))
                    {
                        volume.Volume = entry.Original;
                    }
                });
            }
            catch (Exception ex)
            {
                _lastError = "还原音量失败 " + ex.GetType().Name + ": " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Runs the action on each session of each active render device. Devices and sessions are
    /// disposed right after use, so the action must not keep the session.
    /// </summary>
    private static void ForEachSession(Action<AudioSessionControl> action)
    {
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                var sessions = device.AudioSessionManager.Sessions;
                for (int i = 0; i < sessions.Count; i++)
                {
                    using var session = sessions[i];
                    // Compared by process ID, so every session this process owns is skipped, on
                    // whichever device it plays.
                    if (session.GetProcessID == (uint)Environment.ProcessId)
                    {
                        continue;
                    }

                    action(session);
                }
            }
        }
    }
}
