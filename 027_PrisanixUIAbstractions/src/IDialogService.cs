using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;

namespace Prisanix.UI.Abstractions;

/// <summary>
/// Modal dialogs / input prompts. Owner is typed <see cref="object"/> to keep this
/// interface independent of any UI toolkit.
/// </summary>
public interface IDialogService
{
    void Alert(string message, string? title = null);
    void ShowError(string message, string? title = null, object? owner = null);
    void Warn(string message, string? title = null, object? owner = null);
    /// <summary>
    /// Returns true only when the user confirms; closing the dialog counts as a refusal.
    /// </summary>
    bool Confirm(string message, string? title = null, object? owner = null);

    /// <summary>Shows a modal message with explicit buttons and icon.</summary>
    UiDialogResult Show(string message, string title, UiDialogButtons buttons, UiMessageIcon icon = UiMessageIcon.Default, object? owner = null);

    /// <summary>
    /// Returns null when the prompt is cancelled; isPassword asks for masked input.
    /// </summary>
    string? EnterString(string message, string? startValue = null, int maxLength = 65535, bool isPassword = false, object? owner = null);
    /// <summary>
    /// scale sets the number of decimal digits accepted, 2 by default; null means cancelled.
    /// </summary>
    decimal? EnterDigit(string message, decimal startValue = 0m, int scale = 2, object? owner = null);
    System.DateTime? EnterDateTime(string message, System.DateTime? startValue = null, string? format = null, object? owner = null);
    UiPeriodData EnterPeriod(string message, UiPeriodType periodType = UiPeriodType.Today, string? format = null, object? owner = null);
    /// <summary>
    /// Returns the chosen row index in rows; startIndex sets the row selected first.
    /// </summary>
    int SelectFromTable(string message, IList<Field> fields, IList<KDataRow> rows, int startIndex = 0, object? owner = null);
    /// <summary>
    /// selected receives the chosen objects and decides via its bool result whether the selection
    /// is accepted.
    /// </summary>
    void SelectDictionary(string dictName, string formName, int startCode, int ownerCode, System.Func<DictionaryObject[], bool>? selected, FormContext? sourceContext = null, IEnumerable<DictionaryListFilterField>? filter = null, bool useGrouping = true, string? message = null, object? selector = null, bool autoSelect = true);
    /// <summary>
    /// Non-modal variant: owner is required, and selected is called later instead of before
    /// returning.
    /// </summary>
    void SelectDictionaryNoModal(string dictName, string formName, int startCode, int ownerCode, object owner, System.Func<DictionaryObject[], bool>? selected, FormContext? sourceContext = null, IEnumerable<DictionaryListFilterField>? filter = null, string? message = null, bool useGrouping = true);
}

/// <summary>Which buttons a modal message shows.</summary>
public enum UiDialogButtons
{
    Ok,
    YesNo,
    YesNoCancel,
    RetryCancel,
    AbortRetryIgnore,
}

/// <summary>Which button the user chose on a modal message.</summary>
public enum UiDialogResult
{
    /// <summary>
    /// None stands for a dialog closed without a button choice.
    /// </summary>
    None,
    Ok,
    Yes,
    No,
    Cancel,
    Retry,
    Abort,
    Ignore,
}

/// <summary>Icon shown on a modal message.</summary>
public enum UiMessageIcon
{
    Default,
    Information,
    Warning,
    Error,
    Question,
}

/// <summary>Which presets the period picker offers.</summary>
public enum UiPeriodType
{
    /// <summary>
    /// Today is the default preset of EnterPeriod; Custom lets the user enter arbitrary bounds.
    /// </summary>
    Today,
    Week,
    Yesterday,
    CurrentMonth,
    PreviousMonth,
    CurrentQuarter,
    CurrentYear,
    PreviousYear,
    Custom,
}
