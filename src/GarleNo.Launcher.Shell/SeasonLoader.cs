using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

/// <summary>The festive animated loading covers shown for a season.</summary>
namespace GarleNo.Launcher.Shell;

/// <summary>
/// A seasonal loading cover. <see cref="For"/> gives one for a season code, and
/// <see cref="FinishAsync"/> paces the ready beat, fades it out, and resolves so start-up continues
/// underneath. A season without an animation gets no cover.
/// </summary>
public abstract class SeasonLoader : Grid {
    /// <summary>
    /// Paces the ready beat and fades the cover out, resolving when it is time for start-up to
    /// continue underneath.
    /// </summary>
    /// <returns>A task that completes once the cover has dismissed.</returns>
    public abstract Task FinishAsync();

    /// <summary>A cover for the season code, or <see langword="null"/> when there is none to show.</summary>
    /// <param name="season">Season code: <c>halloween</c> or <c>christmas</c>.</param>
    /// <param name="loadingText">The localised "Loading…" word.</param>
    /// <returns>The cover, or <see langword="null"/> for a season without an animation yet.</returns>
    public static SeasonLoader? For(string season, string loadingText) => season switch {
        "halloween" => new HalloweenLoader(loadingText),
        "christmas" => new ChristmasLoader(loadingText),
        _           => null,
    };

