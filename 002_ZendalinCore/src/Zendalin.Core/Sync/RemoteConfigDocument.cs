namespace Zendalin.Core.Sync;

/// <summary>One fetched /config document with where, in which language and after which request it was fetched.</summary>
public sealed record RemoteConfigDocument(string Json, Uri? Origin, string Language, string? SyncHeader, long RequestId);
