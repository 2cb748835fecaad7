namespace Zendalin.Net;

/// <summary>一条待同步的词典删除：随 mutation id 发给服务端，按账号排队。</summary>
public sealed record DictionaryDeletion(string MutationId, string Term, string? Account);
