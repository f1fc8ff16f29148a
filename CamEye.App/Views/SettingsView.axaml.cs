using Avalonia.Controls;

namespace CamEye.App.Views;

/// <summary>
/// Settings screen: storage folder (with an "open folder" button), FFmpeg path, detection model path and recording/detection options.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Loads the paired XAML; without this call the view shows nothing.
    /// </summary>
    public SettingsView() => InitializeComponent();
}
