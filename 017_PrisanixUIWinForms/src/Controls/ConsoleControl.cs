/*
 * A log panel that shows ConsoleMessage entries in a read-only grid with a side text box for the
 * selected message's details. WriteToConsole appends to the _messages list, which is the grid's
 * data source, then selects the new last row and refreshes the detail. Toolbar commands registered
 * with a CommandManager clear the list or save it as indented JSON. Both commands use ClearUpdate,
 * which depends on whether any messages exist. The hide button hides the whole control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.GridView;
using Newtonsoft.Json;

namespace Prisanix.UI.WinForms.Controls
{
    /// <summary>
    /// The grid has no header and three columns: a type icon, the time, and the message text.
    /// Selecting a row copies that message's Details into the right-hand text box.
    /// </summary>
    public class ConsoleControl : UserControl
    {
        #region Fields
        private System.ComponentModel.IContainer components;
        private CommandManager _commandManager;
        private ToolStrip _toolBar;
        private ToolStripButton _clearButton;
        private ToolStripButton _hideButton;
        private Prisanix.UI.WinForms.GridView.GridView _gridView;
        private TextBox _detailTextBox;
        private Splitter splitter1;
        private ToolStripButton _saveButton;
        /// <summary>
        /// Shared backing store; the grid reads it directly, so every change must be followed by
        /// RefreshStates.
        /// </summary>
        private readonly List<ConsoleMessage> _messages = new List<ConsoleMessage>();
        #endregion

        #region Constructor
        public ConsoleControl()
        {
            InitializeComponent();

            // Clear and SaveMessages share ClearUpdate as their condition, which is true only
            // while the list is non-empty.
            _commandManager.Commands.Add(new Command(ClearUpdate, Clear, _clearButton));
            _commandManager.Commands.Add(new Command(ClearUpdate, SaveMessages, _saveButton));

            this.LocalizeControl();

            _gridView.ShowHeader = false;
            ImageColumn column = new ImageColumn { Width = 40 };
            // The icon column gets its value from ImageColumnOnGetCustomData rather than from a
            // field.
            column.GetCustomData += ImageColumnOnGetCustomData;

            _gridView.Columns.Add(column);
            _gridView.Columns.Add(new DateTimeColumn
            {
                Width = 130,
                HeaderText = LocalHelper.GetLocalString("#Utils/Console/DateTime"),
                FieldName = nameof(ConsoleMessage.MessageDateTime)
            });
            _gridView.Columns.Add(new TextColumn
            {
                HeaderText = LocalHelper.GetLocalString("#Utils/Console/Message"),
                FieldName = nameof(ConsoleMessage.Message)
            });
            // The list instance is bound once; later adds and clears mutate it in place instead of
            // rebinding.
            _gridView.DataSource = _messages;
            
            _gridView.SelectedRowChanged += UpdateDetail;
        }
        #endregion

        #region Methods
        private void UpdateDetail(object sender, EventArgs e)
        {
            // Bounds check covers SelectedRow of -1 (no selection) and stale indices after Clear.
            if (_messages.Count > _gridView.SelectedRow && _gridView.SelectedRow >= 0)
            {
                ConsoleMessage message = _messages[_gridView.SelectedRow];
                _detailTextBox.Text = message.Details;
            }
        }

        /// <summary>
        /// Maps a message type to the text key "Info", "Warning" or "Error"; anything else,
        /// including non-messages, yields null.
        /// </summary>
        private object ImageColumnOnGetCustomData(object item)
        {
            if (item is ConsoleMessage message)
            {
                switch (message.Type)
                {
                    case MessageType.Info:
                        return "Info";
                    case MessageType.Warning:
                        return "Warning";
                    case MessageType.Error:
                        return "Error";
                }
            }
            return null;
        }

        internal void WriteToConsole(ConsoleMessage message)
        {
            // Messages arriving after disposal are dropped, so late writers do not touch disposed
            // controls.
            if (!IsDisposed)
            {
                _messages.Add(message);
                // Selecting the newest row makes the view follow the latest message; UpdateDetail
                // is called directly so the detail text matches it.
                _gridView.SelectedRow = _messages.Count - 1;
                _gridView.RefreshStates();
                UpdateDetail(this, EventArgs.Empty);
            }
        }

        private bool ClearUpdate()
        {
            return _messages.Count > 0;
        }
        
        private void Clear()
        {
            _messages.Clear();
            // The detail box is emptied too, since no row remains to describe.
            _detailTextBox.Text = "";
            _gridView.RefreshStates();
        }
        private void SaveMessages()
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                // Default name embeds the local time as year, day, month, hours, minutes, seconds
                // with invariant digits.
                sfd.FileName = $"PrisanixConsole-{DateTime.Now.ToString("yyyyddMMHHmmss", CultureInfo.InvariantCulture)}.json";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    // The whole message list is serialized as indented JSON, and File.WriteAllText
                    // overwrites any existing file at the chosen path.
                    string s = JsonConvert.SerializeObject(_messages, Formatting.Indented);
                    File.WriteAllText(sfd.FileName, s);
                }   
            }
            
        }

        private void HideButtonClick(object sender, EventArgs e)
        {
            // Hides this entire control, not just the toolbar; ShowHideButton controls whether the
            // button is offered.
            Hide();
        }

        public bool ShowHideButton
        {
            get { return _hideButton.Visible; }
            set { _hideButton.Visible = value; }
        }

        /// <summary>
        /// Переопределения метода Dispose
        /// </summary>
        /// <param name="disposing">
        ///     Значение указывающее что необходимо освободить все ресурсы, либо только некоторые
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The components container is the one handed to the CommandManager in
            // InitializeComponent, and it is disposed with this control.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Component Designer generated code
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            _toolBar = new ToolStrip();
            _clearButton = new ToolStripButton();
            _hideButton = new ToolStripButton();
            _saveButton = new ToolStripButton();
            _detailTextBox = new TextBox();
            _gridView = new Prisanix.UI.WinForms.GridView.GridView();
            _commandManager = new CommandManager(components);
            splitter1 = new Splitter();
            _toolBar.SuspendLayout();
            SuspendLayout();
            // 
            // _toolBar
            // 
            _toolBar.BackColor = System.Drawing.SystemColors.ActiveCaption;
            _toolBar.GripStyle = ToolStripGripStyle.Hidden;
            _toolBar.Items.AddRange(new ToolStripItem[] { _hideButton, _clearButton, _saveButton });
            _toolBar.Location = new System.Drawing.Point(0, 0);
            _toolBar.Name = "_toolBar";
            _toolBar.RenderMode = ToolStripRenderMode.System;
            _toolBar.Size = new System.Drawing.Size(800, 25);
            _toolBar.TabIndex = 3;
            // 
            // _clearButton
            // 
            _clearButton.Image = Properties.Resources.delete;
            _clearButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            _clearButton.Name = "_clearButton";
            _clearButton.Size = new System.Drawing.Size(61, 22);
            _clearButton.Text = "#Clear";
            // 
            // _hideButton
            // 
            _hideButton.Image = Properties.Resources.arrow_down;
            _hideButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            _hideButton.Name = "_hideButton";
            _hideButton.Size = new System.Drawing.Size(143, 22);
            _hideButton.Text = "#Console/HidePannel";
            _hideButton.ToolTipText = "#Console/HidePannel";
            _hideButton.Click += HideButtonClick;
            // 
            // _saveButton
            // 
            _saveButton.Image = Properties.Resources.save;
            _saveButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            _saveButton.Name = "_saveButton";
            _saveButton.Size = new System.Drawing.Size(58, 22);
            _saveButton.Text = "#Save";
            // 
            // _detailTextBox
            // 
            _detailTextBox.Dock = DockStyle.Right;
            _detailTextBox.Location = new System.Drawing.Point(450, 25);
            _detailTextBox.Multiline = true;
            _detailTextBox.Name = "_detailTextBox";
            _detailTextBox.ReadOnly = true;
            _detailTextBox.ScrollBars = ScrollBars.Vertical;
            _detailTextBox.Size = new System.Drawing.Size(350, 174);
            _detailTextBox.TabIndex = 0;
            // 
            // _gridView
            // 
            _gridView.AllowAutoColumns = false;
            _gridView.AllowColumnsHide = false;
            _gridView.AllowDelete = false;
            _gridView.AllowMultiSelect = false;
            _gridView.BorderStyle = BorderStyle.FixedSingle;
            _gridView.CustomSort = false;
            _gridView.DataSource = null;
            _gridView.Dock = DockStyle.Fill;
            _gridView.Location = new System.Drawing.Point(0, 25);
            _gridView.Name = "_gridView";
            _gridView.ParamForState = null;
            _gridView.ReadOnly = true;
            _gridView.SelectedColumn = 0;
            _gridView.SelectedRow = -1;
            _gridView.SelectedRowItem = null;
            _gridView.Selector = null;
            _gridView.ShowFooter = false;
            _gridView.ShowHeader = true;
            _gridView.Size = new System.Drawing.Size(450, 174);
            _gridView.TabIndex = 4;
            // 
            // splitter1
            // 
            splitter1.Dock = DockStyle.Right;
            splitter1.Location = new System.Drawing.Point(447, 25);
            splitter1.Name = "splitter1";
            splitter1.Size = new System.Drawing.Size(3, 174);
            splitter1.TabIndex = 5;
            splitter1.TabStop = false;
            // 
            // ConsoleControl
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(splitter1);
            Controls.Add(_gridView);
            Controls.Add(_detailTextBox);
            Controls.Add(_toolBar);
            Name = "ConsoleControl";
            Size = new System.Drawing.Size(800, 199);
            _toolBar.ResumeLayout(false);
            _toolBar.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
