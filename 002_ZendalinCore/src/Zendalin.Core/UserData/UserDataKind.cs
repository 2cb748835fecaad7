namespace Zendalin.Core.UserData;

public enum UserDataKind
{
    Unknown,
    Settings,
    Dictionary,
    Phrases,
    Knowledge,
    Memories,
    Souls,
    Skills,
    History,
}
