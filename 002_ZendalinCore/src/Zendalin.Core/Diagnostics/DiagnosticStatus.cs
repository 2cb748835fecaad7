/*
 * Result of a diagnostic check: passed, failed or skipped.
 */
namespace Zendalin.Core.Diagnostics;

public enum DiagnosticStatus
{
    Pass,
    Fail,
    Skip,
}
