/*
 * Names eleven tray commands, with OpenMainWindow as the default value.
 */
namespace Zendalin.Core.Pages;

public enum TrayCommand
{
    OpenMainWindow,
    Dictate,
    Ask,
    Translate,
    VoiceDialog,
    AddDictionaryWord,
    SelectSoul,
    SelectMicrophone,
    OpenSettings,
    CheckForUpdates,
    Quit,
}
