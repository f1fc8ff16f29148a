using Avalonia.Controls;

namespace CamEye.App.Views;

/// <summary>
/// Recordings screen: segments by camera and date range, each with Play and Open.
/// </summary>
public partial class RecordingsView : UserControl
{
    public RecordingsView() => InitializeComponent();
}
