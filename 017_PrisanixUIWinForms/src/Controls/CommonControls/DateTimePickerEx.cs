/*
 * A date input that shows either a DateTimePicker for a fixed date or a drop-down list of relative
 * date rules (now, today, end of today, yesterday and the end of yesterday). IsAutoReportPreview
 * switches between them. The rules are built once in the constructor with localized names and
 * bound as the combo box's data source. A change in either child raises this control's
 * ValueChanged.
 */
using System;

using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.GridView;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    public class DateTimePickerEx : UserControl
    {
        private System.ComponentModel.IContainer components;
        private DateTimePicker _dateTimePicker;
        private ComboBox _comboBox;

        public DateTimePickerEx()
        {
            InitializeComponent();
            
            _rules.AddRange(new[]
            {
                new DateRule { Type = DateForGenerate.Now, Name = LocalHelper.GetLocalString("#Dates/Now") },
                new DateRule { Type = DateForGenerate.Today, Name = LocalHelper.GetLocalString("#Dates/Today") },
                new DateRule { Type = DateForGenerate.EndOfToday, Name = LocalHelper.GetLocalString("#Dates/EndOfToday") },
                new DateRule { Type = DateForGenerate.YestarDay, Name = LocalHelper.GetLocalString("#Dates/Yesterday") },
                new DateRule { Type = DateForGenerate.EndOfYestarDay, Name = LocalHelper.GetLocalString("#Dates/EndOfYesterday") },
            });

            // DisplayMember is set before DataSource so the items show their Name as soon as they
            // are bound.
            _comboBox.DisplayMember = "Name";
            _comboBox.DataSource = _rules;

            _dateTimePicker.ValueChanged += ((s, e) => ValueChanged?.Invoke(this, e));
            _comboBox.SelectedIndexChanged += ((s, e) => ValueChanged?.Invoke(this, e));
        }
        public event EventHandler ValueChanged;

        public DateTime DateTimeValue
        {
            get => _dateTimePicker.Value;
            set => _dateTimePicker.Value = value;
        }
        public DateForGenerate DateForGenerateValue
        {
            // Requires a selected rule, because the cast result is dereferenced directly.
            get => ((DateRule)_comboBox.SelectedItem).Type;
            // A type that has no rule passes null to SelectedItem.
            set => _comboBox.SelectedItem = _rules.FirstOrDefault(r => r.Type == value);
        }
        /// <summary>
        /// Setting this switches the picker to custom format. The getter returns CustomFormat
        /// whatever format is active.
        /// </summary>
        public string Format
        {
            get => _dateTimePicker.CustomFormat;
            set
            {
                _dateTimePicker.Format = DateTimePickerFormat.Custom;
                _dateTimePicker.CustomFormat = value;
            }
        }
        public bool ShowUpDown
        {
            get => _dateTimePicker.ShowUpDown;
            set => _dateTimePicker.ShowUpDown = value;
        }

        /// <summary>
        /// The two children are mutually exclusive: true shows only the rule list, and false shows
        /// only the picker.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public bool IsAutoReportPreview
        {
            get => _comboBox.Visible;
            set
            {
                _comboBox.Visible = value;
                _dateTimePicker.Visible = !value;
            }
        }

        /// <summary>
        /// Правило с датой
        /// </summary>
        public class DateRule
        {
            public string Name { get; set; }
            public DateForGenerate Type { get; set; }
        }

        /// <summary>
        /// The field initializer runs before the constructor body, so the list exists when AddRange
        /// fills it.
        /// </summary>
        List<DateRule> _rules = new List<DateRule>();

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose( disposing );
        }

        /// <summary>
        /// Both children dock to the top. The picker is added last, so it docks first and sits
        /// above the combo box.
        /// </summary>
        private void InitializeComponent()
        {
            _dateTimePicker = new DateTimePicker();
            _comboBox = new ComboBox();
            SuspendLayout();
            // 
            // _dateTimePicker
            // 
            _dateTimePicker.Dock = DockStyle.Top;
            _dateTimePicker.Location = new Point(0, 0);
            _dateTimePicker.Name = "_dateTimePicker";
            _dateTimePicker.Size = new Size(150, 20);
            _dateTimePicker.TabIndex = 0;
            // 
            // _comboBox
            // 
            _comboBox.Dock = DockStyle.Top;
            _comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _comboBox.FormattingEnabled = true;
            _comboBox.Location = new Point(0, 20);
            _comboBox.Name = "_comboBox";
            _comboBox.Size = new Size(150, 21);
            _comboBox.TabIndex = 1;
            // 
            // DateTimePickerEx
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(_comboBox);
            Controls.Add(_dateTimePicker);
            Name = "DateTimePickerEx";
            Size = new Size(150, 42);
            ResumeLayout(false);
        }
    }
}
