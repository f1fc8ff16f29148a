/*
 * Window code-behind that loads its Avalonia markup and closes itself when its click handler runs.
 */
using Avalonia.Interactivity;
using Avalonia.Controls;

namespace CamEye.App.Views;

public partial class DiscoveryWindow : Window
{
    public DiscoveryWindow() => InitializeComponent();
    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
