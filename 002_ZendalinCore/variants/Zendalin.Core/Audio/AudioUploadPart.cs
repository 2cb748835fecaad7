namespace Zendalin.Core.Audio;

/// <summary>
/// 上传音频分片（multipart）：字节 + 文件名 + 内容类型的稳定规格。
///
/// 可测核心：让"opus 压缩优先，失败时回退 wav"的判定可被 Core 单测直接覆盖。
/// 编码（<see cref="OpusAudioEncoder"/>）负责产出压缩字节，这里构造"以什么编码上传"——
/// 两者分开后"上传编码变了"只改构造这一处。
/// </summary>
public sealed record AudioUploadPart
{
    /// <summary>普通构造：直接指定三样。</summary>
    public AudioUploadPart(byte[] Bytes, string FileName, string ContentType)
    {
        // The array is stored as given rather than copied, so later writes to it show through.
        this.Bytes = Bytes;
        this.FileName = FileName;
        this.ContentType = ContentType;
    }

    public byte[] Bytes { get; init; }

    public string FileName { get; init; }

    public string ContentType { get; init; }

    /// <summary>
    /// 依据原始 <paramref name="wav"/> 构造上传分片：
    /// <see cref="OpusAudioEncoder.EncodeWavForUpload"/> 给出非空产物 → <c>clip.opus</c> /
    /// <c>audio/opus</c>；产物为 null 或空 → 回退原始 wav（<c>clip.wav</c> / <c>audio/wav</c>）。
    /// </summary>
    public static AudioUploadPart FromWav(byte[] wav)
    {
        var encoded = OpusAudioEncoder.EncodeWavForUpload(wav);
        // Only a non-empty encoding is used. A null or zero-length result falls back to the
        // original wav bytes with the wav name and type.
        return encoded is { Length: > 0 }
            ? new AudioUploadPart(encoded, "clip.opus", "audio/opus")
            : new AudioUploadPart(wav, "clip.wav", "audio/wav");
    }
}
