using Avalonia.Controls;

namespace CamEye.App.Views;

/// <summary>The main window: Cameras, Search, Recordings and Settings tabs over MainWindowViewModel.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
