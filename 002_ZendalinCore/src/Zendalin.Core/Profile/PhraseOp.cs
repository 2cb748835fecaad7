using System.Collections.Generic;

namespace Zendalin.Core.Profile;

/// <summary>
/// One operation of a [MemoryChannelScript.ApplyPhrases] batch. The variants carry the
/// channel discriminator both platforms send (`op: upsert`/`delete`/`reorder` — see
/// `MemoryChannelScript.applyPhraseOps`).
/// </summary>
public abstract record PhraseOp
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so Upsert, Delete and Reorder
    /// are the complete set of variants.
    /// </summary>
    private PhraseOp()
    {
    }

    /// <summary>Insert when `Id` is new, else update that row in place.</summary>
    public sealed record Upsert(string Id, string Name, string Body) : PhraseOp;

    /// <summary>Remove the row with `Id`.</summary>
    public sealed record Delete(string Id) : PhraseOp;

    /// <summary>Reorder user phrases to match `Ids`.</summary>
    public sealed record Reorder(IReadOnlyList<string> Ids) : PhraseOp;
}
