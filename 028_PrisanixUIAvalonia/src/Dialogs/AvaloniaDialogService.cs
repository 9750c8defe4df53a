/*
 * Implements IDialogService by forwarding each call, with its arguments unchanged, to static
 * Avalonia dialog helpers, and always passes the one owner window given to the constructor.
 * Messages go to AvaloniaDialogs, entry prompts to EnterActionDialogs, table picking to
 * SelectFromTableWindow and dictionary picking to AvaloniaDictionaryUtils.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.Objects;

namespace Prisanix.UI.Avalonia.Dialogs
{
    /// <summary>
    /// Диалоги Avalonia (IDialogService).
    /// </summary>
    public sealed class AvaloniaDialogService : IDialogService
    {
        private readonly Window _owner;

        public AvaloniaDialogService(Window owner)
        {
            // A null owner fails here, at construction, so no forwarded call ever runs without a
            // parent window.
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        }

        public Window Owner => _owner;

        public Task ShowErrorAsync(string message, string title = null)
        {
            return AvaloniaDialogs.ShowErrorAsync(_owner, message, title);
        }

        public Task ShowInfoAsync(string message, string title = null)
        {
            return AvaloniaDialogs.ShowInfoAsync(_owner, message, title);
        }

        public Task<bool> ConfirmAsync(string message, string title = null)
        {
            return AvaloniaDialogs.ConfirmAsync(_owner, message, title);
        }

        public Task<UiDialogResult> ShowAsync(string message, string title, UiDialogButtons buttons)
        {
            return AvaloniaDialogs.ShowAsync(_owner, message, title, buttons);
        }

        /// <summary>
        /// The defaults, a start value of 0 and 2 digits of scale, reach the helper unchanged.
        /// </summary>
        public Task<decimal?> EnterDigitAsync(string message, decimal startValue = 0, int scale = 2)
        {
            return EnterActionDialogs.EnterDigitAsync(_owner, message, startValue, scale);
        }

        /// <summary>
        /// Unless the caller limits it, input may be up to 65535 characters long.
        /// </summary>
        public Task<string> EnterStringAsync(
            string message,
            string startValue = null,
            int maxLength = 65535,
            bool isPassword = false)
        {
            return EnterActionDialogs.EnterStringAsync(_owner, message, startValue, maxLength, isPassword);
        }

        public Task<DateTime?> EnterDateTimeAsync(string message, DateTime startValue, string format = null)
        {
            return EnterActionDialogs.EnterDateTimeAsync(_owner, message, startValue, format);
        }

        public Task<UiPeriodData> EnterPeriodAsync(
            string message,
            UiPeriodType periodType = UiPeriodType.Custom,
            string format = null)
        {
            return EnterActionDialogs.EnterPeriodAsync(_owner, message, periodType, format);
        }

        /// <summary>
        /// The int result and startIndex, default 0, are passed straight through; this class gives
        /// them no meaning of its own.
        /// </summary>
        public Task<int> SelectFromTableAsync(
            string title,
            IReadOnlyList<SelectFromTableColumn> columns,
            IReadOnlyList<object> rows,
            int startIndex = 0)
        {
            return SelectFromTableWindow.ShowAsync(_owner, title, columns, rows, startIndex);
        }

        public Task<DictionaryObject> SelectDictionaryAsync(
            string dictionaryName,
            string formName = null,
            int startCode = 0,
            int ownerCode = 0,
            IEnumerable<DictionaryListFilterField> filter = null,
            bool useGrouping = true)
        {
            // Unlike the other members, this one also hands the service itself to the helper,
            // together with the owner and the filter and grouping options.
            return AvaloniaDictionaryUtils.SelectDictionaryAsync(
                _owner, dictionaryName, formName, startCode, ownerCode, filter, useGrouping, this);
        }
    }
}
