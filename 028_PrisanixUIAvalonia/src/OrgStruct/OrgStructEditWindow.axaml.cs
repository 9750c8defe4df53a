/*
 * Window for editing an organization structure: it builds its view model with a dialog service
 * bound to itself and closes when the view model raises CloseRequested.
 */
using Avalonia.Controls;

using Prisanix.Objects;

using Prisanix.UI.Avalonia.Dialogs;

namespace Prisanix.UI.Avalonia.OrgStruct;

public partial class OrgStructEditWindow : Window {
	public OrgStructEditWindow() {
		InitializeComponent();

		ViewModel = new OrgStructEditViewModel(new AvaloniaDialogService(this));
		DataContext = ViewModel;

		// A value is passed to Close as the dialog result for a ShowDialog caller; null closes
		// without one.
		ViewModel.CloseRequested += (_, result) => {
			if (result.HasValue)
				Close(result.Value);
			else
				Close();
		};
	}

	public OrgStructEditViewModel ViewModel { get; }

	public OrgStructObject? Result => ViewModel.Result;

	public void Load(OrgStructObject? item) => ViewModel.Load(item);
}
