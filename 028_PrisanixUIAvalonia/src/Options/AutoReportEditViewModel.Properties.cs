/*
 * Bindable state for the auto-report edit dialog. The constructor wires OK and Cancel to methods
 * of this partial class. The toolkit turns each marked field into a property that raises change
 * notifications, covering the name, title, folder, minute interval, validation message and a
 * hosted parameters control.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Prisanix.UI.Avalonia.Options;

public partial class AutoReportEditViewModel : ObservableObject
{
    public AutoReportEditViewModel()
    {
        OkCommand = new RelayCommand(Ok);
        CancelCommand = new RelayCommand(Cancel);
    }

    public IRelayCommand OkCommand { get; }

    public IRelayCommand CancelCommand { get; }

    [ObservableProperty]
    private string? validationError;

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string reportTitle = "Titulo_por_defecto";

    public IAsyncRelayCommand? BrowseFolderCommand { get; private set; }

    [ObservableProperty]
    private string? folder;

    [ObservableProperty]
    private bool everyMinutes;

    [ObservableProperty]
    private decimal minutes = 0m;

    /// <summary>
    /// This is a plain property, so changing it raises no change notification. It starts as true.
    /// </summary>
    public bool BeforeClosing { get; set; } = true;

    [ObservableProperty]
    private Control? reportParametersContent;
}
