using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Zendalin.Core.Overlay;

namespace Zendalin.App.Theme;

public enum VoiceFlowVisualState
{
    Neutral,
    Listening,
    Speaking,
}

/// <summary>The flowing voice glow: <see cref="VoiceFlowShader"/> sampled into a small bitmap at <see cref="VoiceFlowShader.Fps"/>.</summary>
public sealed class VoiceFlowGlow : FrameworkElement
{
    private const double PixelSize = 4;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private WriteableBitmap? _bitmap;
    private byte[] _pixels = [];
    private TimeSpan _lastFrame = TimeSpan.MinValue;
    private TimeSpan _stateSince;
    private VoiceFlowVisualState _visualState;
    private VoiceGlowMotion _motion = new();
    private Color[] _colors = [];
    private bool _animating;

    public VoiceFlowGlow()
    {
        IsHitTestVisible = false;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Linear);
        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => StopAnimation();
        IsVisibleChanged += (_, _) => UpdateAnimation();
    }

    /// <summary>Voice level, 0..1.</summary>
    public double Level { get; set; }

    public VoiceFlowVisualState VisualState
    {
        get => _visualState;
        set
        {
            if (_visualState == value) return;
            _visualState = value;
            _stateSince = _clock.Elapsed;
        }
    }

    public VoiceGlowMotion Motion
    {
        get => _motion;
        set
        {
            _motion = value;
            _stateSince = _clock.Elapsed;
        }
    }

    /// <summary>Up to four palette stops.</summary>
    public Color[] Colors
    {
        get => _colors;
        set => _colors = value;
    }

    /// <summary>Used when <see cref="Colors"/> is empty.</summary>
    public Color Color { get; set; } = System.Windows.Media.Colors.White;

    private void UpdateAnimation()
    {
        if (IsLoaded && IsVisible)
        {
            if (_animating) return;
            _animating = true;
            CompositionTarget.Rendering += OnRendering;
        }
        else
        {
            StopAnimation();
        }
    }

    private void StopAnimation()
    {
        if (!_animating) return;
        _animating = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        TimeSpan now = _clock.Elapsed;
        if (now < _lastFrame + TimeSpan.FromSeconds(1.0 / VoiceFlowShader.Fps)) return;
        _lastFrame = now;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        double width = ActualWidth;
        double height = ActualHeight;
        if (width < 1 || height < 1) return;

        int pixelWidth = Math.Max(8, (int)(width / PixelSize));
        int pixelHeight = Math.Max(4, (int)(height / PixelSize));
        if (_bitmap is null || _bitmap.PixelWidth != pixelWidth || _bitmap.PixelHeight != pixelHeight)
        {
            _bitmap = new WriteableBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32, null);
            _pixels = new byte[pixelWidth * pixelHeight * 4];
        }

        Color[] stops = _colors.Length > 0 ? _colors : [Color];
        VoiceGlowMotion motion = _motion;
        float phase = (float)_clock.Elapsed.TotalSeconds;
        float age = (float)(_clock.Elapsed - _stateSince).TotalSeconds;
        float audio = (float)Math.Clamp(Level, 0, 1);
        float dark = ThemeManager.IsDark ? 1f : 0f;
        float state = _visualState == VoiceFlowVisualState.Neutral ? 0f : 1f;
        float aspect = (float)(width / height);
        for (int py = 0; py < pixelHeight; py++)
        {
            float y = (py + 0.5f) / pixelHeight * 2f - 1f;
            for (int px = 0; px < pixelWidth; px++)
            {
                float x = (px + 0.5f) / pixelWidth * 2f - 1f;
                float alpha = VoiceFlowShader.voiceGlowAlphaForShape(
                    x, y, phase, audio, dark, motion.Style, age, state, motion.Duration, motion.Refraction, aspect);
                float position = VoiceFlowShader.voiceGlowPalettePosition(
                    x, y, age, state, motion.Style, motion.Duration, motion.Refraction, motion.Dispersion, 0f);
                Color color = Sample(stops, position);
                float a = Math.Clamp(alpha, 0f, 1f);
                int offset = (py * pixelWidth + px) * 4;
                _pixels[offset] = (byte)(color.B * a);
                _pixels[offset + 1] = (byte)(color.G * a);
                _pixels[offset + 2] = (byte)(color.R * a);
                _pixels[offset + 3] = (byte)(255 * a);
            }
        }
        _bitmap.WritePixels(new Int32Rect(0, 0, pixelWidth, pixelHeight), _pixels, pixelWidth * 4, 0);
        drawingContext.DrawImage(_bitmap, new Rect(0, 0, width, height));
    }

    private static Color Sample(Color[] stops, float position)
    {
        if (stops.Length == 1) return stops[0];
        float scaled = Math.Clamp(position, 0f, 3f) / 3f * (stops.Length - 1);
        int from = (int)scaled;
        int to = Math.Min(stops.Length - 1, from + 1);
        float mix = scaled - from;
        Color a = stops[from];
        Color b = stops[to];
        return Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * mix),
            (byte)(a.G + (b.G - a.G) * mix),
            (byte)(a.B + (b.B - a.B) * mix));
    }
}
