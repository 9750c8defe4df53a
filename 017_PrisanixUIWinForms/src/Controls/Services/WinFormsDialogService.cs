/*
 * Implements the dialog service on top of WinForms message boxes and the ActionDialogs helpers.
 * Alert, ShowError, Warn and Confirm fill in a localized default title, pick a button set and
 * icon, and all go through Show. Show maps the toolkit-neutral button, icon and result enums to
 * their WinForms counterparts and back. The input and selection methods localize the prompt text,
 * supply defaults for missing values, and pass the rest to ActionDialogs. Period types cross
 * between the two enums by numeric value in both directions.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Services;

internal sealed class WinFormsDialogService : IDialogService
{
    public void Alert(string message, string title = null)
        => Show(message, title ?? LocalHelper.GetLocalString("#Warning"), UiDialogButtons.Ok, UiMessageIcon.Default);

    public void ShowError(string message, string title = null, object owner = null)
        => Show(message, title ?? LocalHelper.GetLocalString("#Error"), UiDialogButtons.Ok, UiMessageIcon.Error, owner);

    public void Warn(string message, string title = null, object owner = null)
        => Show(message, title ?? LocalHelper.GetLocalString("#Warning"), UiDialogButtons.Ok, UiMessageIcon.Warning, owner);

    /// <summary>
    /// True only when the user presses Yes; No, or closing the box, which maps to a non-Yes result,
    /// gives false.
    /// </summary>
    public bool Confirm(string message, string title = null, object owner = null)
        => Show(message, title ?? LocalHelper.GetLocalString("#Warning"), UiDialogButtons.YesNo, UiMessageIcon.Default, owner) == UiDialogResult.Yes;

    public UiDialogResult Show(string message, string title, UiDialogButtons buttons, UiMessageIcon icon = UiMessageIcon.Default, object owner = null)
    {
        // The owner is chosen in order: the caller's owner if it is a window, then the topmost
        // modal window, then the main form, so the box stays in front of the active window.
        var ownerWindow = owner as IWin32Window ?? CommonWindowsManager.GetTopModal() ?? ControlsHelper.MainForm as IWin32Window;
        var result = MessageBox.Show(
                ownerWindow,
                LocalHelper.LocalizeText(message),
                LocalHelper.LocalizeText(title ?? string.Empty),
                MapButtons(buttons),
                MapIcon(buttons, icon));

        return MapResult(result);
    }

    /// <summary>
    /// Null start text becomes empty; the length limit and password masking go to the dialog
    /// unchanged.
    /// </summary>
    public string EnterString(string message, string startValue = null, int maxLength = 65535, bool isPassword = false, object owner = null)
        => ActionDialogs.EnterString(LocalHelper.LocalizeText(message), startValue ?? string.Empty, maxLength, isPassword);

    public decimal? EnterDigit(string message, decimal startValue = 0, int scale = 2, object owner = null)
        => ActionDialogs.EnterDigit(LocalHelper.LocalizeText(message), startValue, scale);

    /// <summary>
    /// A missing start value defaults to today and a missing format to day.month.year.
    /// </summary>
    public System.DateTime? EnterDateTime(string message, System.DateTime? startValue = null, string format = null, object owner = null)
        => ActionDialogs.EnterDateTime(LocalHelper.LocalizeText(message), startValue ?? System.DateTime.Today, format ?? "dd.MM.yyyy");

    public UiPeriodData EnterPeriod(string message, UiPeriodType periodType = UiPeriodType.Today, string format = null, object owner = null)
    {
        var period = ActionDialogs.EnterPeriod(LocalHelper.LocalizeText(message), MapPeriodType(periodType), format ?? "dd.MM.yyyy");
        // A null period from the dialog is passed back as null rather than as an empty
        // UiPeriodData.
        if (period == null)
            return null;

        return new UiPeriodData
        {
            StartDateTime = period.StartDateTime,
            EndDateTime = period.EndDateTime,
            PeriodType = MapPeriodType(period.PeriodType)
        };
    }

    public int SelectFromTable(string message, IList<Field> fields, IList<KDataRow> rows, int startIndex = 0, object owner = null)
        => ActionDialogs.SelectFromTable(LocalHelper.LocalizeText(message), fields, rows, startIndex);

    /// <summary>
    /// A selector that is not an ISelector reaches ActionDialogs as null, because the as cast
    /// yields null.
    /// </summary>
    public void SelectDictionary(string dictName, string formName, int startCode, int ownerCode, System.Func<DictionaryObject[], bool> selected, FormContext sourceContext = null, IEnumerable<DictionaryListFilterField> filter = null, bool useGrouping = true, string message = null, object selector = null, bool autoSelect = true)
        => ActionDialogs.SelectDictionary(dictName, formName, startCode, ownerCode, selected, sourceContext, filter, useGrouping, message, selector as Prisanix.UI.WinForms.GridView.ISelector, autoSelect);

    public void SelectDictionaryNoModal(string dictName, string formName, int startCode, int ownerCode, object owner, System.Func<DictionaryObject[], bool> selected, FormContext sourceContext = null, IEnumerable<DictionaryListFilterField> filter = null, string message = null, bool useGrouping = true)
        => ActionDialogs.SelectDictionaryNoModal(dictName, formName, startCode, ownerCode, owner as Form, selected, sourceContext, filter, message, useGrouping);

    /// <summary>
    /// The cast works by numeric value, so UiPeriodType and EnterPeriodActionMetadata.PeriodType
    /// must keep the same numbers for the same meanings; the reverse overload below relies on the
    /// same rule.
    /// </summary>
    private static EnterPeriodActionMetadata.PeriodType MapPeriodType(UiPeriodType periodType)
        => (EnterPeriodActionMetadata.PeriodType)(int)periodType;

    private static UiPeriodType MapPeriodType(EnterPeriodActionMetadata.PeriodType periodType)
        => (UiPeriodType)(int)periodType;

    /// <summary>
    /// Ok and any value not listed fall through to a plain OK button.
    /// </summary>
    private static MessageBoxButtons MapButtons(UiDialogButtons buttons) =>
        buttons switch
        {
            UiDialogButtons.YesNo => MessageBoxButtons.YesNo,
            UiDialogButtons.YesNoCancel => MessageBoxButtons.YesNoCancel,
            UiDialogButtons.RetryCancel => MessageBoxButtons.RetryCancel,
            UiDialogButtons.AbortRetryIgnore => MessageBoxButtons.AbortRetryIgnore,
            _ => MessageBoxButtons.OK
        };

    /// <summary>
    /// An explicit icon always wins; only Default, or any value not listed, falls through to an
    /// icon chosen from the buttons.
    /// </summary>
    private static MessageBoxIcon MapIcon(UiDialogButtons buttons, UiMessageIcon icon)
    {
        switch (icon)
        {
            case UiMessageIcon.Information:
                return MessageBoxIcon.Information;
            case UiMessageIcon.Warning:
                return MessageBoxIcon.Warning;
            case UiMessageIcon.Error:
                return MessageBoxIcon.Error;
            case UiMessageIcon.Question:
                return MessageBoxIcon.Question;
        }

        // For example, Confirm passes YesNo with Default and gets Warning, Alert passes Ok with
        // Default and gets Information, and RetryCancel with Default gets Error.
        return buttons switch
        {
            UiDialogButtons.YesNo or UiDialogButtons.YesNoCancel or UiDialogButtons.AbortRetryIgnore => MessageBoxIcon.Warning,
            UiDialogButtons.RetryCancel => MessageBoxIcon.Error,
            _ => MessageBoxIcon.Information
        };
    }

    /// <summary>
    /// Any WinForms result not listed, such as None, comes back as UiDialogResult.None.
    /// </summary>
    private static UiDialogResult MapResult(DialogResult result) =>
        result switch
        {
            DialogResult.OK => UiDialogResult.Ok,
            DialogResult.Yes => UiDialogResult.Yes,
            DialogResult.No => UiDialogResult.No,
            DialogResult.Cancel => UiDialogResult.Cancel,
            DialogResult.Retry => UiDialogResult.Retry,
            DialogResult.Abort => UiDialogResult.Abort,
            DialogResult.Ignore => UiDialogResult.Ignore,
            _ => UiDialogResult.None
        };
}
