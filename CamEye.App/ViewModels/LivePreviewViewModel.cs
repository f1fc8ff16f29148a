using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CamEye.App.ViewModels;

/// <summary>The live preview window's state: the status line and the latest decoded frame.</summary>
public sealed partial class LivePreviewViewModel : ObservableObject
{
    [ObservableProperty] private string _status = "starting…";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFrame))]
    private Bitmap? _frame;

    public bool HasFrame => Frame is not null;
}
