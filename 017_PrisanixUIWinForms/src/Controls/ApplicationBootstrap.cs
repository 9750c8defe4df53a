/*
 * Gathers static helpers for the WinForms front end: it relays barcode scans, parses numbers from
 * the clipboard, checks dates against the closed period, reports errors, writes to the Windows
 * Event Log, starts the app, merges per-user ribbon menus, switches users, and turns device errors
 * into dialog choices. Most helpers read the shared KApp.Context and skip their checks or work
 * when it is null. User switching and exit also rely on the lock service, so the current user's
 * lock is released when the app exits or the user changes. The only state held here is the Random
 * used by Shuffle.
 */
using System;
using Prisanix;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Events;
using Prisanix.Users;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Abstractions.Settings;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.Controls.Bootstrap;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls;

public static class ApplicationBootstrap
{
	/// <summary>
	/// One generator shared by every Shuffle call.
	/// </summary>
	private static readonly Random _random = new Random();
	/// <summary>
	/// Event Log source used by both logging methods; it is created under the Application log the
	/// first time it is missing.
	/// </summary>
	private const string EventLogSource = "Prisanix";

	public static BaseConfig Config => ApplicationBootstrapState.Config;

	/// <summary>Генерация события сканирования штрих-кода</summary>
	public static event Action<string> BarCodeScaner;

	/// <summary>
	/// Runs subscribers synchronously on the caller's thread and does nothing when there are none.
	/// </summary>
	public static void RaiseBarcodeScaner(string barCode)
	{
		BarCodeScaner?.Invoke(barCode);
	}


	/// <summary>
	/// Lazily yields the start of each non-overlapping ordinal match, so nothing runs until
	/// enumeration; for example "aaaa".AllIndexesOf("aa") yields 0 and 2. A null or empty value
	/// yields nothing.
	/// </summary>
	public static IEnumerable<int> AllIndexesOf(this string str, string value)
	{
		if (string.IsNullOrEmpty(value))
			yield break;
		int index = 0;
		while (true)
		{
			index = str.IndexOf(value, index, StringComparison.Ordinal);
			if (index == -1) break;
			yield return index;
			// Resuming after the whole match is what keeps matches from overlapping.
			index += value.Length;
		}
	}

	/// <summary>
	/// Splits clipboard text on line breaks, semicolons, commas, periods and tabs, and reduces each
	/// piece to its digits. It returns null rather than an empty list when nothing positive is
	/// found; for example "12;a5,0" gives 12 and 5.
	/// </summary>
	public static IEnumerable<int> GetClipBoardDataAsEnumerable()
	{
		var text = Clipboard.GetText();
		if (!string.IsNullOrEmpty(text))
		{
			var clipArray = text.Split(new[]
			{Environment.NewLine, ";", ",", ".", "\t", "\n", "\n\r"}, StringSplitOptions.RemoveEmptyEntries);
			if (clipArray.Length > 0)
			{
				// TryParseDigit yields 0 for pieces with no digits or too many digits, so the
				// positive filter drops those as well as real zeros.
				var items = clipArray.Select(TryParseDigit).Where(code => code > 0).ToList();
				if (items.Count > 0)
					return items;
			}
		}
		return null;
	}

	/// <summary>
	/// Returns 0 when the clipboard is empty or has no usable digits.
	/// </summary>
	public static int GetClipBoardDataAsInt()
	{
		var text = Clipboard.GetText();
		if (!string.IsNullOrEmpty(text))
			return TryParseDigit(text);
		return 0;
	}

	/// <summary>
	/// Joins every digit in the string and ignores the rest, so "A-12 b3" gives 123 and a minus
	/// sign is lost. No digits, or a value past int range, leaves the result at 0.
	/// </summary>
	private static int TryParseDigit(string str)
	{
		int.TryParse(new string(str.Where(char.IsDigit).ToArray()), NumberStyles.Integer, CultureInfo.InvariantCulture,
			out var result);
		return result;
	}

