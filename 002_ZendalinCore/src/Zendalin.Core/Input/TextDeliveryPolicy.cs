/*
 * Turns a focus probe result into a delivery plan in two steps. ForPaste first adjusts the probe:
 * no focused element becomes Unknown, and ReadOnly is kept only for listed non-text control types
 * or standard Edit and RichEdit classes. For then picks the plan, and its outcome is Inserted only
 * for Writable or Unknown when abovePrivilege is false.
 */
namespace Zendalin.Core.Input;

public static class TextDeliveryPolicy
{
    /// <summary>
    /// A null className fails both class tests, so a ReadOnly Edit control with no class name
    /// becomes Unknown.
    /// </summary>
    public static FocusProbeKind ForPaste(FocusProbeKind probe, string controlType, string className) => probe switch
    {
        FocusProbeKind.NoFocusedElement => FocusProbeKind.Unknown,
        FocusProbeKind.ReadOnly when controlType is "ControlType.Button" or "ControlType.Slider" or "ControlType.CheckBox" or "ControlType.MenuItem" or "ControlType.RadioButton" or "ControlType.Menu" or "ControlType.List" or "ControlType.Tree" or "ControlType.ScrollBar" or "ControlType.Hyperlink" or "ControlType.Image" => probe,
        FocusProbeKind.ReadOnly when controlType == "ControlType.Edit" && (string.Equals(className, "Edit", StringComparison.OrdinalIgnoreCase) || className?.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase) == true) => probe,
        FocusProbeKind.ReadOnly => FocusProbeKind.Unknown,
        _ => probe
    };

    /// <summary>
    /// The when clause covers both Writable and Unknown. Only probe values not named here get false
    /// as the first argument.
    /// </summary>
    public static TextDeliveryPlan For(FocusProbeKind probe, bool abovePrivilege) => probe switch
    {
        FocusProbeKind.Writable or FocusProbeKind.Unknown when abovePrivilege => new(true, false, TextDeliveryOutcome.Copied),
        FocusProbeKind.Writable or FocusProbeKind.Unknown => new(true, true, TextDeliveryOutcome.Inserted),
        FocusProbeKind.NoFocusedElement or FocusProbeKind.ReadOnly => new(true, false, TextDeliveryOutcome.Copied),
        _ => new(false, false, TextDeliveryOutcome.Copied)
    };
}
