/*
 * Checks the 12-byte RIFF/WAVE header, then walks chunks until it finds "data" and returns a copy
 * of that chunk's bytes. A short header, a bad chunk size or a missing data chunk yields null.
 */
namespace Zendalin.Core.Audio;

/// <summary>
/// 从 WAV 字节流中解出原始 PCM 字节,供重采样。
/// </summary>
public static class WavReader
{
    /// <summary>从 WAV(16-bit 小端 PCM)中提取 data 块的原样 PCM 字节;找不到 data 块返回 null。</summary>
    public static byte[]? ExtractPcm16(byte[] wav)
    {
        if (wav.Length < 12) return null;
        if (!Ascii4(wav, 0, "RIFF") || !Ascii4(wav, 8, "WAVE")) return null;

        var pos = 12;
        while (pos + 8 <= wav.Length)
        {
            // The signed read is masked to unsigned, so sizes of 2^31 or more stay positive
            // instead of going negative.
            var chunkSize = ReadU32(wav, pos + 4) & 0xFFFFFFFFL;
            var start = pos + 8;

            if (Ascii4(wav, pos, "data"))
            {
                // A data size that claims more bytes than exist is clamped to the end of the
                // array, so truncated files still return their available PCM.
                var end = Math.Min((long)start + chunkSize, wav.Length);
                if (end <= start) return null;
                return wav[start..(int)end];
            }

            var next = (long)start + chunkSize + (chunkSize & 1); // chunk 按 2 字节对齐
            // Stops when the next chunk would not move forward or would run past the array.
            if (next <= pos || next > wav.Length) return null;
            pos = (int)next;
        }

        return null;
    }

    private static bool Ascii4(byte[] b, int off, string s)
    {
        if (off + s.Length > b.Length) return false;
        for (var i = 0; i < s.Length; i++)
            if (b[off + i] != s[i]) return false;
        return true;
    }

    private static int ReadU32(byte[] b, int off)
    {
        if (off + 4 > b.Length) return -1;
        return b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24);
    }
}