	/// <summary>
	/// Rejects a date earlier than the repository's ClosedDate for non-admin users and shows the
	/// start-date error. With no context every date passes.
	/// </summary>
	public static bool CheckClosePeriodStartDate(DateTime date)
	{
		if (KApp.Context != null)
		{
			var constantsObject = KApp.Context.Repository.GetConstants();
			// The comparison is strict, so a date equal to ClosedDate is accepted.
			if (date < constantsObject.ClosedDate && !KApp.Context.Users.CurrentUser.IsAdmin())
			{
				UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#Utils/ClosePeriodStartDateError"));
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Same rule as CheckClosePeriodStartDate; only the error text differs.
	/// </summary>
	public static bool CheckClosePeriodDate(DateTime date)
	{
		if (KApp.Context != null)
		{
			var constantsObject = KApp.Context.Repository.GetConstants();
			if (date < constantsObject.ClosedDate && !KApp.Context.Users.CurrentUser.IsAdmin())
			{
				UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#Utils/ClosePeriodError"));
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Falls back to the main form's console when the given form is null or disposed; if the main
	/// form is not a MainForm, the message is not shown.
	/// </summary>
	public static void WriteToConsole(BaseForm baseForm, ConsoleMessage message)
	{
		if (baseForm == null || baseForm.IsDisposed)
			(ControlsHelper.MainForm as MainForm)?.WriteToConsole(message);
		else
			baseForm.WriteToConsole(message);
		if (message.Type == MessageType.Error)
		{
			if (LocalUserParameter.Instance.ShowErrorQuestion)
			{
				using (var errorForm = new ErrorForm())
				{
					errorForm.ShowDialog(ControlsHelper.MainForm);
					// Ticking "never ask again" turns the flag off, and it is saved at once.
					LocalUserParameter.Instance.ShowErrorQuestion = !errorForm.NeverAskAgain;
					LocalUserParameter.Instance.Save();
				}
			}

			// Error reports go out for every error, whether or not the dialog was shown.
			var aFrm = CommonWindowsManager.Instance.GetActiveForm();
			var w = new WebApi();
			// Environment.StackTrace is the stack of this call, not of the code that produced the
			// message.
			w.SendError(message.Message, message.Details, Environment.StackTrace,
				aFrm != null ? aFrm.Text : null);
		}
	}

	/// <summary>
	/// The finally block makes the process exit even when clearing the current user's locks throws.
	/// </summary>
	public static void ExitFromApplication()
	{
		try
		{
			if (ApplicationBootstrapState.IsLocked && KApp.Context != null)
				KApp.Context.Lock.ClearLocks(KApp.Context.Users.CurrentUser.Code, 0);
		}
		finally
		{
			Environment.Exit(0);
		}
	}

	/// <summary>
	/// Returns true when the configurator's fast check fails.
	/// </summary>
	public static bool IsDbStructureChanged(KAppContext context)
	{
		if (context.Configurator.FastCheckDatabase())
			return false;// всё ок
		return true;
	}

	/// <summary>
	/// Only SecurityException is swallowed, for example when creating the source needs rights the
	/// user lacks; any other Event Log error propagates.
	/// </summary>
	public static void LogErrorToWindows(Exception ex)
	{
		try
		{
			if (!EventLog.SourceExists(EventLogSource))
				EventLog.CreateEventSource(EventLogSource, "Application");

			EventLog.WriteEntry(EventLogSource, ex.ToString(), EventLogEntryType.Error);
		}
		catch (System.Security.SecurityException)
		{
			// Если нет прав на запись в Event Log - молча пропускаем
		}
	}

	public static void LogToWindows(string message)
	{
		try
		{
			if (!EventLog.SourceExists(EventLogSource))
				EventLog.CreateEventSource(EventLogSource, "Application");

			EventLog.WriteEntry(EventLogSource, message, EventLogEntryType.Information);
		}
		catch (System.Security.SecurityException)
		{
			// Если нет прав на запись в Event Log - молча пропускаем
		}
	}

	/// <summary>
	/// Packs the arguments into options and hands them to ApplicationStartupPipeline.Run.
	/// </summary>
	public static void StartApplication(Type configType,
		Action<Form, Action, Action> contextFactory, Action beforeCreateMainForm, Action exit, int broadcastPort = 0)
	{
		var pipeline = new ApplicationStartupPipeline();
		pipeline.Run(new ApplicationStartupOptions
		{
			ConfigType = configType,
			ContextFactory = contextFactory,
			BeforeCreateMainForm = beforeCreateMainForm,
			Exit = exit,
			BroadcastPort = broadcastPort
		});
	}


	/// <summary>
	/// Merges each later interface's ribbons into earlier ones whose localized names match. Groups
	/// with new names are appended, and the items of matching groups are added to the existing
	/// group. Merged ribbons are then dropped from the later interface, so the returned objects are
	/// changed in place.
	/// </summary>
	public static List<Interface> GetInterfacesForCurrentUser()
	{
		var interfaces = InterfaceAssignment.GetForCurrentUser();
		if (KApp.Context != null)
		{
			if (interfaces.Count > 0)
			{
				// Starts at 1 because the first interface has nothing earlier to merge into.
				for (var i = 1; i < interfaces.Count; i++)
				{
					var @interface = interfaces[i];
					var itemsForRemove = new List<InterfaceMenuItem>();
					foreach (var ribbon in @interface.Ribbon.Items)
					{
						// Checks every earlier interface, so one ribbon can be merged into several
						// of them.
						for (var ii = 0; ii < i; ii++)
						{
							var containsRibbon =
								interfaces[ii].Ribbon.Items.FirstOrDefault(r =>
									LocalHelper.LocalizeText(r.Name) == LocalHelper.LocalizeText(ribbon.Name));
							if (containsRibbon != null)
							{
								itemsForRemove.Add(ribbon);
								foreach (var item in ribbon.Items)
								{
									var menu = containsRibbon.Items.FirstOrDefault(g =>
										LocalHelper.LocalizeText(g.Name) == LocalHelper.LocalizeText(item.Name));
									if (menu == null)
									{
										containsRibbon.ChildObjects.Add(item);
										// Re-sorts by Priority, highest first, only when some item
										// has a nonzero priority; the sort is stable, so equal
										// priorities keep their order.
										if (containsRibbon.Items.Any(m => m.Priority != 0))
											containsRibbon.ChildObjects =
												containsRibbon.Items.OrderByDescending(m => m.Priority).Cast<ParametrizedObject>()
													.ToList();
									}
									else
									{
										foreach (var item2 in item.Items)
											menu.ChildObjects.Add(item2);
										if (menu.Items.Any(m => m.Priority != 0))
											menu.ChildObjects = menu.Items.OrderByDescending(m => m.Priority)
												.Cast<ParametrizedObject>().ToList();
									}
								}
							}
						}
					}

					// Merged ribbons are removed only after the loop over the ribbons ends.
					foreach (var item in itemsForRemove)
						@interface.Ribbon.ChildObjects.Remove(item);
				}
			}
		}

		return interfaces;
	}


	/// <summary>
	/// Returns false when the user declines to close the open windows, when any window stays open,
	/// when login is cancelled or when the new user cannot be locked.
	/// </summary>
	public static bool ChangeUser()
	{
		if (KApp.Context != null)
		{
			if (CommonWindowsManager.Instance.GetWindows().Any())
			{
				if (!UiServices.Current.Dialogs.Confirm(LocalHelper.GetLocalString("#Utils/CloseAllBeforeChangeUser")))
					return false;
				foreach (var frm in CommonWindowsManager.Instance.GetWindows().ToArray())
					frm.Close();
			}

			if (CommonWindowsManager.Instance.GetWindows().Any())
				return false;
			// A successful login replaces the current user, so the old code is saved to restore
			// it.
			var oldCode = KApp.Context.Users.CurrentUser.Code;
			using (var fLogin = new LoginForm())
			{
				if (fLogin.ShowDialog(ControlsHelper.MainForm) == DialogResult.OK)
				{
					var code = KApp.Context.Users.CurrentUser.Code;
					// Restores the old user while the lock is tried, so a failed attempt leaves
					// the session unchanged.
					KApp.Context.Users.SetCurrentUser(oldCode);
					if (!KApp.Context.Lock.TryLockUser(code))
					{
						// Signals the lock holder and waits two event-check intervals, then clears
						// that user's locks and tries once more.
						KApp.Context.Events.RaiseEvent(new UpdateLockEventData(code));
						Thread.Sleep(EventManager.CheckEventsInterval * 2);
						KApp.Context.Lock.ClearLocks(code,
							TimeSpan.FromMilliseconds(EventManager.CheckEventsInterval * 2).Seconds + 1);
						if (!KApp.Context.Lock.TryLockUser(code))
						{
							UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Utils/UserAlreadyConnected"),
								null, UiDialogButtons.Ok, UiMessageIcon.Information);
							return false;
						}
					}

					KApp.Context.Users.SetCurrentUser(code);
					// Releases the previous user's locks only after the switch succeeds.
					KApp.Context.Lock.ClearLocks(oldCode, 0);
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// A "name" command-line argument overrides the AppName setting.
	/// </summary>
	internal static string GetApplicationName()
	{
		return Utils.GetCommandLineArgument("name") ?? Settings.Default.AppName;
	}

	/// <summary>
	/// Shuffles in place with a Fisher–Yates pass and returns the same list. For each n from
	/// Count-1 down to 1, it swaps position n with a random k from 0 to n.
	/// </summary>
	public static IList<T> Shuffle<T>(this IList<T> list)
	{
		var n = list.Count;
		while (n > 1)
		{
			n--;
			var k = _random.Next(n + 1);
			var value = list[k];
			list[k] = list[n];
			list[n] = value;
		}

		return list;
	}


	/// <summary>
	/// Joins the message of the exception and of each inner exception, outermost first, one per
	/// line.
	/// </summary>
	private static string GetAllMessages(Exception ex)
	{
		return ex.Message + (ex.InnerException != null ? Environment.NewLine + GetAllMessages(ex.InnerException) : string.Empty);
	}

	/// <summary>
	/// Uses a DeviceException's own message, or the whole message chain otherwise, and names the
	/// driver when there is one. Retry and Ignore map directly; any other result becomes Abort.
	/// </summary>
	public static ExceptionAction OnDeviceErrorAbortRetryIgnore(Exception ex)
	{
		var dEx = ex as DeviceException;
		var message = dEx?.Message;
		if (message == null)
			message = GetAllMessages(ex);
		string text;
		if (dEx?.Driver != null)
			text = string.Format(LocalHelper.GetLocalString("#Utils/DeviceMakeError"), dEx.Driver.Name, message);
		else
			text = string.Format(LocalHelper.GetLocalString("#Utils/DeviceError"), message);
		var result = UiServices.Current.Dialogs.Show(text, LocalHelper.GetLocalString("#Error"),
			UiDialogButtons.AbortRetryIgnore, UiMessageIcon.Error);
		switch (result)
		{
			case UiDialogResult.Retry:
				return ExceptionAction.Retry;
			case UiDialogResult.Ignore:
				return ExceptionAction.Ignore;
		}

		return ExceptionAction.Abort;
	}

	/// <summary>
	/// Retry maps to Retry; every other result, including closing the dialog, becomes Cancel.
	/// </summary>
	public static ExceptionAction OnDeviceErrorRetryCancel(Exception ex)
	{
		var dEx = ex as DeviceException;
		var message = dEx?.Message;
		if (message == null)
			message = GetAllMessages(ex);
		string text;
		if (dEx?.Driver != null)
			text = string.Format(LocalHelper.GetLocalString("#Utils/DeviceMakeError"), dEx.Driver.Name, message);
		else
			text = string.Format(LocalHelper.GetLocalString("#Utils/DeviceError"), message);
		var result = UiServices.Current.Dialogs.Show(text, LocalHelper.GetLocalString("#Error"),
			UiDialogButtons.RetryCancel, UiMessageIcon.Error);
		switch (result)
		{
			case UiDialogResult.Retry:
				return ExceptionAction.Retry;
			case UiDialogResult.Cancel:
				return ExceptionAction.Cancel;
		}

		return ExceptionAction.Cancel;
	}
}
