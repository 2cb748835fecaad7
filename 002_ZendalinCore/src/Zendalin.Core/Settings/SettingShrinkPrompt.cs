namespace Zendalin.Core.Settings;

/// <summary>
/// A single setting that shrinks: its identifier together with the entry's own text
/// from each side, so the caller can surface the conflict — and what it would change —
/// to the user.
/// </summary>
public sealed record SettingShrinkPrompt(string Id, string Local, string Remote);
