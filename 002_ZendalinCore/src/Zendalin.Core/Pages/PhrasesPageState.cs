/*
 * Holds an immutable list of phrases together with the revision and account it came from. Add,
 * update and delete are returned as PhraseOp values, and Items is never modified. Add and update
 * return null when the name would clash. Adopt takes over a newly arrived list, and Rev and
 * Account stay null until the first Adopt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zendalin.Core.I18n;
using System.Runtime.CompilerServices;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
namespace Zendalin.Core.Pages;

/// <summary>Immutable view of the phrases page.</summary>
public sealed record PhrasesPageState(IReadOnlyList<ServerPhrase> Items)
{
    public long? Rev { get; init; }
    public string? Account { get; init; }

    public static string EmptyTitle => L.T("尚无常用语");
    public static string EmptyDetail => L.T("添加地址、开票信息、账号等固定内容后，说出名称即可插入全文。");
    public static string DuplicateNameToast => L.T("已有同名常用语,请换一个名字");

    public bool ShowEmptyState => Items.Count == 0;
    public bool ShowList => !ShowEmptyState;
    public string CountHeader => L.T("共 {0} 项", Items.Count);
    public bool ShowAddButton => true;

    public static bool NameTaken(IReadOnlyList<ServerPhrase> items, string name, string? excludingId)
    {
        // Names are compared ordinal and case-insensitive. A null or empty excludingId checks
        // every item, so with an item "Home" whose id is a, "home" excluding a is free but "home"
        // with null is taken.
        foreach (var p in items) if ((excludingId is null || excludingId.Length == 0 || !PhraseOps.SameId(p.Id, excludingId)) && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    /// <summary>
    /// Every existing phrase counts as a clash, and null means the name is already used.
    /// </summary>
    public PhraseOp? AddOp(ServerPhrase phrase) => NameTaken(Items, phrase.Name, null) ? null : new PhraseOp.Upsert(phrase.Id, phrase.Name, phrase.Body);
    public PhraseOp? UpdateOp(ServerPhrase original, ServerPhrase updated)
    {
        // This returns null when the original is no longer listed.
        if (!Items.Any(p => PhraseOps.SameId(p.Id, original.Id))) return null;
        if (NameTaken(Items, updated.Name, original.Id)) return null;
        // The original id is kept even if updated carries a different one.
        return new PhraseOp.Upsert(original.Id, updated.Name, updated.Body);
    }
    public static PhraseOp DeleteOp(ServerPhrase phrase) => new PhraseOp.Delete(phrase.Id);

    /// <summary>同账号且 incoming.Rev 比当前旧时保持不变, 否则整体接管.</summary>
    public PhrasesPageState Adopt(PhraseList incoming, string? account)
    {
        // The rule is stale-only: with the same account and current Rev 5, incoming 4 is ignored
        // but 5 is adopted. A null current Rev makes the comparison false, so that list is
        // adopted.
        if (account == Account && incoming.Rev < Rev) return this;
        return this with { Items = incoming.Phrases, Rev = incoming.Rev, Account = account };
    }
    public bool CanAddMore(FreeCapPolicy cap) => cap.CanAdd(Items.Count);
}
