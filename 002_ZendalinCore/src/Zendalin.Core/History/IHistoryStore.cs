/*
 * Contract for loading, wholesale saving and appending interaction logs, plus a Changed event that
 * carries no payload.
 */
namespace Zendalin.Core.History;

/// <summary>历史记录的存放处;每次改动都通知订阅者。</summary>
public interface IHistoryStore
{
    event Action? Changed;

    IReadOnlyList<InteractionLog> Load();

    void Save(IReadOnlyList<InteractionLog> items);

    /// <summary>
    /// Status defaults to "ok", and task label, verb and request id stay null unless given.
    /// </summary>
    void Append(InteractionKind kind, string inputText, string outputText, long createdAt,
        string? taskLabel = null, string? sourceVerb = null, string? requestId = null, string status = "ok");
}
