using Zendalin.Core.Preferences;

namespace Zendalin.Core.Settings;

/// <summary>
/// Preference-side behavior of one catalog setting: how to read its local value, whether
/// it was chosen explicitly before, and how to write a value.
/// </summary>
public sealed class SettingAdapter
{
    private readonly Func<PreferenceSnapshot, string> read;
    private readonly Func<PreferenceSnapshot, bool> isExplicit;
    private readonly Func<PreferenceSnapshot, string, PreferenceSnapshot> write;
    private readonly Func<string, bool> validHere;
    /// <summary>
    /// Null means Shrinks always reports false for this setting.
    /// </summary>
    private readonly Func<string, string, bool>? shrinks;

    internal SettingAdapter(
        SettingDefinition definition,
        string preferenceKey,
        Func<PreferenceSnapshot, string> read,
        Func<PreferenceSnapshot, bool> isExplicit,
        Func<PreferenceSnapshot, string, PreferenceSnapshot> write,
        Func<string, bool>? validHere = null,
        Func<string, string, bool>? shrinks = null)
    {
        Definition = definition;
        PreferenceKey = preferenceKey;
        this.read = read;
        this.isExplicit = isExplicit;
        this.write = write;
        // With no platform check given, IsValidHere accepts any value that is already in canonical
        // form.
        this.validHere = validHere ?? (_ => true);
        // Shrinks is only as strict as this delegate; nothing here compares the two values itself.
        this.shrinks = shrinks;
    }

    public SettingDefinition Definition { get; }
    public string Id => Definition.Id;
    public string PreferenceKey { get; }

    public string Read(PreferenceSnapshot prefs) => read(prefs);

    public bool IsExplicit(PreferenceSnapshot prefs) => isExplicit(prefs);

    public PreferenceSnapshot Write(PreferenceSnapshot prefs, string canonical) => write(prefs, canonical);

    /// <summary>A well-formed canonical value this platform can still set.</summary>
    public bool IsValidHere(string canonical) =>
        SettingValues.Canonicalize(Definition, canonical) == canonical && validHere(canonical);

    /// <summary>Whether applying <paramref name="remote"/> shrinks this local value.</summary>
    public bool Shrinks(string local, string remote) => shrinks?.Invoke(local, remote) ?? false;
}
