/*
 * A user control that lists report lines in a checked list, with a toolbar to check all, uncheck
 * all, and move the selected line up or down. The constructor registers each toolbar button with
 * the command manager, together with a predicate and an action from this class. Moves, bulk check
 * changes and the two list properties raise ItemsChanged and CheckedItemsChanged directly. Checks
 * the user clicks are only noted in a flag and reported once, when the list validates. When checks
 * are reapplied, items are matched by Value, falling back to Label.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls
{
    public class ReportLines : UserControl
    {
        public class ReportLineItem
        {
            public string Label { get; set; }
            public string Value { get; set; }
            /// <summary>
            /// The list box displays this text, so an item with no Label shows its Value instead.
            /// </summary>
            public override string ToString()
            {
                return Label ?? Value;
            }
        }
        public event EventHandler ItemsChanged;
        public event EventHandler CheckedItemsChanged;

        /// <summary>
        /// Set by every ItemCheck and cleared on validation, so any number of check clicks yields a
        /// single CheckedItemsChanged when the list validates.
        /// </summary>
        private bool _wasChecks;

        private IContainer components;
        private CheckedListBox _checkedListBox;
        private Commands.CommandManager _commandManager;
        private ToolStrip _toolBar;
        private ToolStripButton _allButton;
        private ToolStripButton _clearButton;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton _upButton;
        private ToolStripButton _downButton;

        public ReportLines()
        {
            // Must run first, because the commands registered below use the buttons and the
            // manager it creates.
            InitializeComponent();
            _commandManager.Commands.Add(new Commands.Command(MoveUpUpdate, MoveUp, _upButton));
            _commandManager.Commands.Add(new Commands.Command(MoveDownUpdate, MoveDown, _downButton));
            _commandManager.Commands.Add(new Commands.Command(ClearUpdate, Clear, _clearButton));
            _commandManager.Commands.Add(new Commands.Command(SelectAllUpdate, SelectAll, _allButton));
            _checkedListBox.ItemCheck += CheckedListBoxItemCheck;
            _checkedListBox.Validating += _checkedListBox_Validating;
        }

        /// <summary>
        /// Raises CheckedItemsChanged only if a check changed since the last validation, then
        /// resets the flag.
        /// </summary>
        void _checkedListBox_Validating(object sender, CancelEventArgs e)
        {
            if (_wasChecks)
            {
                RaiseCheckedItemsChanged();
            }
            _wasChecks = false;
        }

        public void CheckedListBoxItemCheck(object sender, ItemCheckEventArgs e)
        {
            _wasChecks = true;
        }

        /// <summary>
        /// Moving up needs a selection that is not already first; both -1 (no selection) and 0
        /// return false.
        /// </summary>
        private bool MoveUpUpdate()
        {
            return _checkedListBox.SelectedIndex > 0;
        }

        /// <summary>
        /// Removing an item drops its check state, so the state and the object are read first. The
        /// item is then reinserted one slot higher with its selection and check restored. Example:
        /// selected index 2 is removed and reinserted at 1, the old item 1 shifts to 2, and index 1
        /// becomes selected.
        /// </summary>
        private void MoveUp()
        {
            int newIndex = _checkedListBox.SelectedIndex;
            bool? oldCheck = _checkedListBox.GetItemChecked(newIndex);
            object oldObj = _checkedListBox.Items[newIndex];
            _checkedListBox.Items.RemoveAt(newIndex);
            newIndex--;
            _checkedListBox.Items.Insert(newIndex, oldObj);
            _checkedListBox.SelectedIndex = newIndex;
            _checkedListBox.SetItemChecked(newIndex, oldCheck == true);
            RaiseItemsChanged();
            RaiseCheckedItemsChanged();
        }

        /// <summary>
        /// Example: with 3 items, indexes 0 and 1 can move down, while 2 (the last) and -1 (no
        /// selection) cannot.
        /// </summary>
        private bool MoveDownUpdate()
        {
            return 0 <= _checkedListBox.SelectedIndex &&
                (_checkedListBox.SelectedIndex < _checkedListBox.Items.Count - 1);
        }

        /// <summary>
        /// Same steps as MoveUp, but reinserting one slot lower. After RemoveAt the list is one
        /// shorter, so index+1 is at most the new count and Insert stays in range (3 items, index
        /// 1: remove leaves 2, insert at 2).
        /// </summary>
        private void MoveDown()
        {
            int newIndex = _checkedListBox.SelectedIndex;
            bool? oldCheck = _checkedListBox.GetItemChecked(newIndex);
            object oldObj = _checkedListBox.Items[newIndex];
            _checkedListBox.Items.RemoveAt(newIndex);
            newIndex++;
            _checkedListBox.Items.Insert(newIndex, oldObj);
            _checkedListBox.SelectedIndex = newIndex;
            _checkedListBox.SetItemChecked(newIndex, oldCheck == true);
            RaiseItemsChanged();
            RaiseCheckedItemsChanged();
        }

        private void RaiseCheckedItemsChanged()
        {
            if (CheckedItemsChanged != null)
            {
                CheckedItemsChanged(this, EventArgs.Empty);
            }
        }

        private void RaiseItemsChanged()
        {
            if (ItemsChanged != null)
            {
                ItemsChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Unchecking all is offered only while at least one item is checked.
        /// </summary>
        private bool ClearUpdate()
        {
            return _checkedListBox.CheckedItems.Count > 0;
        }

        private void Clear()
        {
            for (int i = 0; i < _checkedListBox.Items.Count; i++)
                _checkedListBox.SetItemChecked(i, false);
            RaiseCheckedItemsChanged();
        }

        /// <summary>
        /// Checking all is offered while some item is unchecked; an empty list compares 0 with 0
        /// and returns false.
        /// </summary>
        private bool SelectAllUpdate()
        {
            return _checkedListBox.CheckedItems.Count != _checkedListBox.Items.Count;
        }

        private void SelectAll()
        {
            for (int i = 0; i < _checkedListBox.Items.Count; i++)
                _checkedListBox.SetItemChecked(i, true);
            RaiseCheckedItemsChanged();
        }

        public System.Collections.Generic.IEnumerable<ReportLineItem> Lines
        {
            // Casts every list item to ReportLineItem, so an item of another type makes
            // enumeration throw InvalidCastException.
            get { return _checkedListBox.Items.Cast<object>().Select(t => (ReportLineItem)t); }
            set
            {
                // Selection and checked lines are captured before Items.Clear erases them, then
                // reapplied to the new items by key. A line keeps its check if the new set has an
                // item with the same Value, or the same Label when Value is null.
                int selectedIndex = _checkedListBox.SelectedIndex;
                var checkedItems = CheckedLines.ToList();
                _checkedListBox.Items.Clear();
                foreach (var line in value)
                {
                    _checkedListBox.Items.Add(line);
                }
                CheckedLines = checkedItems;
                // A previous index past the new end clears the selection; for example, index 5
                // with 3 new items becomes -1.
                _checkedListBox.SelectedIndex = selectedIndex < _checkedListBox.Items.Count ? selectedIndex : -1;
                RaiseItemsChanged();
            }
        }

        public System.Collections.Generic.IEnumerable<ReportLineItem> CheckedLines
        {
            get
            {
                return _checkedListBox.CheckedItems.Cast<object>()
                    .Select(t => (ReportLineItem)t);
            }
            set
            {
                // Each item is checked exactly when some entry in value has the same key, with
                // Value falling back to Label. Value is enumerated once per item, and two items
                // whose Value and Label are both null also match.
                for (int i = 0; i < _checkedListBox.Items.Count; i++)
                {
                    _checkedListBox.SetItemChecked(i, value
                        .Any(o => (o.Value ?? o.Label) == (((ReportLineItem)_checkedListBox.Items[i]).Value
                        ?? ((ReportLineItem)_checkedListBox.Items[i]).Label)));
                }
                // Raised even when no check actually changed.
                RaiseCheckedItemsChanged();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components is the container passed to the command manager's constructor.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The list is added to Controls before the toolbar, so the top-docked toolbar takes its
        /// strip first and the fill-docked list gets the remaining area.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            _checkedListBox = new CheckedListBox();
            _commandManager = new Commands.CommandManager(components);
            _toolBar = new ToolStrip();
            _allButton = new ToolStripButton();
            _clearButton = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            _upButton = new ToolStripButton();
            _downButton = new ToolStripButton();
            _toolBar.SuspendLayout();
            SuspendLayout();
            // 
            // _checkedListBox
            // 
            _checkedListBox.Dock = DockStyle.Fill;
            _checkedListBox.FormattingEnabled = true;
            _checkedListBox.IntegralHeight = false;
            _checkedListBox.Location = new System.Drawing.Point(0, 25);
            _checkedListBox.Name = "_checkedListBox";
            _checkedListBox.Size = new System.Drawing.Size(341, 270);
            _checkedListBox.TabIndex = 0;
            // 
            // _toolBar
            // 
            _toolBar.GripStyle = ToolStripGripStyle.Hidden;
            _toolBar.Items.AddRange(new ToolStripItem[] { _allButton, _clearButton, toolStripSeparator1, _upButton, _downButton });
            _toolBar.Location = new System.Drawing.Point(0, 0);
            _toolBar.Name = "_toolBar";
            _toolBar.RenderMode = ToolStripRenderMode.System;
            _toolBar.Size = new System.Drawing.Size(341, 25);
            _toolBar.TabIndex = 1;
            _toolBar.Text = "toolStrip1";
            // 
            // _allButton
            // 
            _allButton.Image = Properties.Resources.select_all;
            _allButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            _allButton.Name = "_allButton";
            _allButton.Size = new System.Drawing.Size(79, 22);
            _allButton.Text = "#SelectAll";
            // 
            // _clearButton
            // 
            _clearButton.Image = Properties.Resources.select_none;
            _clearButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            _clearButton.Name = "_clearButton";
            _clearButton.Size = new System.Drawing.Size(92, 22);
            _clearButton.Text = "#DeselectAll";
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // _upButton
            // 
            _upButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _upButton.Image = Properties.Resources.arrow_up;
            _upButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            _upButton.Name = "_upButton";
            _upButton.Size = new System.Drawing.Size(23, 22);
            _upButton.Text = "#Up";
            // 
            // _downButton
            // 
            _downButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _downButton.Image = Properties.Resources.arrow_down;
            _downButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            _downButton.Name = "_downButton";
            _downButton.Size = new System.Drawing.Size(23, 22);
            _downButton.Text = "#Down";
            // 
            // ReportLines
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(_checkedListBox);
            Controls.Add(_toolBar);
            Name = "ReportLines";
            Size = new System.Drawing.Size(341, 295);
            _toolBar.ResumeLayout(false);
            _toolBar.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