    /// <summary>Fades the opacity to zero, waiting out the fade so removal does not cut it short.</summary>
    protected async Task FadeOutAsync() {
        // With only a To value the fade starts from the current opacity. The 470 ms wait is 20 ms
        // longer than the 0.45 s fade, so the cover is fully transparent before the caller removes
        // it.
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromSeconds(0.45)));
        await Task.Delay(470);
    }

    /// <summary>Loads one bundled cover frame from the shell assembly's embedded images.</summary>
    /// <param name="name">File name under <c>Assets/loader/</c>.</param>
    /// <returns>The decoded frame.</returns>
    protected static BitmapImage Art(string name) => new(new Uri("pack://application:,,,/"
        + typeof(SeasonLoader).Assembly.GetName().Name + ";component/Assets/loader/" + name));

    /// <summary>
    /// A fill-cropped image backdrop: slightly larger than the view, blurred, breathing.
    /// <c>Stretch.UniformToFill</c> crops rather than distorts on any aspect.
    /// </summary>
    protected static Image Backdrop(string name) {
        // The zoom starts at 1.06, the breathing animation's low value, so nothing jumps when the
        // animation begins.
        ScaleTransform zoom = new(1.06, 1.06);
        Image image = new() {
            Source = Art(name),
            Stretch = Stretch.UniformToFill,
            Effect = new BlurEffect { Radius = 3 },
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = zoom,
        };
        // Both axes get separate but identical breaths started together, so the scale stays
        // uniform and the aspect never changes.
        image.Loaded += (_, _) => {
            zoom.BeginAnimation(ScaleTransform.ScaleXProperty, Breathe());
            zoom.BeginAnimation(ScaleTransform.ScaleYProperty, Breathe());
        };
        return image;
    }

    /// <summary>The centred loading line — fine italic serif words followed by three pulsing dots.</summary>
    protected static StackPanel LoadingText(string text, Color ink, Color glow) {
        StackPanel panel = new() {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        panel.Children.Add(Words(text, ink, glow));
        // The word comes first and the three dots follow it; the Loaded handler relies on this
        // order.
        for (int i = 0; i < 3; i++) {
            TextBlock dot = Words(".", ink, glow);
            dot.RenderTransform = new TranslateTransform();
            panel.Children.Add(dot);
        }
        panel.Loaded += (_, _) => {
            // Skip(1) drops the word. The dots get delays of 0, 0.2 and 0.4 s within a 1.2 s
            // pulse, so they rise in a left-to-right wave. Each dot fades from 0.4 to 1 and lifts
            // 6 px, because negative Y is up.
            foreach ((TextBlock dot, int i) in panel.Children.OfType<TextBlock>().Skip(1).Select((dot, i) => (dot, i))) {
                TimeSpan by = TimeSpan.FromSeconds(i * 0.2);
                dot.BeginAnimation(OpacityProperty, Dot(0.4, 1, by));
                dot.RenderTransform.BeginAnimation(TranslateTransform.YProperty, Dot(0, -6, by));
            }
        };
        return panel;
    }

    /// <summary>Sizes the loading line and lifts it onto the backdrop's clear lower band.</summary>
    protected static void Fit(StackPanel text, double width, double height, double bottom) {
        // The font is 4% of the shorter side, clamped to 22–40. A 1280×720 view gives 28.8, a 400
        // px height gives 16, raised to 22, and a 1200 px minimum side gives 48, capped at 40.
        foreach (TextBlock word in text.Children.OfType<TextBlock>())
            word.FontSize = Math.Clamp(Math.Min(width, height) * 0.04, 22, 40);
        text.Margin = new Thickness(0, 0, 0, height * bottom);
    }

    /// <summary>A radial wash fading to transparent — moonlight, lantern glow, soft lighting.</summary>
    protected static RadialGradientBrush Radial(
        Point center, double rx, double ry, params (double at, Color color)[] stops) {
        // The origin matches the centre, so the wash spreads evenly rather than off to one side.
        RadialGradientBrush radial = new() {
            Center = center,
            GradientOrigin = center,
            RadiusX = rx,
            RadiusY = ry,
        };
        foreach ((double at, Color color) in stops) radial.GradientStops.Add(new GradientStop(color, at));
        return radial;
    }

    /// <summary>A spot filling the cover around its centre.</summary>
    protected static RadialGradientBrush Spot(params (double at, Color color)[] stops)
        => Radial(new Point(0.5, 0.5), 0.5, 0.5, stops);

    /// <summary>An eased double track wrapping around a period, for candles, pulses and glow.</summary>
    protected static DoubleAnimationUsingKeyFrames Keys(TimeSpan period, params (double at, double value)[] frames) {
        // KeyTime.FromPercent takes a 0–1 fraction of the period. The spline (0.42, 0, 0.58, 1)
        // eases in and out.
        DoubleAnimationUsingKeyFrames keys = new() { Duration = period, RepeatBehavior = RepeatBehavior.Forever };
        foreach ((double at, double value) in frames)
            keys.KeyFrames.Add(new SplineDoubleKeyFrame(value, KeyTime.FromPercent(at), new KeySpline(0.42, 0, 0.58, 1)));
        return keys;
    }

    /// <summary>Runs an action once after a delay, on the dispatcher.</summary>
    protected static void Delay(double seconds, Action action) {
        // DispatcherTimer ticks on the dispatcher thread. Stopping it in the first tick makes it
        // one-shot, so the action runs exactly once.
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => {
            timer.Stop();
            action();
        };
        timer.Start();
    }

    /// <summary>
    /// The shared particle pool: age a step forward, dispose particles outliving their life, move the
    /// rest — the movement differs per season, so it is the supplied callback.
    /// </summary>
    protected static void Advance(List<Particle> particles, Panel layer, double step,
        Action<Particle> move) {
        // The loop walks backwards so RemoveAt never shifts entries not yet visited.
        for (int i = particles.Count - 1; i >= 0; i--) {
            Particle p = particles[i];
            p.Life += step;
            // The test is strictly greater, so a particle whose Life equals Max is moved one more
            // time.
            if (p.Life > p.Max) {
                // The sprite and the list entry are removed together, so no drawn dot outlives its
                // particle.
                layer.Children.Remove(p.Dot);
                particles.RemoveAt(i);
                continue;
            }
            move(p);
            // Re-centre so the dot stays on its particle.
            Canvas.SetLeft(p.Dot, p.X - p.Dot.Width / 2);
            Canvas.SetTop(p.Dot, p.Y - p.Dot.Height / 2);
        }
    }

    /// <summary>A loading word in the cover's display font, with its own soft glow.</summary>
    private static TextBlock Words(string text, Color ink, Color glow) => new() {
        Text = text,
        Foreground = new SolidColorBrush(ink),
        FontFamily = new FontFamily("Georgia"),
        FontStyle = FontStyles.Italic,
        FontWeight = FontWeights.ExtraBold,
        Effect = new DropShadowEffect { Color = glow, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.9 },
    };

    /// <summary>A slow mutual breath between 1.06 and 1.09.</summary>
    private static DoubleAnimation Breathe() => new(1.06, 1.09, TimeSpan.FromSeconds(12)) {
        AutoReverse = true,
        RepeatBehavior = RepeatBehavior.Forever,
        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
    };

    /// <summary>One dot's pulse from one value to another and back, started after the staggered delay.</summary>
    private static DoubleAnimationUsingKeyFrames Dot(double from, double to, TimeSpan delay) {
        // Keyframes sit at 0, 0.5 and 1 of 1.2 s, so the pulse reaches the target at 0.6 s,
        // returns at 1.2 s and repeats.
        DoubleAnimationUsingKeyFrames keys = Keys(TimeSpan.FromSeconds(1.2), (0, from), (0.5, to), (1, from));
        // BeginTime delays only the start. Every dot shares the same period, so the stagger holds
        // on every repeat.
        keys.BeginTime = delay;
        return keys;
    }

    /// <summary>A floating sprite moved by the animation loops.</summary>
    /// <param name="dot">The drawn sprite node.</param>
    /// <param name="x">Centre x.</param>
    /// <param name="y">Centre y.</param>
    /// <param name="vx">Velocity x in px/s.</param>
    /// <param name="vy">Velocity y in px/s.</param>
    /// <param name="max">Seconds until the particle is recycled.</param>
    /// <param name="seed">A per-particle salt for deterministic per-particle wobble.</param>
    protected sealed class Particle(Shape dot, double x, double y, double vx, double vy, double max, double seed) {
        /// <summary>The drawn sprite node.</summary>
        public Shape Dot { get; } = dot;

        /// <summary>The sprite's resting width.</summary>
        public double Base { get; } = dot.Width;

        /// <summary>Centre x in canvas space.</summary>
        public double X { get; set; } = x;

        /// <summary>Centre y in canvas space.</summary>
        public double Y { get; set; } = y;

        /// <summary>Velocity x in px/s.</summary>
        public double Vx { get; set; } = vx;

        /// <summary>Velocity y in px/s.</summary>
        public double Vy { get; set; } = vy;

        /// <summary>Seconds until recycling.</summary>
        public double Max { get; } = max;

        /// <summary>A per-particle salt for deterministic wobble.</summary>
        public double Seed { get; } = seed;

        /// <summary>Age in seconds.</summary>
        public double Life { get; set; }
    }
}
