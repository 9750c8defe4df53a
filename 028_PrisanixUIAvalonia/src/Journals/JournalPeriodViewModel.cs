using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix;
using Prisanix.Core;
using Prisanix.UI.Avalonia.Controls.Period;
using Prisanix.UI.Avalonia.Localization;
using System;

namespace Prisanix.UI.Avalonia.Journals;

/// <summary>Journal period-selection dialog: a <see cref="PeriodViewModel"/> (FROM/TO pickers + quick ranges) with
/// Ok/Cancel, the "use global dates" toggle and a closed-period guard.</summary>
public partial class JournalPeriodViewModel : ObservableObject
{
	public JournalPeriodViewModel(DateTime start, DateTime end, bool useGlobalDates)
	{
		// Dates are not checked here. The closed-period guard runs only when Ok is invoked.
		Period = new PeriodViewModel { StartDateTime = start, EndDateTime = end };
		UseGlobalDates = useGlobalDates;
		Message = L.Get("#Dialogs/JournalFilter/EnterInterval");
	}

	public PeriodViewModel Period { get; }

	/// <summary>Localized header shown above the period pickers.</summary>
	public string Message { get; }

	/// <summary>True when the user accepted (Ok / quick range); false when cancelled.</summary>
	public bool Accepted { get; private set; }

	/// <summary>Raised to close the hosting dialog (true = accepted, false = cancelled).</summary>
	public event EventHandler<bool>? CloseRequested;

	[ObservableProperty]
	private bool _useGlobalDates;

	[RelayCommand]
	private void Ok()
	{
		if (!TryAcceptWithClosedPeriodCheck())
		{
			return;
		}

		Accepted = true;
		CloseRequested?.Invoke(this, true);
	}

	[RelayCommand]
	private void Cancel()
	{
		// The dates on Period are left as edited. Callers must check Accepted before using them.
		Accepted = false;
		CloseRequested?.Invoke(this, false);
	}

	[RelayCommand]
	private void Today()
	{
		Period.StartDateTime = DateHelper.GetDate(DateForGenerate.Today);
		Period.EndDateTime = DateHelper.GetDate(DateForGenerate.EndOfToday);
		// Quick ranges go through Ok, so they are also subject to the closed-period guard. A
		// clamped range keeps the dialog open.
		Ok();
	}

	[RelayCommand]
	private void Month()
	{
		Period.StartDateTime = DateHelper.GetDate(DateForGenerate.CurrentMonth);
		Period.EndDateTime = DateHelper.GetDate(DateForGenerate.EndOfCurrentMonth);
		Ok();
	}

	[RelayCommand]
	private void Year()
	{
		Period.StartDateTime = DateHelper.GetDate(DateForGenerate.CurrentYear);
		Period.EndDateTime = DateHelper.GetDate(DateForGenerate.EndOfCurrentYear);
		Ok();
	}

	private bool TryAcceptWithClosedPeriodCheck()
	{
		try
		{
			var context = KApp.Context;
			var constants = context?.Repository?.GetConstants();
			var user = context?.Users?.CurrentUser;
			// There is no check when constants or the user are missing, or for admins.
			if (constants == null || user == null || user.IsAdmin())
			{
				return true;
			}

			// Non-admin users cannot choose a start before the closed date.
			if (Period.StartDateTime < constants.ClosedDate)
			{
				// Only the start is clamped, to ClosedDate. Returning false keeps the dialog open
				// so the user can see the new start and confirm it again.
				Period.StartDateTime = constants.ClosedDate;
				return false;
			}
		}
		catch
		{
			// Validation must never block normal period selection.
		}

		return true;
	}
}
