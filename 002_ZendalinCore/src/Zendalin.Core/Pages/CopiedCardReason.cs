/*
 * Names three reasons for a copied card, with NoInputField as the default.
 */
namespace Zendalin.Core.Pages;

public enum CopiedCardReason
{
    NoInputField,
    OriginalChanged,
    MayBeIncomplete,
}
