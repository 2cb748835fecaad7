namespace Zendalin.Core.Audio;

/// <summary>
/// 把原始 PCM(16-bit 小端)包成 44 字节 RIFF 头的标准 WAV。
/// </summary>
public static class WavWriter
{
    /// <summary>
    /// A 12-byte RIFF header, an 8-byte fmt header, a 16-byte fmt body and an 8-byte data header
    /// add up to 44, which fixes every offset below.
    /// </summary>
    private const int FmtChunkSize = 16;
    private const int BytesPerSample = 2; // PCM16
    private const int HeaderSize = 44;

    /// <summary>原始 PCM 字节 → 带 44 字节 RIFF 头的 WAV。奇数长度时末尾补 1 个 0x00。</summary>
    public static byte[] FromPcm16(byte[] pcm, int sampleRate = 16000, int channels = 1)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);

        var padByte = pcm.Length & 1; // data chunks 须 2 字节对齐,奇数补 1 个 0x00
        var dataSize = pcm.Length + padByte;
        var wav = new byte[HeaderSize + dataSize];
        var blockAlign = channels * BytesPerSample;
        // For 16000 Hz mono, blockAlign is 2 and byteRate is 32000.
        long byteRate = (long)sampleRate * blockAlign; // 用 long 相乘,避免 int 溢出

        // RIFF/WAVE 头(本地 helper,不用 BitConverter)
        Ascii(wav, 0, "RIFF");
        // Equals the file length minus the 8 bytes of "RIFF" and this field. For example, 5 PCM
        // bytes give dataSize 6, a 50-byte file, and 42 here.
        Dword(wav, 4, (uint)(36 + dataSize));
        Ascii(wav, 8, "WAVE");

        // fmt chunk
        Ascii(wav, 12, "fmt ");
        Dword(wav, 16, FmtChunkSize);
        Word(wav, 20, 1); // AudioFormat = 1 (PCM)
        Word(wav, 22, (ushort)channels);
        Dword(wav, 24, (uint)sampleRate);
        Dword(wav, 28, (uint)byteRate);
        Word(wav, 32, (ushort)blockAlign);
        Word(wav, 34, 16); // BitsPerSample

        // data chunk
        Ascii(wav, 36, "data");
        Dword(wav, 40, (uint)dataSize);
        pcm.CopyTo(wav, HeaderSize);
        // 若 padByte == 1,wav[HeaderSize + pcm.Length] 已是 0x00(new byte[] 初始化)

        return wav;
    }

    // ---- 小端写入 helper ----

    private static void Ascii(byte[] b, int off, string s)
    {
        for (var i = 0; i < s.Length; i++) b[off + i] = (byte)s[i];
    }

    private static void Dword(byte[] b, int off, uint v)
    {
        b[off] = (byte)(v & 0xFF);
        b[off + 1] = (byte)((v >> 8) & 0xFF);
        b[off + 2] = (byte)((v >> 16) & 0xFF);
        b[off + 3] = (byte)((v >> 24) & 0xFF);
    }

    private static void Word(byte[] b, int off, ushort v)
    {
        b[off] = (byte)(v & 0xFF);
        b[off + 1] = (byte)((v >> 8) & 0xFF);
    }
}
