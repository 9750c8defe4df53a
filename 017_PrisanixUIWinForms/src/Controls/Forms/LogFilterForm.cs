/*
 * Shows event log records for a date range, one log type or all types, and optional key words. The
 * records can be narrowed to one object by its code and by the name of the metadata object whose
 * table is ObjectTableName. The filter starts at the last seven days and all types. RefreshRecords
 * runs on Load and on every Find click: it asks the context's log for the matching records and
 * rebuilds the list, keeping each LogRecord in its row's Tag, which Records reads back. SetFilter
 * only sets the controls; the list changes on the next load or Find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Log;
using Prisanix.Metadata;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// The event log, optionally of one object (code and table name): the records of a period,
    /// of one type or all, whose text holds the key words, read from the context's log.
    /// </summary>
    public class LogFilterForm : BaseForm
    {
        private readonly DateTimePicker _startPicker = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110 };
        private readonly DateTimePicker _endPicker = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110 };
        private readonly ComboBox _typeComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        private readonly TextBox _keywordsTextBox = new TextBox { Width = 160 };
        private readonly Button _findButton = new Button { AutoSize = true };
        private readonly ListView _records = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

        public LogFilterForm(string code, string objectTableName)
        {
            Code = code;
            ObjectTableName = objectTableName;

            Text = LocalHelper.GetLocalString("#EventLog");
            // Default period: from seven days before today through today; on a day D, start is D-7
            // and end is D.
            _startPicker.Value = DateTime.Today.AddDays(-7);
            _endPicker.Value = DateTime.Today;
            // Index 0 holds the localized "all" string, not a LogType value. RefreshRecords and
            // SetFilter tell the two apart by type.
            _typeComboBox.Items.Add(LocalHelper.GetLocalString("#All"));
            foreach (LogType type in Enum.GetValues(typeof(LogType)))
                _typeComboBox.Items.Add(type);
            _typeComboBox.SelectedIndex = 0;
            _findButton.Text = LocalHelper.GetLocalString("#Find");
            _findButton.Click += (s, e) => RefreshRecords();
            foreach (string column in new[] { "#EventLog/Date", "#EventLog/Type", "#EventLog/User", "#EventLog/Source", "#EventLog/Message" })
                _records.Columns.Add(LocalHelper.GetLocalString(column), 150);

            var filterPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
            filterPanel.Controls.AddRange(new Control[] { _startPicker, _endPicker, _typeComboBox, _keywordsTextBox, _findButton });
            Content.Controls.Add(_records);
            Content.Controls.Add(filterPanel);
            Load += (s, e) => RefreshRecords();
        }

        public string Code { get; }

        public string ObjectTableName { get; }

        public KAppContext AppContext { get; set; }

        /// <summary>The filter: period, type (null for all) and key words.</summary>
        public void SetFilter(DateTime start, DateTime end, LogType? type, string keywords)
        {
            _startPicker.Value = start;
            _endPicker.Value = end;
            // A null type selects the "all" entry at index 0.
            _typeComboBox.SelectedItem = type.HasValue ? (object)type.Value : _typeComboBox.Items[0];
            _keywordsTextBox.Text = keywords;
        }

        /// <summary>The records shown.</summary>
        public IEnumerable<LogRecord> Records => _records.Items.Cast<ListViewItem>().Select(i => (LogRecord)i.Tag);

        /// <summary>The log names an object by its metadata's name: the one whose table is ObjectTableName.</summary>
        private string ObjectName()
        {
            if (string.IsNullOrEmpty(ObjectTableName))
                return null;
            // Falls back to the global context when AppContext is null. Constants are searched
            // first, then dictionaries, then documents. Null entries are skipped and table names
            // are compared case-insensitively; with no match the result is null.
            var metadata = (AppContext ?? KApp.Context).Metadata;
            return new BaseMetadata[] { metadata.Constants }.Concat(metadata.Dictionaries).Concat(metadata.Documents)
                .FirstOrDefault(m => m != null && string.Equals(m.TableName, ObjectTableName, StringComparison.OrdinalIgnoreCase))?.ObjectName;
        }

        private void RefreshRecords()
        {
            // An "all" choice is sent as the full list of LogType values, not as an empty filter.
            var types = _typeComboBox.SelectedItem is LogType type ? new List<LogType> { type } : Enum.GetValues(typeof(LogType)).Cast<LogType>().ToList();
            // The end bound is midnight after the chosen end day: an end of the 3rd passes the 4th
            // at 00:00, so records made on the 3rd fall before it. Blank key words are passed as
            // null.
            var records = (AppContext ?? KApp.Context).Log.LoadLogRecords(_startPicker.Value.Date, _endPicker.Value.Date.AddDays(1), types, null,
                string.IsNullOrWhiteSpace(_keywordsTextBox.Text) ? null : _keywordsTextBox.Text, Code, ObjectName(), null);
            // BeginUpdate and EndUpdate stop the list from repainting for every row that is added.
            _records.BeginUpdate();
            _records.Items.Clear();
            foreach (LogRecord record in records)
                _records.Items.Add(new ListViewItem(new[] { record.DateTime.ToString(), record.Type.ToString(), record.UserName, record.Source, record.Message }) { Tag = record });
            _records.EndUpdate();
        }
    }
}
