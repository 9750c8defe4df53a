using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Prisanix.Objects;

// Declared in Prisanix.UI.Avalonia, so every view of this library finds it before the toolkit-neutral
// (synchronous) Prisanix.UI.Abstractions.IDialogService of the WinForms side.
namespace Prisanix.UI.Avalonia
{
    /// <summary>
    /// The Avalonia screens' modal dialogs, each awaited on the UI thread. AvaloniaDialogService
    /// shows them over its owner window.
    /// </summary>
    public interface IDialogService
    {
        Window Owner { get; }

        Task ShowErrorAsync(string message, string title = null);

        Task ShowInfoAsync(string message, string title = null);

        Task<bool> ConfirmAsync(string message, string title = null);

        Task<UiDialogResult> ShowAsync(string message, string title, UiDialogButtons buttons);

        Task<decimal?> EnterDigitAsync(string message, decimal startValue = 0, int scale = 2);

        Task<string> EnterStringAsync(string message, string startValue = null, int maxLength = 65535, bool isPassword = false);

        Task<DateTime?> EnterDateTimeAsync(string message, DateTime startValue, string format = null);

        Task<UiPeriodData> EnterPeriodAsync(string message, UiPeriodType periodType = UiPeriodType.Custom, string format = null);

        Task<int> SelectFromTableAsync(string title, IReadOnlyList<Dialogs.SelectFromTableColumn> columns, IReadOnlyList<object> rows, int startIndex = 0);

        Task<DictionaryObject> SelectDictionaryAsync(string dictionaryName, string formName = null, int startCode = 0, int ownerCode = 0,
            IEnumerable<DictionaryListFilterField> filter = null, bool useGrouping = true);
    }
}
