/*
 * Once the framework is up, creates the main window from the command-line arguments. Where the
 * platform offers file activation, files handed to the running app go to that same window. Only
 * files that have a local path are passed on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;

namespace WePlayer;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow(desktop.Args ?? []);
            desktop.MainWindow = window;
            // Without IActivatableLifetime, files activated later are not handled.
            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
                activatable.Activated += async (_, e) =>
                {
                    if (e is FileActivatedEventArgs activation)
                        await window.OpenActivatedFilesAsync(activation.Files.Select(x => x.TryGetLocalPath()).OfType<string>());
                };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
