/*
 * Hosts an edit view model in a window. The constructor sets the model as data context, hands it a
 * folder-picker callback, and closes the window when the model raises CloseRequested. Load passes
 * parameters to the model, and Result reads them back from it.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Prisanix.Params;
using Prisanix.UI.Avalonia.Dialogs;

namespace Prisanix.UI.Avalonia.Options
{
  public partial class AutoReportEditWindow : Window
  {
    public AutoReportEditWindow()
    {
      InitializeComponent();

      ViewModel = new AutoReportEditViewModel(new AvaloniaDialogService(this));
      DataContext = ViewModel;

      ViewModel.PickFolderAsync = PickFolderAsync;
      // A result with a value becomes the window's close result; without one, the window closes
      // with none.
      ViewModel.CloseRequested += (_, result) => 
        { if (result.HasValue) Close(result.Value); else Close(); };
    }

    public AutoReportEditViewModel ViewModel { get; }

    public ReportStartParameters Result => ViewModel.Result;

    public void Load(ReportStartParameters parameters) => ViewModel.Load(parameters);

    private async Task<string?> PickFolderAsync(string suggestedPath)
    {
      IStorageFolder? startFolder = null;
      // If resolving the suggested path throws, startFolder stays null and the picker opens
      // without a suggested start.
      try
      {
        if (!string.IsNullOrEmpty(suggestedPath))
          startFolder = await StorageProvider.TryGetFolderFromPathAsync(suggestedPath);
      }
      catch { }

      var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
      {
        Title = Localization.L.Get("#OptionsAndService/AutoReport/Folder"),
        AllowMultiple = false,
        SuggestedStartLocation = startFolder
      });
      // Gives null when nothing was picked, or when the chosen folder has no local path.
      return folders is { Count: > 0 } ? folders[0].TryGetLocalPath() : null;
    }
  }
}
