/*
 * Shows the right input control for a FilterConditionRow's value and writes user edits back to the
 * row's Value. Whenever the DataContext changes, the editor unsubscribes from the old row and
 * subscribes to the new one. It then builds one control, chosen from the field's author flag and
 * type, whose change handler stores the input and parses it where the control yields text. The
 * row's ValueEnabled drives the control's IsEnabled. The control is built only on a DataContext
 * change, so a Value set elsewhere is not shown until the row is rebound.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Avalonia.Controls.Dictionary;

namespace Prisanix.UI.Avalonia.Filters
{
    public sealed class FilterValueEditor : ContentControl
    {
        private FilterConditionRow _row;
        /// <summary>
        /// True while a control is being built, so any handler that fires during that span leaves
        /// the row's Value untouched.
        /// </summary>
        private bool _suppress;

        public FilterValueEditor()
        {
            DataContextChanged += (_, __) => Rebuild();
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
        }

        private void Rebuild()
        {
            if (_row != null)
            {
                // Detaching from the previous row keeps a stale row from toggling this editor
                // after it is rebound.
                _row.PropertyChanged -= OnRowPropertyChanged;
            }

            _row = DataContext as FilterConditionRow;
            if (_row == null)
            {
                Content = null;
                return;
            }

            _row.PropertyChanged += OnRowPropertyChanged;
            BuildEditor();
        }

        private void OnRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Operation is watched as well as ValueEnabled. Both re-read ValueEnabled, which the
            // row recomputes on each operation change.
            if (e.PropertyName == nameof(FilterConditionRow.ValueEnabled) || e.PropertyName == nameof(FilterConditionRow.Operation))
            {
                ApplyEnabled();
            }
        }

        private void BuildEditor()
        {
            _suppress = true;
            try
            {
                // Author fields get the user combo before the type is checked. The early return
                // still passes through finally, which clears _suppress and applies the enabled
                // state.
                if (_row.IsAuthor)
                {
                    Content = CreateLookupCombo(_row.AuthorItems);
                    return;
                }

                switch (_row.Type)
                {
                    case FieldTypeId.Boolean:
                        Content = CreateCheckBox();
                        break;

                    case FieldTypeId.DateTime:
                        Content = CreateDatePicker();
                        break;

                    case FieldTypeId.Domain:
                        Content = CreateLookupCombo(_row.DomainItems);
                        break;

                    case FieldTypeId.LinkToDictionary:
                        Content = CreateDictionarySelector();
                        break;

                    default:
                        Content = CreateTextBox();
                        break;
                }
            }
            finally
            {
                _suppress = false;
                ApplyEnabled();
            }
        }

        private void ApplyEnabled()
        {
            if (Content is Control control)
                control.IsEnabled = _row?.ValueEnabled ?? true;
        }

        private Control CreateTextBox()
        {
            var box = new TextBox
            {
                Text = FormatText(_row.Value),
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            // Value is updated on focus loss and on every key release, so the row tracks typing
            // without waiting for the box to lose focus.
            box.LostFocus += (_, __) =>
            {
                if (_suppress || _row == null)
                    return;

                _row.Value = ParseText(box.Text, _row.Type);
            };

            box.KeyUp += (_, __) =>
            {
                if (_suppress || _row == null)
                    return;

                _row.Value = ParseText(box.Text, _row.Type);
            };

            return box;
        }

        private Control CreateCheckBox()
        {
            var check = new CheckBox
            {
                IsChecked = Prisanix.Database.DataConverter.ToBoolean(_row.Value),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            check.IsCheckedChanged += (_, __) =>
            {
                if (_suppress || _row == null)
                    return;

                // An indeterminate check box state is stored as false.
                _row.Value = check.IsChecked ?? false;
            };

            return check;
        }

        private Control CreateDatePicker()
        {
            DateTimeOffset? current = null;

            // A DateTime is used as-is. Other values go through DataConverter.ToDateTime, and a
            // value it cannot convert shows an empty picker.
            if (_row.Value is DateTime dt)
                current = new DateTimeOffset(dt);
            else if (_row.Value != null)
            {
                try { current = new DateTimeOffset(Prisanix.Database.DataConverter.ToDateTime(_row.Value)); }
                catch { current = null; }
            }

            var picker = new CalendarDatePicker
            {
                SelectedDate = current?.DateTime,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            picker.SelectedDateChanged += (_, __) =>
            {
                if (_suppress || _row == null)
                    return;

                // Clearing the picker stores null; otherwise the selected DateTime is stored.
                _row.Value = picker.SelectedDate;
            };

            return picker;
        }

        private Control CreateLookupCombo(IReadOnlyList<FilterLookupItem> items)
        {
            var combo = new ComboBox
            {
                ItemsSource = items,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                SelectedItem = FindLookup(items, _row.Value)
            };

            combo.SelectionChanged += (_, __) =>
            {
                if (_suppress || _row == null)
                    return;

                // The selected item's Code, not its label, becomes the value, and no selection
                // stores null.
                if (combo.SelectedItem is FilterLookupItem item)
                    _row.Value = item.Code;
                else
                    _row.Value = null;
            };

            return combo;
        }

        private Control CreateDictionarySelector()
        {
            var selector = new DictionarySingleSelector(_row.ObjectName)
            {
                ShowOpenButton = false,
                ShowClearButton = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                MinHeight = 28
            };

            try
            {
                // A value that DataConverter.ToInt32 cannot convert starts the selector at code 0.
                selector.SelectedCode = Prisanix.Database.DataConverter.ToInt32(_row.Value);
            }
            catch
            {
                selector.SelectedCode = 0;
            }

            selector.SelectedCodeChanged += (_, __) =>
            {
                if (_suppress || _row == null)
                    return;

                // Code 0 counts as no selection and is stored as null, the same 0 used above for
                // an unconvertible value.
                _row.Value = selector.SelectedCode == 0 ? (object)null : selector.SelectedCode;
            };

            return selector;
        }

        private static FilterLookupItem FindLookup(IReadOnlyList<FilterLookupItem> items, object value)
        {
            if (items == null || value == null)
                return null;

            foreach (var item in items)
            {
                // The text comparison lets codes of different boxed types still match. For
                // example, an int code 5 and a long value 5 differ under Equals, but both print
                // "5".
                if (object.Equals(item.Code, value))
                    return item;

                if (item.Code != null && value != null && item.Code.ToString() == value.ToString())
                    return item;
            }

            return null;
        }

        private static string FormatText(object value)
        {
            // DBNull is treated like null and shows an empty box.
            if (value == null || value == DBNull.Value)
                return string.Empty;

            return Convert.ToString(value) ?? string.Empty;
        }

        private static object ParseText(string text, FieldTypeId type)
        {
            // Blank or whitespace text clears the value to null.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // Int32 and Double text is converted through DataConverter, with Double becoming a
            // decimal. Guid text is trimmed and then parsed, and every other type keeps the raw
            // string.
            try
            {
                switch (type)
                {
                    case FieldTypeId.Int32:
                        return Prisanix.Database.DataConverter.ToInt32(text);
                    case FieldTypeId.Double:
                        return Prisanix.Database.DataConverter.ToDecimal(text);
                    case FieldTypeId.Guid:
                        return Guid.Parse(text.Trim());
                    default:
                        return text;
                }
            }
            catch
            {
                // A failed conversion keeps the raw text, so Value can hold a string for a numeric
                // field. For example, "abc" on a Guid field fails Guid.Parse and is stored as
                // "abc".
                return text;
            }
        }
    }
}
