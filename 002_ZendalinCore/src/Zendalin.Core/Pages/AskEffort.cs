/*
 * Declares a five-member setting enum, ordered from Auto through Off.
 */
namespace Zendalin.Core.Pages;

/// <summary>
/// Auto has value zero, so default(AskEffort) and unassigned fields give Auto.
/// </summary>
public enum AskEffort { Auto, High, Medium, Low, Off }
