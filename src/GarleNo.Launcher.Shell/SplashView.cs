using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarleNo.Launcher.Shell;

/// <summary>
/// The cover over the web view until the page has connected: the season's animated cover when
/// there is one, else a plain dark one, with the current start-up step beneath.
/// </summary>
public sealed class SplashView : Grid
{
    private readonly SeasonLoader? _cover;
    private readonly TextBlock _status = new()
    {
        Foreground = new SolidColorBrush(Color.FromArgb(150, 236, 236, 240)),
        FontSize = 12,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 0, 14),
    };

    public SplashView(string? season, string loadingText)
    {
        Background = new SolidColorBrush(Color.FromRgb(11, 11, 13));
        _cover = season is null ? null : SeasonLoader.For(season, loadingText);
        Children.Add(_cover ?? (UIElement)new TextBlock
        {
            Text = loadingText + "...",
            Foreground = Brushes.White,
            FontSize = 28,
            FontStyle = FontStyles.Italic,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        Children.Add(_status);
    }

    /// <summary>The current start-up step.</summary>
    public string Status
    {
        get => _status.Text;
        set => _status.Text = value;
    }

    /// <summary>Lets the cover finish its ending before the page shows.</summary>
    public Task FinishAsync() => _cover?.FinishAsync() ?? Task.CompletedTask;
}
