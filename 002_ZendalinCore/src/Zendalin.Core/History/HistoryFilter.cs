/*
 * Names three history list filters, with All as the default value.
 */
namespace Zendalin.Core.History;

public enum HistoryFilter
{
    All,
    Dictate,
    Ask,
}
