/*
 * Plays a snowman loading scene built from stacked layers, and ends it with an icy blow. The
 * constructor builds the layers back to front and hooks up events. Loaded runs Start, which drops
 * the body in, hooks OnFrame to every rendered frame, and calls Land once the drop ends. Land runs
 * Hop and starts the blink timer. SizeChanged runs Layout, which places everything from one square
 * size and rebuilds the lights and snow. FinishAsync sets _burst so pending Land, Hop and Blink
 * callbacks do nothing, plays the blow while OnFrame moves the breath particles, then fades out
 * and unhooks OnFrame.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Media = System.Windows.Media;
using Path = System.Windows.Shapes.Path;

namespace GarleNo.Launcher.Shell;

// A snowman drops into the snow, blinks and dances while loading runs, and blows the
// scene away with an icy breath once it is done.
public sealed class ChristmasLoader : SeasonLoader
{
    /// <summary>
    /// Fractions of the snowman's square size, measured from his top-left corner; for example, at
    /// size 400 Layout gives a 492 by 160 mound, 40 px left of him and 252.8 px down, and Bottom
    /// (1.032) places the ground.
    /// </summary>
    static readonly Rect MoundBox = new(-0.10, 0.632, 1.230, 0.400);
    /// <summary>
    /// Relative to the hat image, so the hat turns about this point.
    /// </summary>
    static readonly Point HatPivot = new(0.298, 0.368);
    /// <summary>
    /// Fractions of the snowman box; MouthOnScreen turns this into screen pixels.
    /// </summary>
    static readonly Point Mouth = new(0.522, 0.566);
    static readonly Color Ink = Color.FromRgb(0xEE, 0xF8, 0xFF);
    static readonly Color Glow = Color.FromRgb(0x6F, 0xC3, 0xFF);

    /// <summary>
    /// Also the Y of the body's RenderTransformOrigin, so each squash, stretch and tilt pivots at
    /// the feet and they stay on the snow.
    /// </summary>
    const double Feet = 0.947;        // where his feet are in the art
    /// <summary>
    /// Fraction of the snowman's size, down from his top, where the landing puffs start.
    /// </summary>
    const double SnowLine = 0.84;
    const double BodyCenter = 0.529;  // the body's horizontal middle in the art

    /// <summary>
    /// BuildLights cycles through these four by bulb index.
    /// </summary>
    static readonly Color[] BulbColors =
    [
        Color.FromRgb(0xFF, 0x48, 0x48),
        Color.FromRgb(0x50, 0xE6, 0x78),
        Color.FromRgb(0xFF, 0xCD, 0x46),
        Color.FromRgb(0x5A, 0xAA, 0xFF),
    ];

    readonly Image _night, _mound;
    readonly Rectangle _dim, _frost;
    readonly Canvas _lights, _farSnow, _stage, _nearSnow, _breath;
    readonly Ellipse _ground, _shadow;
    readonly Grid _snowman;
    readonly Grid _body;
    readonly Image _idle, _blink, _wow, _blow, _hat;
    readonly Ellipse _breathCloud;
    readonly ScaleTransform _breathScale, _scale, _shadowScale, _moundScale;
    readonly Media.TranslateTransform _move, _hatMove;
    readonly Media.RotateTransform _turn, _hatTurn;
    readonly Rectangle _iceVeil, _flash;
    readonly StackPanel _text;
    /// <summary>
    /// Flakes are the falling snow and are replaced on each resize; puffs come from the landing;
    /// gusts come from the breath. Puffs and gusts are stepped by Advance with their own layer.
    /// </summary>
    readonly List<Particle> _flakes = [], _puffs = [], _gusts = [];
    readonly Random _random = new();
    /// <summary>
    /// Works as a one-shot: Blink stops it on each tick, and ScheduleBlink restarts it with a new
    /// random interval.
    /// </summary>
    readonly DispatcherTimer _blinker = new();
    readonly RadialGradientBrush _flakeBrush, _iceBrush;
    readonly LinearGradientBrush _streakBrush;

    /// <summary>
    /// The start of the wind's phase in OnFrame.
    /// </summary>
    DateTime _started;
    /// <summary>
    /// The time of the previous frame, used to size each frame's step.
    /// </summary>
    DateTime _last;
    DateTime _blowStarted;
    /// <summary>
    /// Captured once when the blow begins, so every breath particle and the flake push use the same
    /// origin.
    /// </summary>
    Point _mouth;
    /// <summary>
    /// _landed lets a resize replay the dance. _burst, set by FinishAsync, makes the delayed Land,
    /// Hop and Blink callbacks return early. _blowing lets OnFrame call Blow.
    /// </summary>
    bool _landed, _burst, _blowing;

    public ChristmasLoader(string loadingText)
    {
        _night = Backdrop("xmas-night.jpg");
        _mound = new Image { Source = Art("snow-mound.png"), Stretch = Stretch.Fill };
        _dim = new Rectangle();
        _frost = new Rectangle { Opacity = 0 };
        _lights = new Canvas { IsHitTestVisible = false, Opacity = 0 };
        _farSnow = new Canvas { IsHitTestVisible = false };
        _stage = new Canvas { IsHitTestVisible = false };
        _nearSnow = new Canvas { IsHitTestVisible = false };
        _breath = new Canvas { IsHitTestVisible = false };
        _breathCloud = new Ellipse { Opacity = 0, IsHitTestVisible = false };
        _breathScale = new ScaleTransform(0.1, 0.1);
        _ground = new Ellipse();
        _snowman = new Grid();
        _shadow = new Ellipse { Opacity = 0 };
        // Hidden until Start fades it in. The origin puts the pivot at his feet.
        _body = new Grid { RenderTransformOrigin = new Point(0.5, Feet), Opacity = 0 };
        _idle = new Image { Source = Art("snowman-idle.png") };
        _blink = new Image { Source = Art("snowman-blink.png"), Opacity = 0 };
        _wow = new Image { Source = Art("snowman-wow.png"), Opacity = 0 };
        _hat = new Image { Source = Art("snowman-hat.png") };
        _blow = new Image { Source = Art("snowman-blow.png"), Opacity = 0 };
        _iceVeil = new Rectangle { Opacity = 0, IsHitTestVisible = false };
        _flash = new Rectangle { Opacity = 0, IsHitTestVisible = false };
        _scale = new ScaleTransform(1, 1);
        _move = new Media.TranslateTransform();
        _turn = new Media.RotateTransform();
        _hatTurn = new Media.RotateTransform();
        _hatMove = new Media.TranslateTransform();
        _shadowScale = new ScaleTransform(1, 1);
        // Y scale 0 keeps the mound flat and unseen until Land raises it from the bottom edge.
        _moundScale = new ScaleTransform(1, 0);

        Background = new SolidColorBrush(Color.FromRgb(0x03, 0x07, 0x14)); // behind the night photo's black bars
        ClipToBounds = true;
        // Frozen brushes cannot change, so one instance can fill hundreds of flakes and breath
        // dots.
        _flakeBrush = Spot((0, Media.Colors.White), (0.45, Color.FromArgb(220, 0xEB, 0xF6, 0xFF)), (1, Color.FromArgb(0, 0xDC, 0xEE, 0xFF)));
        _flakeBrush.Freeze();
        _iceBrush = Spot((0, Color.FromArgb(240, 0xEB, 0xF8, 0xFF)), (0.5, Color.FromArgb(110, 0xA5, 0xD7, 0xFF)), (1, Color.FromArgb(0, 0x96, 0xCD, 0xFF)));
        _iceBrush.Freeze();
        _streakBrush = new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0, 0xD2, 0xEB, 0xFF), 0), new GradientStop(Color.FromArgb(220, 0xF0, 0xFA, 0xFF), 0.6), new GradientStop(Color.FromArgb(0, 0xD2, 0xEB, 0xFF), 1),
            },
            new Point(0, 0.5), new Point(1, 0.5));
        _streakBrush.Freeze();

        _text = LoadingText(loadingText, Ink, Glow);
        _dim.Fill = Radial(new Point(0.5, 0.55), 0.66, 0.62, (0, Color.FromArgb(25, 6, 14, 40)), (0.7, Color.FromArgb(150, 3, 8, 24)), (1, Color.FromArgb(210, 2, 5, 16)));
        _frost.Fill = Radial(new Point(0.5, 0.6), 0.42, 0.45, (0, Color.FromArgb(80, 160, 215, 255)), (0.6, Color.FromArgb(20, 120, 180, 255)), (1, Colors.Transparent));
        _ground.Fill = Spot((0, Color.FromArgb(170, 6, 12, 32)), (0.55, Color.FromArgb(80, 10, 20, 48)), (1, Colors.Transparent));
        _iceVeil.Fill = Radial(new Point(0.5, 0.5), 0.75, 0.75, (0, Colors.Transparent), (0.45, Color.FromArgb(60, 200, 230, 255)), (0.8, Color.FromArgb(215, 225, 242, 255)), (1, Color.FromArgb(250, 240, 250, 255)));
        _breathCloud.Fill = Spot((0, Color.FromArgb(235, 240, 250, 255)), (0.45, Color.FromArgb(140, 185, 225, 255)), (1, Color.FromArgb(0, 160, 210, 255)));
        _breathCloud.RenderTransformOrigin = new Point(0.5, 0.5);
        _breathCloud.RenderTransform = _breathScale;
        _shadow.Fill = Spot((0, Color.FromArgb(130, 14, 28, 66)), (0.6, Color.FromArgb(60, 20, 40, 86)), (1, Colors.Transparent));
        _shadow.RenderTransformOrigin = new Point(0.5, 0.5);
        _shadow.RenderTransform = _shadowScale;
        _mound.RenderTransformOrigin = new Point(0.5, 1); // a mound of snow rising out
        _mound.RenderTransform = _moundScale;
        _flash.Fill = Radial(new Point(0.5, 0.6), 0.7, 0.7, (0, Color.FromRgb(248, 252, 255)), (0.5, Color.FromArgb(200, 190, 225, 255)), (1, Colors.Transparent));

        _hat.RenderTransformOrigin = HatPivot; // the hat's brim, not its middle
        // The hat turns about its brim first and is then moved, so in FinishAsync it spins while
        // it flies off.
        _hat.RenderTransform = new TransformGroup { Children = { _hatTurn, _hatMove } };
        // Scale and turn act about the feet origin, then _move shifts the whole body; Start, Hop
        // and FinishAsync all animate _move's Y.
        _body.RenderTransform = new TransformGroup { Children = { _scale, _turn, _move } };
        // Grid children overlap in the order they are added. The four faces share one cell and
        // Face toggles their opacity; the hat, added last, is drawn over whichever face is
        // showing.
        _body.Children.Add(_idle);
        _body.Children.Add(_blink);
        _body.Children.Add(_wow);
        _body.Children.Add(_blow);
        _body.Children.Add(_hat);
        _snowman.Children.Add(_body);
        _stage.Children.Add(_ground);
        _stage.Children.Add(_snowman);
        // The mound is added after the snowman, so it covers his base, and the shadow is drawn on
        // top of the mound.
        _stage.Children.Add(_mound);
        _stage.Children.Add(_shadow);

        // The scene is stacked back to front, and the veil and flash come last so they can cover
        // everything, the text included.
        Children.Add(_night);
        Children.Add(_dim);
        Children.Add(_frost);
        Children.Add(_farSnow); // behind the mound and the snowman
        Children.Add(_lights);
        _breath.Children.Add(_breathCloud);
        Children.Add(_stage);
        Children.Add(_nearSnow);
        Children.Add(_breath); // the breath floats over the snow he is standing on
        Children.Add(_text);
        Children.Add(_iceVeil);
        Children.Add(_flash);

        _blinker.Tick += (_, _) => Blink();
        SizeChanged += (_, _) => Layout();
        Loaded += (_, _) => Start();
        // CompositionTarget.Rendering is a static event, so OnFrame keeps running until it is
        // removed here or at the end of FinishAsync.
        Unloaded += (_, _) =>
        {
            CompositionTarget.Rendering -= OnFrame;
            _blinker.Stop();
        };
    }

    public override async Task FinishAsync()
    {
        // Set before anything awaits, so a Land, Hop or Blink callback that is still pending finds
        // it and does nothing.
        _burst = true;
        _blinker.Stop();
        _text.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromSeconds(0.3)));

        // First comes a 0.38 s wind-up: a surprised face, a tall narrow stretch, a small lift and
        // a tilted hat.
        Face(_wow);
        var set = TimeSpan.FromSeconds(0.38);
        // Passing null removes the dance's rotation, so the angle goes back to its base value of
        // 0.
        _turn.BeginAnimation(Media.RotateTransform.AngleProperty, null);
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, Once(set, (0, 1), (1, 0.92)));
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, Once(set, (0, 1), (1, 1.12)));
        // Three percent of his height; at size 400 he rises 12 px.
        _move.BeginAnimation(Media.TranslateTransform.YProperty, Once(set, (0, 0), (1, -_snowman.Height * 0.03)));
        _hatTurn.BeginAnimation(Media.RotateTransform.AngleProperty, Once(set, (0, 0), (1, -6)));
        // Waiting here lets the blow's keyframes start from the wind-up's held end values.
        await Task.Delay(set);

        Face(_blow);
        var blow = TimeSpan.FromSeconds(0.9);

        // The recoil of the blow, then settling.
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, Once(blow, (0, 1.10), (0.15, 1.05), (1, 1.04)));
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, Once(blow, (0, 0.90), (0.15, 0.96), (1, 0.97)));
        // He starts 2% higher and comes down to his resting position.
        _move.BeginAnimation(Media.TranslateTransform.YProperty, Once(blow, (0, -_snowman.Height * 0.02), (1, 0)));

        // The hat spins away up and to the left and fades out.
        _hatTurn.BeginAnimation(Media.RotateTransform.AngleProperty, Once(blow, (0, -6), (1, -250)));
        // At size 400 the hat ends 220 px to the left and 300 px up, having passed 200 px up at
        // 40% of the blow.
        _hatMove.BeginAnimation(Media.TranslateTransform.XProperty, Once(blow, (0, 0), (1, -_snowman.Width * 0.55)));
        _hatMove.BeginAnimation(Media.TranslateTransform.YProperty, Once(blow, (0, 0), (0.4, -_snowman.Height * 0.5), (1, -_snowman.Height * 0.75)));
        // The fade runs from 0.3 s to 0.9 s, so the hat is gone as the blow ends.
        _hat.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromSeconds(0.6)) { BeginTime = TimeSpan.FromSeconds(0.3) });

        // The breath: a cloud that grows and dissolves into the air.
        _mouth = MouthOnScreen();
        // At size 400 the cloud is 120 px across, centred on the mouth, and its centred scale
        // grows it to about 1080 by 840 px.
        _breathCloud.Width = _breathCloud.Height = _snowman.Width * 0.30;
        Canvas.SetLeft(_breathCloud, _mouth.X - _breathCloud.Width / 2);
        Canvas.SetTop(_breathCloud, _mouth.Y - _breathCloud.Height / 2);
        _breathScale.BeginAnimation(ScaleTransform.ScaleXProperty, Once(blow, (0, 0.2), (1, 9)));
        _breathScale.BeginAnimation(ScaleTransform.ScaleYProperty, Once(blow, (0, 0.2), (1, 7)));
        _breathCloud.BeginAnimation(OpacityProperty, Once(blow, (0, 1), (0.55, 0.9), (1, 0)));
        // From this moment OnFrame calls Blow with the time since the blow began, which paces both
        // the spawning and the push.
        _blowStarted = DateTime.UtcNow;
        _blowing = true;

        // Then frost covers the screen, with a flash of cold light.
        var veil = Once(TimeSpan.FromSeconds(0.55), (0, 0), (1, 1));
        // The veil fades in from 0.3 s to 0.85 s into the blow. The flash runs from 0.55 s, peaks
        // at 0.85 s with 0.85 opacity, and holds at 0.4.
        veil.BeginTime = TimeSpan.FromSeconds(0.3);
        _iceVeil.BeginAnimation(OpacityProperty, veil);
        var flash = Once(TimeSpan.FromSeconds(0.6), (0, 0), (0.5, 0.85), (1, 0.4));
        flash.BeginTime = TimeSpan.FromSeconds(0.55);
        _flash.BeginAnimation(OpacityProperty, flash);

        // The veil is almost opaque at this point, so the fade-out starts from a frosted screen.
        await Task.Delay(820);
        await FadeOutAsync();
        // Removed only after the fade, so the breath particles keep moving while the scene fades.
        CompositionTarget.Rendering -= OnFrame;
    }

    /// <summary>
    /// Shows exactly one of the four faces. The hat is left alone, and so is its own fade.
    /// </summary>
    void Face(Image face)
    {
        foreach (var image in new[] { _idle, _blink, _wow, _blow })
        {
            image.Opacity = image == face ? 1 : 0;
        }
    }

    // Where his mouth is, on the screen, at the current size.
    Point MouthOnScreen()
    {
        // The feet's height on screen. The mouth's offset above the feet is shrunk to 0.92 and
        // raised by 2% of his height, which follows the body's squash about the feet and its lift
        // at the start of the blow. For example, at size 400 and top 100, the feet are at 478.8,
        // and the mouth is at 478.8 + (208.8 − 378.8) × 0.92 − 8 = 314.4.
        var feet = Canvas.GetTop(_snowman) + _snowman.Height * Feet;
        return new Point(
            Canvas.GetLeft(_snowman) + _snowman.Width * Mouth.X,
            feet + (_snowman.Height * Mouth.Y - _snowman.Height * Feet) * 0.92 - _snowman.Height * 0.02);
    }

    /// <summary>
    /// Runs on Loaded. Setting _last to the same time makes the first frame's step zero.
    /// </summary>
    void Start()
    {
        _started = _last = DateTime.UtcNow;
        var drop = TimeSpan.FromSeconds(0.75);
        _body.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.2)));
        // He falls from 85% of the control's height above his place, speeding up as he goes, and
        // lands 0.75 s later.
        _move.BeginAnimation(Media.TranslateTransform.YProperty, new DoubleAnimation(-ActualHeight * 0.85, 0, drop) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } });
        _ground.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, drop));

        // Land is due just as the drop finishes.
        Delay(drop.TotalSeconds, Land);
        CompositionTarget.Rendering += OnFrame;
    }

    /// <summary>
    /// Does nothing once FinishAsync has begun, so the blow's animations are not overwritten.
    /// </summary>
    void Land()
    {
        if (_burst)
        {
            return;
        }

        // A heavy squash and a wobble, and the snow flies out as the mound rises around him.
        var settle = TimeSpan.FromSeconds(0.55);
        // Each keyframe set starts at once with a wide, flat squash (1.2 by 0.78), rebounds and
        // settles at 1.
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, Once(settle, (0, 1.2), (0.35, 0.94), (0.7, 1.03), (1, 1)));
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, Once(settle, (0, 0.78), (0.35, 1.07), (0.7, 0.98), (1, 1)));
        _hatTurn.BeginAnimation(Media.RotateTransform.AngleProperty, Once(settle, (0, 9), (0.4, -6), (0.75, 3), (1, 0)));

        var rise = TimeSpan.FromSeconds(0.4);
        // The mound pops up from 15% of its height, overshoots to 118% and settles.
        _moundScale.BeginAnimation(ScaleTransform.ScaleXProperty, Once(rise, (0, 0.80), (0.45, 1.06), (1, 1)));
        _moundScale.BeginAnimation(ScaleTransform.ScaleYProperty, Once(rise, (0, 0.15), (0.45, 1.18), (1, 1)));
        _shadow.BeginAnimation(OpacityProperty, new DoubleAnimation(1, rise)); // up over the snow, under the body

        // 34 flakes, each thrown at between 105 and 300 px/s.
        Puff(34, 300);
        _lights.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(0.9)));
        _frost.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(1.2)));

        Delay(settle.TotalSeconds, Hop);
        // From here on, a resize replays the dance at the new size.
        _landed = true;
        ScheduleBlink();
    }

    // A little dance after landing, played once.
    void Hop()
    {
        if (_burst)
        {
            return;
        }

        // Over 1.2 s he jumps by 10% of his height at 0.54 s, and the shadow shrinks to 0.74 at
        // the same moment. One animation object drives both of the shadow's axes, so it keeps its
        // proportions.
        var dance = TimeSpan.FromSeconds(1.2);
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, Keys(dance, (0, 1.04), (0.18, 0.96), (0.45, 0.98), (0.72, 1.07), (0.86, 0.99), (1, 1.04)));
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, Keys(dance, (0, 0.95), (0.18, 1.05), (0.45, 1.03), (0.72, 0.92), (0.86, 1.01), (1, 0.95)));
        _turn.BeginAnimation(Media.RotateTransform.AngleProperty, Keys(dance, (0, 0), (0.18, -2.5), (0.45, 3), (0.72, -1.2), (0.86, 0.6), (1, 0)));
        _move.BeginAnimation(Media.TranslateTransform.YProperty, Keys(dance, (0, 0), (0.18, 0), (0.45, -_snowman.Height * 0.10), (0.72, 0), (1, 0)));
        _hatTurn.BeginAnimation(Media.RotateTransform.AngleProperty, Keys(dance, (0, 2), (0.25, -5), (0.52, 6), (0.8, -3), (1, 2)));
        _hatMove.BeginAnimation(Media.TranslateTransform.YProperty, Keys(dance, (0, 0), (0.30, 0), (0.55, -_snowman.Height * 0.025), (0.78, 0), (1, 0)));
        var rock = Keys(dance, (0, 1), (0.18, 1), (0.45, 0.74), (0.72, 1), (1, 1)); // the shadow shrinks while he is in the air
        _shadowScale.BeginAnimation(ScaleTransform.ScaleXProperty, rock);
        _shadowScale.BeginAnimation(ScaleTransform.ScaleYProperty, rock);
    }

    void ScheduleBlink()
    {
        // A random pause between 1.8 s and 4.6 s makes the blinks irregular.
        _blinker.Interval = TimeSpan.FromSeconds(1.8 + (_random.NextDouble() * 2.8));
        _blinker.Start();
    }

    void Blink()
    {
        // Stopping first keeps the timer from ticking again during the 0.13 s blink; ScheduleBlink
        // starts it again afterwards.
        _blinker.Stop();
        if (_burst)
        {
            return;
        }

        _blink.Opacity = 1;
        _idle.Opacity = 0;
        Delay(0.13, () =>
        {
            // If FinishAsync began during the blink, putting the idle face back would cover the
            // wow or blow face.
            if (_burst)
            {
                return;
            }
            _blink.Opacity = 0;
            _idle.Opacity = 1;
            ScheduleBlink();
        });
    }

    /// <summary>
    /// Runs on SizeChanged. The guard skips the sizes of 0 seen before the first measure.
    /// </summary>
    void Layout()
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // The snowman sits a little below the middle, with the mound, shadow and ground laid out around him.
        var size = Math.Min(Math.Min(h * 0.6, w * 0.8), 600.0);
        var left = (w / 2) - (size / 2);
        var top = (h * 0.52) - (size / 2);

        _snowman.Width = _snowman.Height = size;
        Canvas.SetLeft(_snowman, left);
        Canvas.SetTop(_snowman, top);
        _mound.Width = size * MoundBox.Width;
        _mound.Height = size * MoundBox.Height;
        Canvas.SetLeft(_mound, left + (size * MoundBox.X));
        Canvas.SetTop(_mound, top + (size * MoundBox.Y));
        _shadow.Width = size * 0.62;
        _shadow.Height = size * 0.09;
        Canvas.SetLeft(_shadow, left + (size * BodyCenter) - (_shadow.Width / 2));
        Canvas.SetTop(_shadow, top + (size * 0.85) - (_shadow.Height / 2));
        _ground.Width = size * 1.40;
        _ground.Height = size * 0.22;
        Canvas.SetLeft(_ground, left + (size * 0.569) - (_ground.Width / 2));
        // The ground ellipse is centred at 0.992 of the size (MoundBox.Bottom − 0.04), just under
        // the mound's base.
        Canvas.SetTop(_ground, top + (size * (MoundBox.Bottom - 0.04)) - (_ground.Height / 2));
        Fit(_text, w, h, 0.06);

        // Both are thrown away and rebuilt at each resize, so the bulb count and snow density
        // follow the new area.
        BuildLights(w, h);
        BuildSnow(w, h);

        if (_landed && !_burst)
        {
            Hop(); // resized after landing: dance once more, at the new size
        }
    }

    /// <summary>
    /// Along traces a parabola that is highest at the ends (top) and sags deepest in the middle
    /// (top + sag). At a height of 720, the first strand runs from 25.2 px at the ends to 75.6 px
    /// in the middle.
    /// </summary>
    void BuildLights(double w, double h)
    {
        _lights.Children.Clear();
        (double top, double sag, double offset)[] strands =
        [
            (0.035, 0.070, 0),
            (0.0, 0.045, 0.5),
        ];

        foreach (var (top, sag, offset) in strands)
        {
            Point Along(double fraction)
            {
                return new Point(fraction * w, h * (top + (4 * sag * fraction * (1 - fraction))));
            }

            var wire = new PathFigure { StartPoint = Along(0) };
            // 50 straight segments. The bound of 1.0001 keeps the last point at 1, even though
            // summing 0.02 leaves floating-point error.
            for (var fraction = 0.02; fraction <= 1.0001; fraction += 0.02)
            {
                wire.Segments.Add(new LineSegment(Along(fraction), true));
            }

            _lights.Children.Add(new Path
            {
                Data = new PathGeometry(new[] { wire }),
                Stroke = new SolidColorBrush(Color.FromRgb(0x12, 0x28, 0x1E)),
                StrokeThickness = Math.Max(1.5, h * 0.003),
            });

            // About one bulb every 70 px, with at least 10; a width of 1280 gives 18.
            var count = Math.Max(10, (int)(w / 70));
            for (var i = 0; i < count; i++)
            {
                // The first strand puts bulb i at (i + 0.5) / count and the second at (i + 0.75) /
                // count, so its bulbs are shifted a quarter of a spacing.
                var point = Along((i + 0.5 + (offset * 0.5)) / count); // the second strand sits between the first
                // The second strand's offset of 0.5 gives (int)1, which moves its colour sequence
                // on by one.
                var color = BulbColors[(i + (int)(offset * 2)) % BulbColors.Length];
                // At a height of 720 the scale is 10.08, which makes a 50 px glow and a bulb about
                // 8 by 12 px.
                var scale = Math.Max(7.0, h * 0.014);
                var glow = new Ellipse { Width = scale * 5, Height = scale * 5, Fill = Spot((0, Color.FromArgb(150, color.R, color.G, color.B)), (1, Color.FromArgb(0, color.R, color.G, color.B))) };
                var bulb = new Ellipse
                {
                    Width = scale * 0.8,
                    Height = scale * 1.2,
                    Fill = Radial(new Point(0.4, 0.35), 0.6, 0.6, (0, Colors.White), (0.45, color), (1, Color.FromRgb((byte)(color.R * 0.6), (byte)(color.G * 0.6), (byte)(color.B * 0.6)))),
                };
                Canvas.SetLeft(glow, point.X - (glow.Width / 2));
                // The bulb hangs from the wire by its top, and the glow is centred 0.6 scale
                // lower, at the bulb's middle.
                Canvas.SetTop(glow, point.Y + (scale * 0.6) - (glow.Height / 2));
                Canvas.SetLeft(bulb, point.X - (bulb.Width / 2));
                Canvas.SetTop(bulb, point.Y);
                _lights.Children.Add(glow);
                _lights.Children.Add(bulb);

                // Each bulb dims to between 0.25 and 0.55 over a cycle of 1.4 to 3 s.
                var twinkle = Keys(TimeSpan.FromSeconds(1.4 + (_random.NextDouble() * 1.6)), (0, 1), (0.45, 0.25 + (_random.NextDouble() * 0.3)), (1, 1));
                // A negative BeginTime starts the cycle part way through, so the bulbs twinkle out
                // of step. Glow and bulb share the animation and dim together.
                twinkle.BeginTime = TimeSpan.FromSeconds(-_random.NextDouble() * 3);
                glow.BeginAnimation(OpacityProperty, twinkle);
                bulb.BeginAnimation(OpacityProperty, twinkle);
            }
        }
    }

    void BuildSnow(double w, double h)
    {
        _farSnow.Children.Clear();
        _nearSnow.Children.Clear();
        _flakes.Clear();
        // Scale is 1 at 1280 by 800, so the counts follow the area; at 1920 by 1080 (scale 2.025)
        // the three flocks get 182, 121 and 52 flakes, and never fewer than 8.
        var scale = (w * h) / 1_024_000;

        (Canvas layer, int count, double min, double max, double drift, double alpha)[] flocks =
        [
            (_farSnow, 90, 1.6, 3.4, 26, 0.55),   // far away
            (_farSnow, 60, 3.0, 5.2, 48, 0.75),   // a little nearer
            (_nearSnow, 26, 6.0, 11.0, 92, 0.9),  // close to the lens
        ];

        foreach (var (layer, count, min, max, drift, alpha) in flocks)
        {
            for (var i = 0; i < Math.Max(8, (int)(count * scale)); i++)
            {
                var d = min + (_random.NextDouble() * (max - min));
                var dot = new Ellipse { Width = d, Height = d, Fill = _flakeBrush, Opacity = alpha * (0.6 + _random.NextDouble() * 0.4) };
                layer.Children.Add(dot);
                // Each flake starts at a random place and falls at 0.75 to 1.25 times its flock's
                // drift, in px/s. The last value is a phase of about 0 to 2π for its sideways
                // sway.
                _flakes.Add(new Particle(dot, _random.NextDouble() * w, _random.NextDouble() * h, 0, drift * (0.75 + (_random.NextDouble() * 0.5)), 0, _random.NextDouble() * 6.3));
            }
        }
    }

    void Puff(int count, double power)
    {
        // Where the snow meets his belly, not out in the middle of the air.
        var bellyY = Canvas.GetTop(_snowman) + (_snowman.Width * SnowLine);
        var centerX = Canvas.GetLeft(_snowman) + (_snowman.Width * BodyCenter);

        for (var i = 0; i < count; i++)
        {
            var d = 3 + (_random.NextDouble() * 7);
            var dot = new Ellipse { Width = d, Height = d, Fill = _flakeBrush };
            _nearSnow.Children.Add(dot);
            // Angles from π to 2π have a negative sine, and screen Y grows downward, so every puff
            // starts moving upward before gravity pulls it back.
            var angle = Math.PI + (_random.NextDouble() * Math.PI); // thrown upward
            var force = power * (0.35 + (_random.NextDouble() * 0.65));
            // They start across the middle 70% of his width, at the snow line.
            _puffs.Add(new Particle(dot, centerX + ((_random.NextDouble() - 0.5) * _snowman.Width * 0.7), bellyY, Math.Cos(angle) * force, Math.Sin(angle) * force, 0.9 + (_random.NextDouble() * 0.7), _random.NextDouble() * 6.3));
        }
    }

    /// <summary>
    /// Called for each rendered frame; the time between frames paces every motion, so speeds are
    /// per second.
    /// </summary>
    void OnFrame(object? sender, EventArgs args)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // The step is capped at 0.1 s, so after a stall particles do not jump across the screen.
        var step = Math.Min(0.1, (now - _last).TotalSeconds);
        _last = now;
        var seconds = (now - _started).TotalSeconds;
        // The wind in px/s stays between −4 and 62: a slow swell plus gusts that only ever push
        // right.
        var wind = 14 + (Math.Sin(seconds * 0.35) * 18) + (Math.Max(0, Math.Sin((seconds * 0.9) + 1.3)) * 30);

        foreach (var particle in _flakes)
        {
            // The wind is scaled by size, so a 6 px flake gets the full wind and small far flakes
            // drift less. Each flake also sways by up to 12 px/s with its own phase.
            particle.X += ((wind * (particle.Dot.Width / 6.0)) + (Math.Sin((seconds * 1.3) + particle.Seed) * 12)) * step;
            particle.Y += particle.Vy * step;
            // A flake that falls 12 px past the bottom comes back 12 px above the top at a random
            // X; one that leaves past the right edge re-enters at the left.
            if (particle.Y > h + 12)
            {
                particle.Y = -12;
                particle.X = _random.NextDouble() * w;
            }
            if (particle.X > w + 12)
            {
                particle.X = -12;
            }
            Canvas.SetLeft(particle.Dot, particle.X);
            Canvas.SetTop(particle.Dot, particle.Y);
        }

        // The slowing and speeding count per 60th of a second, so one factor each serves every
        // particle of this frame.
        var drag = Math.Pow(0.985, step * 60);
        var growth = Math.Pow(1.025, step * 60);
        Advance(_puffs, _nearSnow, step, puff =>
        {
            puff.X += puff.Vx * step;
            puff.Y += puff.Vy * step;
            // Gravity is 520 px/s², and sideways speed loses 1.5% every 60th of a second.
            puff.Vy += 520.0 * step;
            puff.Vx *= drag;
            puff.Dot.Opacity = 1 - (puff.Life / puff.Max);
        });

        // New gusts are spawned before the gusts are advanced, so they already move on the frame
        // they appear.
        if (_blowing)
        {
            Blow((now - _blowStarted).TotalSeconds, step);
        }

        Advance(_gusts, _breath, step, gust =>
        {
            // Speed grows by 2.5% each 60th of a second, about 4.4 times over one second.
            gust.Vx *= growth; // it picks up speed as it goes
            gust.Vy *= growth;
            gust.X += gust.Vx * step;
            gust.Y += gust.Vy * step;
            // The streak was rotated to its direction of travel, so stretching its width lengthens
            // it along its path. Its width of 24 grows to 192 px at half a second of life.
            if (gust.Dot is Rectangle streak)
            {
                streak.Width = gust.Base * (1 + (gust.Life * 14)); // the slivers stretch out into the air
            }
            else
            {
                gust.Dot.Width = gust.Dot.Height = gust.Base * (1 + (gust.Life * 7));
            }
            // The dot stays fully opaque for the first third of its life, then fades to 0.
            gust.Dot.Opacity = Math.Min(1, (1 - (gust.Life / gust.Max)) * 1.5);
        });
    }

    // The breath. For 0.8 seconds it throws snow, ice and streaks out of his mouth, and for
    // 1.2 seconds it pushes every flake away from it, then the air is still again.
    void Blow(double seconds, double step)
    {
        // Each 60th of a second in the first 0.8 s adds 11 dots and 3 streaks, about 530 dots and
        // 140 streaks in all, whatever the display's frame rate.
        if (seconds < 0.8)
        {
            // A frame longer or shorter than that adds its share, rounded at random.
            var dots = (int)((11 * step * 60) + _random.NextDouble());
            var streaks = (int)((3 * step * 60) + _random.NextDouble());
            for (var i = 0; i < dots; i++)
            {
                var angle = _random.NextDouble() * Math.PI * 2;
                var speed = 260 + (_random.NextDouble() * 840);
                var d = 4 + (_random.NextDouble() * 9);
                // Every third dot, those with i of 0, 3, 6 and so on, is ice: four of eleven at 60 Hz.
                var dot = new Ellipse { Width = d, Height = d, Fill = i % 3 == 0 ? _iceBrush : _flakeBrush };
                _breath.Children.Add(dot);
                // Every dot starts at the mouth and flies in a random direction at 260 to 1100
                // px/s; vertical speed is cut to 80%, which flattens the spray.
                _gusts.Add(new Particle(dot, _mouth.X, _mouth.Y, Math.Cos(angle) * speed, Math.Sin(angle) * speed * 0.8, 0.5 + (_random.NextDouble() * 0.45), 0));
            }

            // A few fast streaks of frost.
            for (var i = 0; i < streaks; i++)
            {
                var angle = _random.NextDouble() * Math.PI * 2;
                var speed = 600 + (_random.NextDouble() * 900);
                var streak = new Rectangle
                {
                    Width = 24,
                    Height = 2 + (_random.NextDouble() * 2.5),
                    RadiusX = 2,
                    RadiusY = 2,
                    Fill = _streakBrush,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new Media.RotateTransform(angle * 180 / Math.PI),
                };
                _breath.Children.Add(streak);
                _gusts.Add(new Particle(streak, _mouth.X, _mouth.Y, Math.Cos(angle) * speed, Math.Sin(angle) * speed, 0.4 + (_random.NextDouble() * 0.3), 0));
            }
        }

        // Pushes the flakes away from his mouth, weaker as the breath runs out.
        var strength = 900 * Math.Max(0, 1 - (seconds / 1.2));
        foreach (var particle in _flakes)
        {
            var dx = particle.X - _mouth.X;
            var dy = particle.Y - _mouth.Y;
            // With a floor of 40 px, a flake 20 px from the mouth gets half the push, and one at
            // the mouth no push, instead of dividing by zero. At 0.6 s, a flake farther out moves
            // 450 / 60 = 7.5 px in a 60 Hz frame.
            var distance = Math.Max(40, Math.Sqrt((dx * dx) + (dy * dy)));
            particle.X += (dx / distance) * strength * step;
            particle.Y += (dy / distance) * strength * step;
        }
    }

    // Holds on the last frame and goes nowhere. Stopping at zero would rewind the whole move.
    static DoubleAnimationUsingKeyFrames Once(TimeSpan duration, params (double key, double to)[] frames)
    {
        var animation = Keys(duration, frames);
        animation.RepeatBehavior = new RepeatBehavior(1);
        // The held end value stays in force until a later BeginAnimation on the same property
        // replaces it, which is how FinishAsync takes over from Land and Hop.
        animation.FillBehavior = FillBehavior.HoldEnd;
        return animation;
    }
}
