namespace Zendalin.Core.Settings;

/// <summary>One setting's declaration: how its portable value is stored and constrained, its default, and who honors it.</summary>
/// <param name="Id">The portable id shared across platforms.</param>
/// <param name="Type">The storage kind; `enum` takes the allowed string `Values`, `stringList` takes string values in `ItemValues`.</param>
/// <param name="DefaultJson">The effective default as JSON — clearing a setting yields this, so every reader on every platform agrees on what "unset" means.</param>
/// <param name="Values">Allowed string values for `enum`.</param>
/// <param name="ItemValues">Allowed string values for each `stringList` item.</param>
/// <param name="Min">Inclusive lower bound for `int`.</param>
/// <param name="Max">Inclusive upper bound for `int`.</param>
/// <param name="MaxItems">Maximum length for `stringList`.</param>
/// <param name="Platforms">Which apps honor the setting (`windows`/`ios`/`android`); every listed app must sync its preference bag to the shared table.</param>
/// <param name="Apply">How it takes effect: `immediate`, `pipeline` (next dictation), `restart`, or `session` (next sign-in) — a presentation hint, not enforced.</param>
/// <param name="Feature">The client feature flag gating it (`voice`/`account`/`translate`), or null for ungated.</param>
public sealed record SettingDefinition(string Id, SettingValueType Type, string DefaultJson, string[]? Values, string[]? ItemValues, int? Min, int? Max, int? MaxItems, string[]? Platforms, string? Apply, string? Feature);
