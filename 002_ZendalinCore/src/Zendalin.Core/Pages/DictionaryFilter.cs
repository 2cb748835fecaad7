/*
 * Names three dictionary filters: All (the default), Manual and Auto.
 */
namespace Zendalin.Core.Pages;

public enum DictionaryFilter
{
    All,
    Manual,
    Auto,
}
