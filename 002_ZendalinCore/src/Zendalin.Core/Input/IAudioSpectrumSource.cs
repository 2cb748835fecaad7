/*
 * ListenFrom is a nullable, settable time; level arrives as one double and bands as a double
 * array.
 */
namespace Zendalin.Core.Input;

/// <summary>录音时实时报告电平与频谱波段;<see cref="ListenFrom"/> 之前采到的音频不录也不报。</summary>
public interface IAudioSpectrumSource
{
    DateTime? ListenFrom { get; set; }

    event Action<double>? LevelChanged;

    event Action<double[]>? BandsChanged;
}
