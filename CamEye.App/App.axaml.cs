using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CamEye.App.Services;
using CamEye.App.ViewModels;
using CamEye.App.Views;

namespace CamEye.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var services = AppServices.Create();
            desktop.MainWindow = CreateMainWindow(services);
            desktop.Exit += (_, _) => services.Shutdown();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Builds the main window over the services, gives the services its dialogs, registers the
    /// segments left on disk and starts the enabled cameras.
    /// </summary>
    public static MainWindow CreateMainWindow(AppServices services)
    {
        var window = new MainWindow { DataContext = new MainWindowViewModel(services) };
        services.Dialogs = new CamEyeDialogs(window, services);
        var cams = services.Db.ListCameras();
        services.Recorder.ReconcileAll(cams);
        services.Recorder.StartAll(cams);
        return window;
    }
}
