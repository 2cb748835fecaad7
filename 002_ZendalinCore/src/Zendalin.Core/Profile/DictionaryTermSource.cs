/*
 * Names the two term sources: Manual (the default) and Auto.
 */
namespace Zendalin.Core.Profile;

public enum DictionaryTermSource
{
    Manual,
    Auto,
}
