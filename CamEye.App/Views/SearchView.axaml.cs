/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace CamEye.App.Views;

public partial class SearchView : UserControl
{
    public SearchView() => InitializeComponent();
}
