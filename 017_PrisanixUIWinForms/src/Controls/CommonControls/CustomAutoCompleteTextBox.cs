/*
 * A text box that offers completion suggestions in a resizable drop-down, shown as a plain list
 * box or, when UseGridView is set, as a grid. Suggestions come from CompleteQueryResult when it is
 * set, otherwise from CompleteList. If GettingCompleteList has a subscriber, typing or a
 * double-click only raises that event, and the drop-down opens on a later call to
 * GettingCompleteListFinished. Without a subscriber, list-box mode filters CompleteList itself.
 * Picking an item by Enter or left click can copy its text into the box and raises
 * CompleteSelected. The drop-down is built when the handle is created and rebuilt whenever
 * GridViewColumns is set, and any resize the user makes is written back to DropDownHeight.
 */
using System;

using System.Data;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Query;
using Prisanix.UI.WinForms.GridView;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    /// <summary>
    /// Обычный TextBox с автоподбором полей из внешнего источника
    /// </summary>
    public class CustomAutoCompleteTextBox : TextBox
    {
        /// <summary>
        /// CompleteList starts empty rather than null because AnyComleteList and
        /// GettingCompleteListFinished use it without a null check. StartColumn picks the grid
        /// column selected at build time.
        /// </summary>
        public CustomAutoCompleteTextBox()
        {
            AutoSize = false;
            CompleteList = new List<object>();
            StartColumn = 1;
            ChangeTextOnSelect = true;
        }
        
        // Import SendMessage from winuser.h
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int SendMessage(IntPtr hWnd, int msg, int wParam, [MarshalAs(UnmanagedType.LPWStr)] string lParam);
        /// <summary>
        /// Win32 edit-control message that sets the cue banner, sent by SetPlaceHolder.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Данные которые выпадут после нажатия на кнопку
        /// </summary>
        public event EventHandler GettingCompleteList;

        /// <summary>
        /// После выбора что-то из списка (лист в лист, грид в грид)
        /// </summary>
        public event EventHandler<object> CompleteSelected;
        
        /// <summary>
        /// Hosts either _box or _grid. BuildDropDown disposes and replaces it on each rebuild.
        /// </summary>
        private ToolStripDropDown _dropDown;

        private ListBox _box;
        private GridView.GridView _grid;
        private BaseColumn[] _gridViewColumns;

        /// <summary>
        /// Zero or negative means "use the default"; see GetDropDownWidth and GetDropDownHeight.
        /// </summary>
        private int _dropDownWidth;
        private int _dropDownHeight;

        /// <summary>
        /// Lower bound that applies only while DropDownWidth is unset.
        /// </summary>
        private int _minDropDownWidth = 400;

        public event EventHandler DropDownResize;

        public bool ChangeTextOnSelect { get; set; }

        public bool ShowHeaders { get; set; }
        public bool UseGridView { get; set; }

        /// <summary>
        /// Setting this rebuilds the drop-down at once. When UseGridView is true, the array must be
        /// non-null, because BuildDropDown enumerates it.
        /// </summary>
        public BaseColumn[] GridViewColumns
        {
            get { return _gridViewColumns; }
            set
            {
                _gridViewColumns = value;
                BuildDropDown();
            }
        }
        
        /// <summary>
        /// Данные которые выпадут
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public List<object> CompleteList { get; set; }
        /// <summary>
        /// Данные которые выпадут (приоритетнее CompleteList)
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public QueryResult CompleteQueryResult { get; set; }

        [System.ComponentModel.Browsable(false)]
        public string QueryResultFieldName { get; set; }

        [System.ComponentModel.Browsable(false)]
        public int StartColumn { get; set; }

        [System.ComponentModel.Browsable(false)]
        public int MinDropDownWidth
        {
            get => _minDropDownWidth;
            set
            {
                _minDropDownWidth = value;
                UpdateDropDownSize();
            }
        }

        [System.ComponentModel.Browsable(false)]
        public int DropDownWidth
        {
            get { return _dropDownWidth; }
            set
            {
                _dropDownWidth = value;
                UpdateDropDownSize();
            }
        }

        /// <summary>
        /// Returns the live drop-down width once it exists, otherwise the configured value.
        /// </summary>
        public int GetActualWidth() => _dropDown?.Width ?? _dropDownWidth;
        
        [System.ComponentModel.Browsable(false)]
        public int DropDownHeight
        {
            get { return _dropDownHeight; }
            set
            {
                _dropDownHeight = value;
                UpdateDropDownSize();
            }
        }

        /// <summary>
        /// Reading Handle creates the window if needed. Any exception is swallowed, so a failure
        /// just leaves no placeholder.
        /// </summary>
        public void SetPlaceHolder(string text)
        {
            try
            {
                SendMessage(Handle, EM_SETCUEBANNER, 0, text);
            }
            catch { }
        }
        public void ClearCompleteList()
        {
            CompleteList = new List<object>();
            CompleteQueryResult = null;
        }

        protected override void Dispose(bool disposing)
        {
            _dropDown?.Dispose();
            _box?.Dispose();
            _grid?.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// True when either source has rows. CompleteList itself must not be null.
        /// </summary>
        private bool AnyComleteList() => (CompleteList.Any() || (CompleteQueryResult?.Count > 0));

        /// <summary>
        /// In query mode, Position is moved to the chosen row, then QueryResultFieldName is read
        /// through the PropertyObject cast, and the whole result object is passed to
        /// CompleteSelected. In list mode, the CompleteList item at the grid's selected row is
        /// used.
        /// </summary>
        private void ApplySelect(int selectedRow)
        {
            if (CompleteQueryResult != null)
            {
                CompleteQueryResult.Position = selectedRow;
                if (ChangeTextOnSelect) Text = ((PropertyObject)CompleteQueryResult)[QueryResultFieldName].ToString();
                CompleteSelected?.Invoke(this, CompleteQueryResult);
            }
            else
            {
                if (ChangeTextOnSelect) Text = CompleteList[_grid.SelectedRow].ToString();
                CompleteSelected?.Invoke(this, CompleteList[_grid.SelectedRow]);
            }
        }

        public void HideDropDown() {   _dropDown?.Close();  }

        public event ProcessCmdKeyHandler CustomProcessCmdKey;

        /// <summary>
        /// Escape closes an open drop-down only while the box has text. Otherwise
        /// CustomProcessCmdKey subscribers get a chance to consume the key, and having no
        /// subscriber counts as not handled.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (!string.IsNullOrEmpty(Text))
            {
                if ((_dropDown?.Visible ?? false) && keyData == Keys.Escape)
                {
                    _dropDown?.Close();
                    return true;
                }
            }

            if (CustomProcessCmdKey?.Invoke(ref msg, keyData) ?? false) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Down moves focus into the list or grid and selects its first row, so keyboard navigation
        /// starts at the top.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyData == Keys.Down)
            {
                if (_box != null)
                {
                    _box.Focus();
                    if (_box.Items.Count > 0) _box.SelectedIndex = 0;
                }
                if (_grid != null)
                {
                    _grid.Focus();
                    if (AnyComleteList()) _grid.SelectedRow = 0;
                }
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Opens suggestions for the current text. With empty text, the list-mode filter matches
        /// everything.
        /// </summary>
        protected override void OnDoubleClick(EventArgs e)
        {
            if(!ReadOnly && Enabled)
                ShowDropDown(Text);
            base.OnDoubleClick(e);
        }

        /// <summary>
        /// Clearing the text closes the drop-down. Other changes refresh suggestions only while
        /// this box has focus, so setting Text while focus is elsewhere does not open it.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (string.IsNullOrEmpty(Text))
            {
                _dropDown?.Close();
                return;
            }
            if (ContainsFocus) ShowDropDown(Text);
        }

        /// <summary>
        /// Finishes the GettingCompleteList flow. The list box is refilled from CompleteList, or
        /// the grid is bound to CompleteQueryResult (falling back to CompleteList) with row 0
        /// selected and the typed text highlighted. It relies on _dropDown having been built. Focus
        /// returns to the text box so typing continues. With no data, the drop-down closes.
        /// </summary>
        public void GettingCompleteListFinished()
        {
            if (AnyComleteList())
            {
                if (_box != null)
                {
                    _box.Items.Clear();
                    foreach (var item in CompleteList)
                        _box.Items.Add(item);
                }
                if (_grid != null)
                {
                    _grid.DataSource = CompleteQueryResult ?? (object)CompleteList;
                    _grid.RefreshStates();
                    _grid.SelectedRow = 0;
                    _grid.HighLightSearchStr = Text;
                }
                if (!_dropDown.Visible) ShowDropDown();
                Focus();
            }
            else
            {
                _dropDown?.Close();
            }
        }
        
        /// <summary>
        /// Anchored at the box's bottom-right corner and opening below and to the left, so the
        /// right edges line up.
        /// </summary>
        private void ShowDropDown()
        {
            _dropDown.Show(this, new Point(Width, Height), ToolStripDropDownDirection.BelowLeft);
        }

        private void ShowDropDown(string text)
        {
            if (GettingCompleteList != null)
            {
                GettingCompleteList(this, new EventArgs());
            }
            else
            {
                // Grid mode without a handler does no filtering of its own: it shows whatever data
                // is already set.
                if (_box == null)
                {
                    GettingCompleteListFinished();
                    return;
                }
                // Case-insensitive substring match on the trimmed text. For example, " an "
                // matches "Plan" and "BANANA". OrderBy uses the default comparer, so the items
                // must be comparable with one another.
                var l = (CompleteList ?? new List<object>())
                    .Where(item => item.ToString().ToUpper().Contains(text.Trim().ToUpper()) || string.IsNullOrEmpty(text))
                    .OrderBy(i => i).ToArray();

                if (l.Any())
                {
                    _box.Items.Clear();
                    foreach (var item in l) _box.Items.Add(item);
                    if (!_dropDown.Visible) ShowDropDown();
                    Focus();
                }
                else
                {
                    _dropDown?.Close();
                }
            }
        }

        /// <summary>
        /// The drop-down closes and LostFocus is raised only when focus has left both this box and
        /// the drop-down. While _dropDown is null, LostFocus is not raised at all.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            if (_dropDown != null && !_dropDown.ContainsFocus && !ContainsFocus)
            {
                _dropDown.Close();
                base.OnLostFocus(e);
            }
        }

        /// <summary>
        /// With DropDownWidth 0, a 250-wide box gets 400 and a 500-wide box gets 500.
        /// </summary>
        private int GetDropDownWidth()
        {
            if (DropDownWidth <= 0)
                return Math.Max(Width, _minDropDownWidth);

            return DropDownWidth;
        }

        private int GetDropDownHeight()
        {
            if (DropDownHeight <= 0)
                return 300;

            return DropDownHeight;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateDropDownSize();
        }

        /// <summary>
        /// _skipSizeUpdate stops the DropDownHeight write-back in OnDropDownResize from resizing
        /// the drop-down again while it is already being resized.
        /// </summary>
        public void UpdateDropDownSize()
        {
            if (_dropDown != null && !_skipSizeUpdate)
                _dropDown.Size = new Size(GetDropDownWidth(), GetDropDownHeight());        
        }

        bool _skipSizeUpdate = false;

        /// <summary>
        /// Only the height is written back. The width keeps coming from DropDownWidth or the
        /// fallback.
        /// </summary>
        private void OnDropDownResize(object sender, EventArgs e)
        {
            _skipSizeUpdate = true;
            DropDownHeight = _dropDown.Height;
            _skipSizeUpdate = false;
            DropDownResize?.Invoke(sender, e);
        }

        /// <summary>
        /// Rebuilds for the current UseGridView mode, disposing that mode's old control and the old
        /// drop-down first.
        /// </summary>
        private void BuildDropDown()
        {
            if (UseGridView)
            {
                _grid?.Dispose();
                _dropDown?.Dispose();

                _grid = new GridView.GridView
                {
                    ReadOnly = true,
                    ShowHeader = ShowHeaders,
                    BorderStyle = BorderStyle.None,
                };

                foreach (var c in GridViewColumns)
                {
                    // Columns are cloned so the grid gets its own instances rather than those in
                    // GridViewColumns.
                    _grid.Columns.Add(c.Clone());
                }

                DpiHelper.AdjustControl(_grid);
                _grid.SelectedColumn = StartColumn;

                _dropDown = new ResizableToolStripDropDown(_grid)
                {
                    Width = GetDropDownWidth(),
                    Height = GetDropDownHeight()
                };
                _dropDown.Resize += OnDropDownResize;

                _grid.KeyDown += (sender, k) =>
                {
                    if (k.KeyCode == Keys.Return)
                    {
                        ApplySelect(_grid.SelectedRow);
                        _dropDown.Close();
                    }
                };

                _grid.CustomProcessCmdKey += CloseOnEscape;

                // A left click selects and closes unless headers are shown and the click falls
                // within the header height.
                _grid.MouseUp += (sender, arg) =>
                {
                    if (arg.Button == MouseButtons.Left)
                    {
                        var autoNaviBar = _grid.ShowHeader;
                        var headerY = _grid.GetMaxHeaderHeight();
                        if ((!autoNaviBar) || 
                            (headerY < arg.Y))
                        {
                            ApplySelect(_grid.SelectedRow);
                            _dropDown.Close();
                        }
                    }
                };
                _grid.Dock = DockStyle.Fill;
            }
            else
            {
                _box?.Dispose();
                _dropDown?.Dispose();

                // CustomListBox turns Escape into a KeyDown, so the handler below can close the
                // drop-down and give focus back.
                _box = new CustomListBox { Font = Font };
                _dropDown = new ResizableToolStripDropDown(_box)
                {
                    Width = GetDropDownWidth(),
                    Height = GetDropDownHeight()
                };
                _dropDown.Resize += OnDropDownResize;

                _box.KeyDown += (sender, k) =>
                {
                    if (k.KeyCode == Keys.Return)
                    {
                        if (_box.SelectedItem == null) return;
                        Text = _box.SelectedItem.ToString();
                        CompleteSelected?.Invoke(this, _box.SelectedItem);
                        _dropDown.Close();
                    }
                    if (k.KeyCode == Keys.Escape)
                    {
                        _dropDown.Close();
                        Focus();
                    }
                };

                _box.Click += (sender, arg) =>
                {
                    if (_box.SelectedItem == null) return;
                    Text = _box.SelectedItem.ToString();
                    CompleteSelected?.Invoke(this, _box.SelectedItem);
                    _dropDown.Close();
                };

                // IntegralHeight off lets the list fill the drop-down at any height, without
                // snapping to whole rows.
                _box.IntegralHeight = false;
                _box.BorderStyle = BorderStyle.None;
                _box.Dock = DockStyle.Fill;
            }
        }

        /// <summary>
        /// Building on handle creation uses the UseGridView, ShowHeaders and Font values current at
        /// that moment. Later changes to them apply only on the next rebuild.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            BuildDropDown();
        }

        /// <summary>
        /// Hooked to the grid's CustomProcessCmdKey. Returning true consumes Escape after closing
        /// the drop-down and refocusing the text box.
        /// </summary>
        private bool CloseOnEscape(ref Message msg, Keys data)
        {
            if (data == Keys.Escape)
            {
                _dropDown.Close();
                Focus();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Escape is caught at the command-key stage and passed to OnKeyDown, so the KeyDown
        /// handler in BuildDropDown receives it. The key is then consumed.
        /// </summary>
        private class CustomListBox : ListBox
        {
            protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
                if (keyData == Keys.Escape)
                {
                    OnKeyDown(new KeyEventArgs(keyData));
                    return true;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }
        }
    }
}
