/*
 * Describes the columns of a row-selection table and holds the selection state for a dialog that
 * shows it. The view model copies the rows and clamps the start index. The hosting view must
 * assign Close; the commands call it after setting Accepted, which the caller reads once the
 * dialog has closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Prisanix.UI.Avalonia.Dialogs;

public sealed class SelectFromTableColumn {
	public SelectFromTableColumn(string fieldName, string headerText, double width = 180d) {
		FieldName = fieldName;
		HeaderText = headerText;
		Width = width;
	}

	public string FieldName {
		get;
	}

	public string HeaderText {
		get;
	}

	public double Width {
		get;
	}
}

public partial class SelectFromTableViewModel : ObservableObject {
	public SelectFromTableViewModel(
		string title,
		IReadOnlyList<SelectFromTableColumn> columns,
		IReadOnlyList<object> rows,
		int startIndex) {
		Title = title ?? string.Empty;
		Columns = columns ?? Array.Empty<SelectFromTableColumn>();
		Rows = new ObservableCollection<object>(rows ?? Array.Empty<object>());
		// An out-of-range start index falls back to the first row, or to -1 when there are no
		// rows. For example, startIndex 5 with 3 rows gives 0.
		SelectedIndex = startIndex >= 0 && startIndex < Rows.Count
			? startIndex
			: Rows.Count > 0 ? 0 : -1;
	}

	public string Title {
		get;
	}

	public IReadOnlyList<SelectFromTableColumn> Columns {
		get;
	}

	public ObservableCollection<object> Rows {
		get;
	}

	public bool Accepted {
		get;
		private set;
	}

	public Action Close {
		get;
		set;
	}

	/// <summary>
	/// The toolkit generates the observable SelectedIndex property from this field.
	/// </summary>
	[ObservableProperty]
	private int _selectedIndex = -1;

	[RelayCommand]
	private void Ok() {
		// When nothing valid is selected, OK does nothing, and the dialog stays open with Accepted
		// unchanged.
		if (SelectedIndex < 0 || SelectedIndex >= Rows.Count) {
			return;
		}

		Accepted = true;
		Close?.Invoke();
	}

	[RelayCommand]
	private void Cancel() {
		Accepted = false;
		Close?.Invoke();
	}
}
