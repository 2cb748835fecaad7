namespace Zendalin.Core.Context;

using System.Collections.Generic;
using Zendalin.Core.Profile;

/// <summary>专属词典的条目，以及每一条的来源。</summary>
public sealed record DictionaryContextData(
    IReadOnlyList<string> Entries,
    IReadOnlyDictionary<string, DictionaryTermSource> Sources);
