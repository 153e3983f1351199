using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using ForumGuangChang.Utils;

namespace ForumGuangChang;

public partial class App : Application
{
    /// <summary>
    /// The theme is read once at start, so a change in 设置 takes effect on the next start.
    /// </summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        RequestedThemeVariant = SettingsManager.Instance.DarkMode ? ThemeVariant.Dark : ThemeVariant.Light;
        // FavoritesWindow looks CardBackgroundBrush up with no theme, which reaches no theme dictionary,
        // so App holds the chosen theme's brush itself.
        if (Resources.TryGetResource("CardBackgroundBrush", RequestedThemeVariant, out var card))
            Resources["CardBackgroundBrush"] = card;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
