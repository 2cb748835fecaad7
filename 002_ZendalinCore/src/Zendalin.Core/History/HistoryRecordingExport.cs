/*
 * Turns a stored recording into an exportable file: the recording is either a WAV or a stream of
 * Opus packets, each with a 2-byte length prefix. SplitOpusStream splits that stream for both
 * ToWav and ToOggOpus. ToWav decodes the packets to 16-bit mono PCM. ToOggOpus keeps the packets
 * as they are and writes them into hand-built Ogg pages, each with its own CRC; SaveData picks
 * between keeping a WAV and wrapping Opus this way. ExportTemporaryWav writes into a random
 * subdirectory of a fixed temp root, and StaleExportDirectories lists the subdirectories old
 * enough to delete. The only shared state is the CRC table, built once.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Zendalin.Core.Audio;
using Zendalin.Core.I18n;

namespace Zendalin.Core.History;

/// <summary>
/// 历史详情的「导出录音」复用的纯逻辑:文件名(时间戳 + 按内容类型定的扩展名)+ 录音转 WAV / Ogg Opus。
/// 导出的文件放在系统临时目录下,过期的子目录可按最后写入时间挑出来清理。
/// </summary>
public static class HistoryRecordingExport
{
    /// <summary>导出的临时文件放在系统临时目录下的这个子目录里。</summary>
    public const string TempExportDirName = "zendalin-recording-share";

    /// <summary>一页 Ogg 最多装的 Opus 包数;页大小另受 lacing 值个数限制。</summary>
    public const int MaxPacketsPerOggPage = 50;

    /// <summary>Ogg 页头 page_segments 只有一个字节 → 255 个 lacing 值(= 65025 B)</summary>
    public const int MaxLacingValuesPerOggPage = 255;

    /// <summary>一个 Opus 包的 Ogg lacing 值个数(分页和建页实际用的是同一路数值)</summary>
    public static int LacingValueCount(int packetLength)
        => packetLength / MaxLacingValuesPerOggPage + 1;

    /// <summary>录音数据 = Opus 包序列(逐包 2 字节大端长度前缀);WAV 开头是 RIFF,两种合起来能无歧义识别。</summary>
    public static bool IsWav(byte[] data)
        => data.Length >= 12
            && data[0] == (byte)'R' && data[1] == (byte)'I'
            && data[2] == (byte)'F' && data[3] == (byte)'F'
            && data[8] == (byte)'W' && data[9] == (byte)'A'
            && data[10] == (byte)'V' && data[11] == (byte)'E';

    /// <summary>按长度前缀拆包;格式不对返回 null。</summary>
    public static IReadOnlyList<byte[]>? SplitOpusStream(byte[] data)
    {
        // Each packet is a big-endian 16-bit length followed by that many bytes, so 00 03 AA BB CC
        // gives one 3-byte packet; empty input gives an empty list, not null.
        var result = new List<byte[]>();
        int offset = 0;
        while (offset < data.Length)
        {
            // A single trailing byte cannot hold a length prefix, so the stream is rejected.
            if (offset + 2 > data.Length) return null;
            int length = (data[offset] << 8) | data[offset + 1];
            offset += 2;
            // A zero length, or a length running past the end, marks the data as malformed rather
            // than yielding an empty or cut packet.
            if (length == 0 || offset + length > data.Length) return null;
            result.Add(data[offset..(offset + length)]);
            offset += length;
        }
        return result;
    }

    /// <summary>把录音(Opus 包序列 / 旧版本留下的 WAV)转成 WAV;坏数据抛 InvalidDataException。</summary>
    public static byte[] ToWav(byte[] recording)
    {
        ArgumentNullException.ThrowIfNull(recording);
        // A WAV comes back as the same array, unconverted.
        if (IsWav(recording)) return recording;
        var packets = SplitOpusStream(recording)
            ?? throw new InvalidDataException(L.T("录音文件已损坏"));
        using var decoder = new OpusFrameDecoder();
        using var pcm = new MemoryStream(packets.Count * OpusAudioEncoder.FrameBytes);
        // One decoder instance handles every packet, in stream order.
        foreach (var packet in packets) pcm.Write(decoder.Decode(packet));
        // An empty packet list, as from empty input, also ends here.
        if (pcm.Length == 0) throw new InvalidDataException(L.T("录音里没有可解码的声音"));
        // The output is mono at the encoder's sample rate.
        return WavWriter.FromPcm16(pcm.ToArray(), OpusAudioEncoder.SampleRate, 1);
    }

    // ---- 压成 Ogg Opus(.ogg) ----

    /// <summary>导出用的数据:WAV 原样返回,Opus 包序列压成 Ogg Opus;返回 (文件内容, 扩展名)。</summary>
    public static (byte[] Data, string Extension) SaveData(byte[] recording)
    {
        ArgumentNullException.ThrowIfNull(recording);
        return IsWav(recording) ? (recording, "wav") : (ToOggOpus(recording), "ogg");
    }

    /// <summary>按文件内容决定真正写出的格式;读不出来就按 .ogg。</summary>
    public static string SaveExtension(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var header = new byte[12];
            // A file shorter than 12 bytes cannot carry the RIFF/WAVE markers, so it counts as
            // Ogg.
            return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) >= header.Length && IsWav(header) ? "wav" : "ogg";
        }
        catch (Exception) { return "ogg"; }
    }

    /// <summary>CRC-32:用 0x04C11DB7(Ogg 头校验,MSB 优先)</summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            // The table is MSB-first: the index sits in the top byte and is shifted out one bit at
            // a time.
            uint value = i << 24;
            for (int j = 0; j < 8; j++)
                value = (value & 0x8000_0000) != 0 ? (value << 1) ^ 0x04C1_1DB7 : value << 1;
            table[i] = value;
        }
        return table;
    }

    private static uint Checksum(ReadOnlySpan<byte> data)
    {
        uint value = 0;
        // The start value is 0 and there is no final XOR; the caller runs this over the whole page
        // with the CRC field still zero.
        foreach (byte b in data) value = (value << 8) ^ CrcTable[(int)(value >> 24) ^ b];
        return value;
    }

    /// <summary>单个 Opus 包的采样数(48 kHz):TOC 选帧长 × 每帧包含的帧数;异常返回 null。</summary>
    public static int? OpusSamples48k(byte[] packet)
    {
        if (packet.Length == 0) return null;
        int toc = packet[0];
        // The top five bits pick the config: 0–11 and 12–15 use their own frame-length sets, 16–31
        // a shorter set.
        int config = toc >> 3;
        // For example, TOC 0x08 gives config 1, hence 960 samples per frame; its low bits 0 mean
        // one frame, so 960 in total.
        int framePer48k = config switch
        {
            <= 11 => new[] { 480, 960, 1920, 2880 }[config & 3],
            <= 15 => new[] { 480, 960 }[config & 1],
            _ => new[] { 120, 240, 480, 960 }[config & 3],
        };
        int framesPerPacket = (toc & 3) switch
        {
            0 => 1,
            1 or 2 => 2,
            _ when packet.Length >= 2 => packet[1] & 0x3F,
            _ => 0,
        };
        // A zero frame count, or code 3 without its count byte, gives null, which ToOggOpus treats
        // as an unreadable packet.
        return framesPerPacket <= 0 ? null : framePer48k * framesPerPacket;
    }

    /// <summary>手写一页 Ogg:27B 页头 + 分段表 + 包体,整页写进一个 buffer 后算 CRC 回填。lacing 超过 255 页头写不下,抛错。</summary>
    private static void AppendPage(Stream output, IReadOnlyList<byte[]> packets, long granulePosition, uint bitstream, uint pageNumber, byte flags)
    {
        // A 600-byte packet gets lacing 255,255,90. A 510-byte packet gets 255,255,0: the trailing
        // value under 255 marks where the packet ends, matching LacingValueCount.
        var lacing = new List<byte>();
        int bodyLength = 0;
        foreach (var packet in packets)
        {
            int n = packet.Length;
            while (n >= MaxLacingValuesPerOggPage) { lacing.Add((byte)MaxLacingValuesPerOggPage); n -= MaxLacingValuesPerOggPage; }
            lacing.Add((byte)n);
            bodyLength += packet.Length;
        }
        // The segment count must fit in the single byte at offset 26.
        if (lacing.Count > MaxLacingValuesPerOggPage)
            throw new InvalidDataException($"Ogg 分段表溢出({lacing.Count} 个 lacing 值,页头 page_segments 只有一个字节)");
        var page = new byte[27 + lacing.Count + bodyLength];
        "OggS"u8.CopyTo(page);
        page[4] = 0x00;  // stream structure version
        page[5] = flags;  // header_type
        // The granule position is the cumulative sample count that the caller passes in.
        BinaryPrimitives.WriteInt64LittleEndian(page.AsSpan(6), granulePosition);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(14), bitstream);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(18), pageNumber);
        // 22..25 CRC 先留 0,整页算完再回填
        page[26] = (byte)lacing.Count;
        lacing.CopyTo(page, 27);
        int bodyOffset = 27 + lacing.Count;
        foreach (var packet in packets)
        {
            packet.CopyTo(page, bodyOffset);
            bodyOffset += packet.Length;
        }
        // The CRC is computed last, over the finished page with bytes 22–25 still zero.
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(22), Checksum(page));
        output.Write(page);
    }

    /// <summary>把录音(Opus 包序列)压成 Ogg Opus;WAV 录音或读不出的数据抛 InvalidDataException。</summary>
    public static byte[] ToOggOpus(byte[] recording)
    {
        ArgumentNullException.ThrowIfNull(recording);
        if (IsWav(recording)) throw new InvalidDataException("WAV 录音不走 Ogg 封装");
        var packets = SplitOpusStream(recording)
            ?? throw new InvalidDataException(L.T("录音文件已损坏"));
        if (packets.Count == 0) throw new InvalidDataException(L.T("录音里没有可解码的声音"));
        using var output = new MemoryStream();
        uint pageNumber = 0;
        // OpusHead:version 1,单声道,pre-skip 0,mapping 0
        var head = new byte[19];
        "OpusHead"u8.CopyTo(head);
        // Byte 8 is the version and byte 9 the channel count; pre-skip, output gain and mapping
        // family stay zero.
        head[8] = 1;
        head[9] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), OpusAudioEncoder.SampleRate);
        // Flag 0x02 marks the first page of the stream; the header pages carry granule 0.
        AppendPage(output, [head], 0, 0x4F67_7553, pageNumber++, 0x02);
        var tags = Encoding.UTF8.GetBytes("Zendalin");
        // The layout is an 8-byte magic, a 4-byte vendor length, the vendor string, then a 4-byte
        // comment count left at zero.
        var tagsPacket = new byte[12 + tags.Length + 4];  // vendor 之后的用户评论列表长度固定 0
        "OpusTags"u8.CopyTo(tagsPacket);
        BinaryPrimitives.WriteUInt32LittleEndian(tagsPacket.AsSpan(8), (uint)tags.Length);
        tags.CopyTo(tagsPacket, 12);
        AppendPage(output, [tagsPacket], 0, 0x4F67_7553, pageNumber++, 0x00);
        long granule = 0;
        int index = 0;
        // Audio pages are filled greedily, up to 50 packets or 255 lacing values. For example, 50
        // packets of 960 samples give the first audio page granule 48000.
        while (index < packets.Count)
        {
            var page = new List<byte[]>();
            int laces = 0;  // 本页已用的 lacing 值个数
            while (index < packets.Count && page.Count < MaxPacketsPerOggPage)
            {
                int packetLaces = LacingValueCount(packets[index].Length);
                // The packet that does not fit starts the next page; index is not advanced.
                if (laces + packetLaces > MaxLacingValuesPerOggPage) break;  // 塞不下:先写这页,剩下的包留给下一页
                granule += OpusSamples48k(packets[index]) ?? throw new InvalidDataException(L.T("录音里有读不出的 Opus 包"));
                laces += packetLaces;
                page.Add(packets[index++]);
            }
            // This happens only when one packet alone needs over 255 lacing values, that is 65025
            // bytes or more, which the 16-bit length prefix allows.
            if (page.Count == 0) throw new InvalidDataException(L.T("录音里有超长的 Opus 包"));
            // Flag 0x04, end of stream, goes only on the page holding the last packet.
            AppendPage(output, page, granule, 0x4F67_7553, pageNumber++, index >= packets.Count ? (byte)0x04 : (byte)0);
        }
        return output.ToArray();
    }

    /// <summary>Zendalin-录音-2026-01-14-19.29.wav(按录音时间起名;扩展名由调用方给)</summary>
    public static string FileName(long createdAtMs, TimeZoneInfo? tz = null, string extension = "wav")
    {
        var zone = tz ?? TimeZoneInfo.Local;
        // The time is converted into the given zone, or the local one, before formatting, so the
        // name shows wall-clock time such as 2026-01-14-19.29.
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(createdAtMs), zone);
        return L.T("Zendalin-录音-{0}.{1}", local.ToString("yyyy-MM-dd-HH.mm", CultureInfo.InvariantCulture), extension);
    }

    /// <summary>临时导出根:<TempDir>/zendalin-recording-share,下面一条导出一个随机子目录。</summary>
    public static string ExportRoot() => Path.Combine(Path.GetTempPath(), TempExportDirName);

    /// <summary>根目录底下只会是临时导出的子目录(ExportTemporaryWav 用 Guid.NewGuid().ToString("N") 起名):只按目录最后写入时间挑过期的,根不存在返回空。</summary>
    public static IReadOnlyList<string> StaleExportDirectories(string root, DateTimeOffset now, TimeSpan? olderThan = null)
    {
        // The default age limit is one hour.
        var staleAfter = olderThan ?? TimeSpan.FromHours(1);
        var stale = new List<string>();
        try
        {
            if (!Directory.Exists(root)) return stale;
            // Sorting ordinally makes the returned order independent of how the file system
            // enumerates.
            foreach (var entry in Directory.EnumerateDirectories(root).OrderBy(path => path, StringComparer.Ordinal))
            {
                // Dot-prefixed entries are never returned.
                if (Path.GetFileName(entry).StartsWith('.')) continue;
                // Both sides of the comparison are UTC, so the local time zone does not shift the
                // cutoff.
                var modified = new DateTimeOffset(Directory.GetLastWriteTimeUtc(entry), TimeSpan.Zero);
                if (now - modified > staleAfter) stale.Add(entry);
            }
        }
        catch (Exception) { }
        // If any exception occurs, the entries collected before it are returned.
        return stale;
    }

    /// <summary>导出一份带时间戳名字的临时 WAV,返回 WAV 路径。
    /// 每次导出放进一个随机子目录(十六进制 Guid,不含 `-`)。</summary>
    public static string ExportTemporaryWav(byte[] recording, long createdAtMs, TimeZoneInfo? tz = null)
    {
        // Converting first means bad data throws before any directory is created.
        var wav = ToWav(recording);
        // A fresh directory for each export keeps two recordings from the same minute, which get
        // the same file name, from overwriting each other.
        string directory = Path.Combine(ExportRoot(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, FileName(createdAtMs, tz, "wav"));
        File.WriteAllBytes(path, wav);
        return path;
    }
}
