/*
 * Gives the form actions blocking input dialogs. Simple values go through ShowInput, which wraps
 * one editor control in a built form, while periods, table rows and dictionary elements use
 * dedicated forms. Every modal dialog is owned by the top modal window, or the main form when none
 * is open. Dictionary selection builds the list form from metadata in CreateSelectForm, finds its
 * DictionaryList and hooks its Selected event to the caller's callback. The modal and non-modal
 * variants differ only in how the form is shown and disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Dialogs
{
    /// <summary>
    /// The modal input dialogs of the form actions: a string, a number, a date, a period, a row of
    /// a table and elements of a dictionary. Each returns null (or -1) when cancelled.
    /// </summary>
    public static class ActionDialogs
    {
        public class EnteredPeriod
        {
            public DateTime StartDateTime { get; set; }
            public DateTime EndDateTime { get; set; }
            public EnterPeriodActionMetadata.PeriodType PeriodType { get; set; }
        }

        /// <summary>
        /// Read anew on each call, so the owner is whatever GetTopModal returns when the dialog
        /// opens, with ControlsHelper.MainForm used when that is null.
        /// </summary>
        private static IWin32Window Owner => CommonWindowsManager.GetTopModal() ?? ControlsHelper.MainForm;

        /// <summary>
        /// A small dialog with the message above the editor and OK and Cancel below it.
        /// </summary>
        private static bool ShowInput(string message, Control editor)
        {
            using (var form = new Form
            {
                Text = Application.ProductName,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ClientSize = new Size(360, 110)
            })
            {
                form.Controls.Add(new Label { Text = message, Location = new Point(12, 9), Size = new Size(336, 30) });
                editor.Location = new Point(12, 42);
                editor.Width = 336;
                form.Controls.Add(editor);
                var okButton = new Button { Text = LocalHelper.GetLocalString("#OK"), DialogResult = DialogResult.OK, Location = new Point(192, 76) };
                var cancelButton = new Button { Text = LocalHelper.GetLocalString("#Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(273, 76) };
                form.Controls.Add(okButton);
                form.Controls.Add(cancelButton);
                // Enter accepts and Esc cancels; closing the window any other way gives Cancel, so
                // only the OK button makes ShowInput return true.
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;
                // Focus moves to the editor once the form is shown, so typing starts there rather
                // than on a button.
                form.Shown += (s, e) => editor.Select();
                return form.ShowDialog(Owner) == DialogResult.OK;
            }
        }

        public static string EnterString(string message, string startValue, int maxLength, bool isPassword)
        {
            var textBox = new TextBox { Text = startValue, MaxLength = maxLength, UseSystemPasswordChar = isPassword };
            // Null marks a cancel; OK with an empty box returns an empty string.
            return ShowInput(message, textBox) ? textBox.Text : null;
        }

        public static decimal? EnterDigit(string message, decimal startValue, int scale)
        {
            // Minimum and Maximum come before Value in the initializer because NumericUpDown
            // throws when Value lies outside its range; a negative scale becomes 0 decimal places.
            var numeric = new NumericUpDown
            {
                DecimalPlaces = Math.Max(0, scale),
                Minimum = decimal.MinValue,
                Maximum = decimal.MaxValue,
                Value = startValue,
                TextAlign = HorizontalAlignment.Right
            };
            // The typed text is read itself: Mono's box drops the first edit when formatting left its text as it was (scale 0).
            if (!ShowInput(message, numeric))
                return null;
            // The text is parsed with the current culture and rounded to the shown decimals, so
            // with scale 2 a typed 3.456 gives 3.46; text that does not parse falls back to the
            // control's Value.
            return decimal.TryParse(numeric.Text, out var typed) ? Math.Round(typed, numeric.DecimalPlaces) : numeric.Value;
        }

        public static DateTime? EnterDateTime(string message, DateTime startValue, string format)
        {
            // startValue must lie within the picker's MinDate to MaxDate range, or setting Value
            // throws.
            var picker = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = format, Value = startValue };
            return ShowInput(message, picker) ? picker.Value : (DateTime?)null;
        }

        public static EnteredPeriod EnterPeriod(string message, EnterPeriodActionMetadata.PeriodType periodType, string format)
        {
            using (var form = new JournalPeriodForm())
            {
                form.Message = message;
                form.Format = format;
                form.PeriodType = periodType;
                if (form.ShowDialog(Owner) != DialogResult.OK)
                    return null;
                // PeriodType is read back from the form, not taken from the argument.
                return new EnteredPeriod { StartDateTime = form.StartDateTime, EndDateTime = form.EndDateTime, PeriodType = form.PeriodType };
            }
        }

        public static int SelectFromTable(string message, IList<Field> fields, IList<KDataRow> rows, int startIndex)
        {
            using (var form = new SelectFromTableForm())
            {
                form.Message = message;
                form.Fields = fields;
                form.Rows = rows;
                form.SelectedIndex = startIndex;
                // -1 marks a cancel; otherwise the form's SelectedIndex is returned.
                return form.ShowDialog(Owner) == DialogResult.OK ? form.SelectedIndex : -1;
            }
        }

        /// <summary>
        /// Opens the dictionary's list form (the named one, else the one named as the dictionary)
        /// for selection. The form stays open while selected returns true.
        /// </summary>
        public static void SelectDictionary(string dictName, string formName, int startCode, int ownerCode, Func<DictionaryObject[], bool> selected,
            FormContext sourceContext = null, IEnumerable<DictionaryListFilterField> filter = null, bool useGrouping = true, string message = null,
            GridView.ISelector selector = null, bool autoSelect = true)
        {
            // When no list form can be built, the call returns without showing anything or calling
            // selected.
            Form form = CreateSelectForm(dictName, formName, startCode, selected, filter, useGrouping, message, selector, autoSelect);
            if (form == null)
                return;
            // ShowDialog blocks until the list closes, and the using block then disposes the form.
            using (form)
                form.ShowDialog(Owner);
        }

        /// <summary>
        /// The same selection where each element picked must also pass the status and type filters.
        /// </summary>
        public static void SelectDictionary(string dictName, string formName, DictionaryStatusFilter status, DictionaryTypeFilter type, Func<DictionaryObject[], bool> selected)
        {
            // The conditional binds looser than ||, so null items, or items that all pass
            // CheckDictionarySelect, go to selected. If any item fails, selected is not called and
            // true keeps the form open. Picking two elements where one fails the status filter
            // therefore leaves the list open.
            SelectDictionary(dictName, formName, 0, 0,
                items => items == null || items.All(i => DictionaryUtils.CheckDictionarySelect(status, type, i)) ? selected(items) : true);
        }

        public static void SelectDictionaryNoModal(string dictName, string formName, int startCode, int ownerCode, Form owner, Func<DictionaryObject[], bool> selected,
            FormContext sourceContext = null, IEnumerable<DictionaryListFilterField> filter = null, string message = null, bool useGrouping = true)
        {
            Form form = CreateSelectForm(dictName, formName, startCode, selected, filter, useGrouping, message, null, true);
            if (form == null)
                return;
            // Show returns at once, so the form disposes itself on close instead of through a
            // using block.
            form.FormClosed += (s, e) => form.Dispose();
            form.Show(owner);
        }

        private static Form CreateSelectForm(string dictName, string formName, int startCode, Func<DictionaryObject[], bool> selected,
            IEnumerable<DictionaryListFilterField> filter, bool useGrouping, string message, GridView.ISelector selector, bool autoSelect)
        {
            // An empty formName falls back to a list form named like the dictionary.
            string listFormName = string.IsNullOrEmpty(formName) ? dictName : formName;
            // A form matching both the dictionary and the name is preferred; otherwise the first
            // list form of that dictionary is taken.
            var metadata = KApp.Context.Metadata.Forms.OfType<DictionaryListFormMetadata>()
                .FirstOrDefault(f => f.DictionaryName == dictName && f.Name == listFormName)
                ?? KApp.Context.Metadata.Forms.OfType<DictionaryListFormMetadata>().FirstOrDefault(f => f.DictionaryName == dictName);
            if (metadata == null)
                return null;
            // A build result that is not a Form, or a form without a DictionaryList, gives null;
            // the latter is disposed first because no caller receives it.
            var form = UiWinFormsBuider.BuildForm(metadata) as Form;
            if (form == null)
                return null;
            var list = FindList(form);
            if (list == null)
            {
                form.Dispose();
                return null;
            }

            if (!string.IsNullOrEmpty(message))
                form.Text = message;
            list.ForSelect = true;
            list.AutoSelect = autoSelect;
            list.UseGrouping = useGrouping;
            // A start code of 0 is passed as null, so the list gets no start code.
            list.StartCode = startCode == 0 ? (int?)null : startCode;
            // The filter and the selector replace the list's own only when they are given.
            if (filter != null)
                list.CustomFilter = filter;
            if (selector != null)
                list.Selector = selector;
            list.Selected += items =>
            {
                // A false return from the callback ends the selection by closing the form with OK;
                // true leaves it open for further picks.
                if (!selected(items))
                {
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                }
            };
            return form;
        }

        private static DictionaryList FindList(Control parent)
        {
            // Searches depth-first in Controls order, testing each child before its descendants,
            // and returns the first DictionaryList found.
            foreach (Control control in parent.Controls)
            {
                if (control is DictionaryList list)
                    return list;
                var found = FindList(control);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
