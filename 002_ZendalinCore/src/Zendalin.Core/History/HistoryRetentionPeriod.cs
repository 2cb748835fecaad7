/*
 * Names four history retention choices, from Forever (the default) to Off.
 */
namespace Zendalin.Core.History;

public enum HistoryRetentionPeriod
{
    Forever,
    Days30,
    Days7,
    Off,
}
