/*
 * An exception that carries a single boolean flag, set once at construction and readable through a
 * property.
 */
using System;

namespace Zendalin.Platform;

public sealed class VoiceEnrollmentQualityException : Exception
{
    readonly bool _insufficientSpeech;

    /// <summary>
    /// Uses the parameterless base constructor, so Message is the system default text.
    /// </summary>
    public VoiceEnrollmentQualityException(bool insufficientSpeech) =>
        _insufficientSpeech = insufficientSpeech;

    public bool InsufficientSpeech => _insufficientSpeech;
}
