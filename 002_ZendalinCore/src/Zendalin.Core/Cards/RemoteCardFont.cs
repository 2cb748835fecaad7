namespace Zendalin.Core.Cards;

/// <summary>
/// 可选的远程字体条目。
/// 校验用的字节数与 sha256 随条目一起提供。</summary>
public sealed record RemoteCardFont(string Id, string Name, Uri Url, long Bytes, string Sha256);
