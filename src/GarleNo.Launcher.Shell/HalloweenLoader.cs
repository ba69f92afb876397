/*
 * Draws a seasonal loading scene: a backdrop image under a dark radial vignette, a layer of rising
 * embers and the loading text, which is refitted whenever the size changes. Embers are spawned and
 * moved once per rendered frame while the control is loaded, and FinishAsync awaits FadeOutAsync
 * before unhooking the frame handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GarleNo.Launcher.Shell;

// Embers drift up from a moonlit night while loading runs; the scene fades once it is done.
public sealed class HalloweenLoader : SeasonLoader
{
    static readonly Color Ink = Color.FromRgb(0xFF, 0xE2, 0xB8);
    static readonly Color Glow = Color.FromRgb(0xFF, 0x7A, 0x1A);

    readonly Canvas _embers = new() { IsHitTestVisible = false };
    readonly StackPanel _text;
    readonly List<Particle> _particles = [];
    readonly Random _random = new();
    /// <summary>
    /// One brush is shared by every ember; it is frozen in the constructor, so it can no longer be
    /// changed.
    /// </summary>
    readonly RadialGradientBrush _emberBrush = Spot((0, Color.FromRgb(0xFF, 0xD0, 0x80)), (0.5, Color.FromArgb(180, 0xFF, 0x7A, 0x1A)), (1, Colors.Transparent));
    DateTime _last;

    public HalloweenLoader(string loadingText)
    {
        _emberBrush.Freeze();
        Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x05, 0x0C));
        ClipToBounds = true;
        _text = LoadingText(loadingText, Ink, Glow);
        Children.Add(Backdrop("halloween-night.jpg"));
        Children.Add(new Rectangle { Fill = Radial(new Point(0.5, 0.35), 0.7, 0.6, (0, Color.FromArgb(20, 0x60, 0x30, 0x80)), (1, Color.FromArgb(200, 0x05, 0x02, 0x08))) });
        Children.Add(_embers);
        Children.Add(_text);

        SizeChanged += (_, _) => Fit(_text, ActualWidth, ActualHeight, 0.12);
        Loaded += (_, _) =>
        {
            _last = DateTime.UtcNow;
            CompositionTarget.Rendering += OnFrame;
        };
        // Unsubscribing here keeps the static Rendering event from holding on to the control once
        // it leaves the visual tree.
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnFrame;
    }

    public override async Task FinishAsync()
    {
        await FadeOutAsync();
        CompositionTarget.Rendering -= OnFrame;
    }

    void OnFrame(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // The step is in seconds and capped at 0.1, so a stall does not make the embers jump; a 16
        // ms frame gives 0.016 and a spawn chance of 0.192.
        var step = Math.Min(0.1, (now - _last).TotalSeconds);
        _last = now;
        // About twelve embers a second rise from the bottom edge.
        if (_random.NextDouble() < step * 12)
        {
            var size = 3 + _random.NextDouble() * 5;
            var dot = new Ellipse { Width = size, Height = size, Fill = _emberBrush };
            _embers.Children.Add(dot);
            // Each ember starts 8 px below the bottom edge at a random x within the current width.
            _particles.Add(new Particle(dot, _random.NextDouble() * ActualWidth, ActualHeight + 8,
                _random.NextDouble() * 20 - 10, -30 - _random.NextDouble() * 40, 4 + _random.NextDouble() * 4, _random.NextDouble() * 10));
        }
        Advance(_particles, _embers, step, p =>
        {
            // Sideways motion adds a sine sway of up to 12 px/s whose phase differs per ember
            // through its seed, and opacity falls linearly from 1 to 0 as Life reaches Max.
            p.X += (p.Vx + Math.Sin(p.Life * 2 + p.Seed) * 12) * step;
            p.Y += p.Vy * step;
            p.Dot.Opacity = Math.Max(0, 1 - p.Life / p.Max);
        });
    }
}
