/*
 * A check list with a toolbar of "check all" and "uncheck all" buttons that reports check changes
 * as one batch rather than per click. Each ItemCheck only sets a pending flag. When the inner list
 * validates, usually as focus leaves it, CheckedItemsChanged is raised once if the flag is set,
 * and the flag is reset. Items can be loaded as arbitrary objects or as strings. They are read
 * back either as objects or as their ToString text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls
{
    /// <summary>
    /// Элемент формы для выбора нескольких вариаций
    /// </summary>
    public class CheckedListBoxEx : UserControl
    {
        #region Events
        /// <summary>
        /// Событие. Срабатывает при изменении состояния флага одного из элементов
        /// </summary>
        public event EventHandler CheckedItemsChanged;
        #endregion
        #region Fields
        /// <summary>
        /// Pending-change flag: set by any item check or by SetAllChecks, consumed and cleared in
        /// the list's Validating handler.
        /// </summary>
        private bool _wasChecks;
        private System.ComponentModel.IContainer components;
        private CheckedListBox _checkedListBox;
        private ToolStrip _toolBar;
        private ToolStripButton toolStripButton1;
        private ToolStripButton toolStripButton2;
        #endregion
        #region Constructor
        /// <summary>
        /// Создает элемент формы для выбора нескольких вариаций
        /// </summary>
        public CheckedListBoxEx()
        {
            // Handlers are attached only after InitializeComponent because _checkedListBox is
            // created there.
            InitializeComponent();

            _checkedListBox.ItemCheck += CheckedListBoxItemCheck;
            _checkedListBox.Validating += _checkedListBox_Validating;
        }
        #endregion
        #region Event Handlers
        /// <summary>
        /// Событие. Срабатывет при изменении состояния флага
        /// </summary>
        private void _checkedListBox_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Several check toggles made while the list has focus produce a single
            // CheckedItemsChanged here instead of one per toggle.
            if (_wasChecks)
            {
                CheckedItemsChanged?.Invoke(this, EventArgs.Empty);
            }
            // Cleared even when no event was raised, so the next validation fires only after a new
            // change.
            _wasChecks = false;
        }
        /// <summary>
        /// Событие. Срабатывет при изменении состояния флага
        /// </summary>
        public void CheckedListBoxItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Only marks that something changed; the notification is deferred to validation.
            _wasChecks = true;
        }
        /// <summary>
        /// Обработчик "Выделить все" элементы
        /// </summary>
        private void SelectAllButtonClick(object sender, EventArgs e)
        {
            SetAllChecks(true);
        }
        /// <summary>
        /// Обработчик "Снять  выделение" со всех элементов
        /// </summary>
        private void ClearAllButtonClick(object sender, EventArgs e)
        {
            SetAllChecks(false);
        }

        /// <summary>
        /// Метод для установки статуса checked для всех вариаций
        /// </summary>
        /// <param name="state">Значение checked</param>
        public void SetAllChecks(bool state)
        {
            // Calling SetItemChecked with the index is what raises ItemCheck for the items.
            for (int i = 0; i < _checkedListBox.Items.Count; i++)
            {
                _checkedListBox.SetItemChecked(i, state);
            }
            // Focusing the list lets the following loss of focus run Validating, which delivers
            // the pending CheckedItemsChanged.
            _checkedListBox.Focus();
            // Set unconditionally, so even an empty list or an unchanged state counts as a change.
            _wasChecks = true;
        }

        /// <summary>
        /// Returns checked items as the stored objects, lazily, by reading CheckedItems at
        /// enumeration time.
        /// </summary>
        public IEnumerable<object> GetCheckedItems()
        {
            for (int i = 0; i < _checkedListBox.CheckedItems.Count; i++)
            {
                yield return _checkedListBox.CheckedItems[i];
            }
        }
        /// <summary>
        /// Метод для задания вариаций
        /// </summary>
        /// <typeparam name="T">Тип вариаций</typeparam>
        /// <param name="items">Генерик список вариаций</param>
        public void SetItems<T>(IEnumerable<T> items)
        {
            // Replaces all items, so earlier check marks are lost.
            _checkedListBox.Items.Clear();
            foreach (T item in items)
            {
                _checkedListBox.Items.Add(item);
            }
        }

        #endregion
        #region Properties
        /// <summary>
        /// Свойство типов вариаций
        /// </summary>
        public IEnumerable<string> Items
        {
            get
            {
                // Text form of each item via ToString, produced lazily on enumeration.
                for (int i = 0; i < _checkedListBox.Items.Count; i++)
                {
                    yield return _checkedListBox.Items[i].ToString();
                }
            }
            set
            {
                // The setter also clears existing items and their check marks before adding the
                // new strings.
                _checkedListBox.Items.Clear();
                foreach (string item in value)
                {
                    _checkedListBox.Items.Add(item);
                }
            }
        }
        
        /// <summary>
        /// Свойство для вариаций выбранного свойства
        /// </summary>
        public IEnumerable<string> CheckedItems
        {
            get
            {
                for (int i = 0; i < _checkedListBox.CheckedItems.Count; i++)
                {
                    yield return _checkedListBox.CheckedItems[i].ToString();
                }
            }
            set
            {
                // Every item is rechecked: a string item is checked when value contains an equal
                // string, otherwise unchecked. Example: items "a","b","c" with value {"b"} leave
                // only "b" checked. The value sequence is scanned once per item.
                for (int i = 0; i < _checkedListBox.Items.Count; i++)
                {
                    _checkedListBox.SetItemChecked(i, value.Any(x => { return x == _checkedListBox.Items[i] as string; }));
                }
            }
        }

        /// <summary>
        /// Переопределения метода Dispose
        /// </summary>
        /// <param name="disposing">
        ///     Значение указывающее что необходимо освободить все ресурсы, либо только некоторые
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer container only on explicit disposal, then lets the base
            // control release its handle and children.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Builds the docked check list and a toolbar whose two buttons are wired to
        /// SelectAllButtonClick and ClearAllButtonClick.
        /// </summary>
        private void InitializeComponent()
        {
            _checkedListBox = new CheckedListBox();
            _toolBar = new ToolStrip();
            toolStripButton1 = new ToolStripButton();
            toolStripButton2 = new ToolStripButton();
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
            _checkedListBox.Size = new System.Drawing.Size(294, 189);
            _checkedListBox.TabIndex = 0;
            // 
            // _toolBar
            // 
            _toolBar.GripStyle = ToolStripGripStyle.Hidden;
            _toolBar.Items.AddRange(new ToolStripItem[] { toolStripButton1, toolStripButton2 });
            _toolBar.Location = new System.Drawing.Point(0, 0);
            _toolBar.Name = "_toolBar";
            _toolBar.RenderMode = ToolStripRenderMode.System;
            _toolBar.Size = new System.Drawing.Size(294, 25);
            _toolBar.TabIndex = 1;
            _toolBar.Text = "toolStrip1";
            // 
            // toolStripButton1
            // 
            toolStripButton1.Image = Properties.Resources.select_all;
            toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButton1.Name = "toolStripButton1";
            toolStripButton1.Size = new System.Drawing.Size(79, 22);
            toolStripButton1.Text = "#SelectAll";
            toolStripButton1.Click += SelectAllButtonClick;
            // 
            // toolStripButton2
            // 
            toolStripButton2.Image = Properties.Resources.select_none;
            toolStripButton2.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButton2.Name = "toolStripButton2";
            toolStripButton2.Size = new System.Drawing.Size(92, 22);
            toolStripButton2.Text = "#DeselectAll";
            toolStripButton2.Click += ClearAllButtonClick;
            // 
            // CheckedListBoxEx
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(_checkedListBox);
            Controls.Add(_toolBar);
            Name = "CheckedListBoxEx";
            Size = new System.Drawing.Size(294, 214);
            _toolBar.ResumeLayout(false);
            _toolBar.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
