/*
 * Names six stages of a dictation; Idle, as value 0, is what a default DictateStage holds.
 */
namespace Zendalin.Core.Dictate;

public enum DictateStage
{
    Idle,
    Recording,
    Uploading,
    Transcribing,
    Polishing,
    Delivering,
}
