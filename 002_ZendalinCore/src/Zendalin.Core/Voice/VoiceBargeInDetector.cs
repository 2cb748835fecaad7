namespace Zendalin.Core.Voice;

/// <summary>
/// 下行播放期间的抢话检测器（确定性 PCM 逻辑，平台只搬 <see cref="Feed"/> 的结果）。
///
/// - 16-bit 小端样本按 960 个一帧计算 RMS；RMS ≥ <see cref="Threshold"/> 为说话帧，
///   连续 <see cref="MinFrames"/> 个确认为抢话，中途出现静音帧则计数清零。
/// - 复位后的前 <see cref="GraceFrames"/> 帧只计数不判定（豁免回声尾）。
/// - 确认后 <see cref="Feed"/> 返回 true 一次，之后保持静止不再触发；<see cref="Reset"/> 复位。
/// </summary>
public sealed class VoiceBargeInDetector
{
    public const int Threshold = 1200;
    public const int MinFrames = 4;     // 连续说话帧数
    public const int GraceFrames = 4;   // 复位后豁免的帧数

    private int sampleCount;     // 当前帧已累计的样本数
    private int warmupFrames;    // 已跳过的豁免帧数
    private int loudRun;         // 连续说话帧计数
    private double acc;
    private bool confirmed;
    private int carry = -1;      // 半个样本（16-bit 小端样本跨批），-1=无

    /// <summary>喂一批下行期间采集的 PCM。<paramref name="audible"/> 或 <paramref name="enabled"/>
    /// 为假时复位并返回 false。抢话确认后返回 true。</summary>
    public bool Feed(ReadOnlySpan<byte> pcm, bool audible, bool enabled)
    {
        if (!enabled || !audible)
        {
            Reset();
            return false;
        }
        // Once confirmed, input is ignored until Reset or an inaudible or disabled feed.
        if (confirmed) return false;
        foreach (var b in pcm)
        {
            // The low byte waits here. An odd-length batch leaves it for the next Feed call.
            if (carry < 0) { carry = b; continue; }
            var sample = (short)(carry | (b << 8));
            carry = -1;
            acc += (double)sample * sample;
            if (++sampleCount < 960) continue;
            // Comparing the sum of squares with Threshold² × N avoids a square root. For 960
            // samples the bar is 1200² × 960 = 1,382,400,000.
            var loud = acc >= (double)Threshold * Threshold * sampleCount; // rms >= Threshold
            sampleCount = 0;
            acc = 0;
            // Grace frames consume samples but never count toward loudRun. The earliest
            // confirmation is therefore after 8 frames, which is 15,360 bytes.
            if (warmupFrames < GraceFrames) { warmupFrames++; continue; }
            loudRun = loud ? loudRun + 1 : 0;
            if (loudRun >= MinFrames)
            {
                confirmed = true;
                return true;
            }
        }
        return false;
    }

    public void Reset()
    {
        sampleCount = warmupFrames = loudRun = 0;
        acc = 0;
        carry = -1;
        confirmed = false;
    }
}
