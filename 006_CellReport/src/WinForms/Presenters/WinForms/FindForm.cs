/*
 * Provides a find dialog for the report grid exposed by a presenter, which must be set through
 * Presenter before either search button is used. Find Next scans cells row by row or column by
 * column, forward or backward, starting at the presenter's current cell, and moves the current
 * cell to the first match. Find All scans the whole grid and lists every match with its 1-based
 * row and column; selecting a listed match moves the current cell there. Both searches test cells
 * through CheckCell. Search terms go into a static history list shared by every instance of the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Localization;
using CellReport.Presenters;

namespace CellReport.WinForms.Presenters.WinForms;

public class FindForm : Form
{
    /// <summary>
    /// Sets up the dialog: fills the search-term history, registers default strings, then fills the
    /// combo boxes from those strings and localizes the form.
    /// </summary>
    public FindForm()
    {
        InitializeComponent();
        // Fills the search box from the shared history, so a reopened dialog shows the previous
        // terms.
        BindComboBox();

        // The defaults are registered before the GetLocalString calls below and before
        // LocalizeForm, which runs last; the control texts set in InitializeComponent are these
        // '#'-prefixed keys.
        LocalizationManager.AddDefaultString("Report/Search/Title", "Поиск");
        LocalizationManager.AddDefaultString("Report/Search/FindWhat", "Найти");
        LocalizationManager.AddDefaultString("Report/Search/MatchCase", "Учитывать регистр");
        LocalizationManager.AddDefaultString("Report/Search/MatchWholeWord", "Только слово целиком");
        LocalizationManager.AddDefaultString("Report/Search/All", "Найти все");
        LocalizationManager.AddDefaultString("Report/Search/Next", "Найти далее");
        LocalizationManager.AddDefaultString("Report/Search/Close", "Закрыть");

        LocalizationManager.AddDefaultString("Report/Search/LookOver", "Просматривать");
        LocalizationManager.AddDefaultString("Report/Search/LookOver/ByRows", "По строкам");
        LocalizationManager.AddDefaultString("Report/Search/LookOver/ByColumns", "По столбцам");

        LocalizationManager.AddDefaultString("Report/Search/Direction", "Направление");
        LocalizationManager.AddDefaultString("Report/Search/Direction/Forward", "Вперед");
        LocalizationManager.AddDefaultString("Report/Search/Direction/Backward", "Назад");

        LocalizationManager.AddDefaultString("Report/Search/Result/Content", "Содержимое");
        LocalizationManager.AddDefaultString("Report/Search/Result/Row", "Строка");
        LocalizationManager.AddDefaultString("Report/Search/Result/Column", "Столбец");

        LocalizationManager.AddDefaultString("Report/Search/NotFound", "Искомая комбинация не найдена.");

        _findByComboBox.Items.AddRange(new object[]
        {
            LocalizationManager.GetLocalString("#Report/Search/LookOver/ByRows"),
            LocalizationManager.GetLocalString("#Report/Search/LookOver/ByColumns")
        });

        _directionComboBox.Items.AddRange(new object[]
        {
            LocalizationManager.GetLocalString("#Report/Search/Direction/Forward"),
            LocalizationManager.GetLocalString("#Report/Search/Direction/Backward")
        });

        // The handlers treat index 0 as Forward and By rows, so the item order added above must
        // match.
        _directionComboBox.SelectedIndex = 0;
        _findByComboBox.SelectedIndex = 0;

        LocalHelper.LocalizeForm(this);
    }

    /// <summary>
    /// _lastFind is stored oldest first, so it is reversed to put the newest term at the top. For
    /// example ["a","b"] gives items "b","a" and sets the text to "b".
    /// </summary>
    private void BindComboBox()
    {
        var lastFind = _lastFind.ToArray();
        Array.Reverse(lastFind);
        _findComboBox.Items.Clear();
        _findComboBox.Items.AddRange(lastFind.Select((a) => (object)a).ToArray());
        if (_lastFind.Count > 0)
        {
            _findComboBox.Text = _lastFind[_lastFind.Count - 1];
        }

        // Selects the shown term, so typing replaces it instead of appending to it.
        _findComboBox.SelectAll();
    }

    /// <summary>
    /// Moves the current text to the end of the history and removes any earlier copy, so no term
    /// appears twice. For example ["a","b","c"] with a search for "a" becomes ["b","c","a"].
    /// </summary>
    private void AddToLast()
    {
        var indx = _lastFind.IndexOf(_findComboBox.Text);
        if (indx >= 0)
        {
            _lastFind.RemoveAt(indx);
        }

        _lastFind.Add(_findComboBox.Text);
        BindComboBox();
    }

    private void CancelButtonClick(object sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Returns the render text of the first text content in the cell that contains the search text,
    /// or null. A collection cell is checked one level deep. If setPosition is true, a match
    /// records the cell and moves the presenter's current cell to it. A cell equal to _lastCell is
    /// skipped, because Find Next starts at the current cell and would otherwise find the same
    /// match again.
    /// </summary>
    private string CheckCell(Cell cell, bool setPosition)
    {
        if (cell != null && (!setPosition || _lastCell != cell))
        {
            var content = cell.Content as TextBasedContent;
            if (content != null && content.FindText(_findComboBox.Text, _caseSensCheckBox.Checked))
            {
                if (setPosition)
                {
                    _lastCell = cell;
                    _presenter.CurrentCell = cell.Location;
                }

                return content.GetTextForRender();
            }
            else
            {
                var cont = cell.Content as CollectionContent;
                if (cont != null)
                {
                    // перебираем все содержимое ячейки
                    foreach (BaseContent baseContent in cont.GetContents())
                    {
                        content = baseContent as TextBasedContent;
                        if (content != null && content.FindText(_findComboBox.Text, _caseSensCheckBox.Checked))
                        {
                            if (setPosition)
                            {
                                _lastCell = cell;
                                _presenter.CurrentCell = cell.Location;
                            }

                            return content.GetTextForRender();
                        }
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Найти следующий.
    /// </summary>
    private void FindNextButtonClick(object sender, EventArgs e)
    {
        // The term is recorded first, so it stays in the history even when nothing is found.
        AddToLast();
        if (_findByComboBox.SelectedIndex == 0)
        {
            if (_directionComboBox.SelectedIndex == 0)
            {
                // Row-major forward scan. It starts at the current column on the current row and
                // at column 0 on later rows. For example, with current cell (2,3) and 5 columns it
                // checks (2,3), (2,4), (3,0) and so on. It does not wrap around to the start.
                for (var rw = _presenter.CurrentCell.Row; rw < _presenter.Manager.RowsCount; rw++)
                {
                    for (var cl = rw == _presenter.CurrentCell.Row ? _presenter.CurrentCell.Column : 0; cl < _presenter.Manager.ColumnsCount; cl++)
                    {
                        if (CheckCell(_presenter.Manager.GetCell(rw, cl), true) != null)
                        {
                            return;
                        }
                    }
                }
            }
            else
            {
                // Backward scan: leftward from the current column on the current row, then from
                // the last column on each earlier row.
                for (var rw = _presenter.CurrentCell.Row; rw >= 0; rw--)
                {
                    for (var cl = rw == _presenter.CurrentCell.Row ? _presenter.CurrentCell.Column : _presenter.Manager.ColumnsCount - 1; cl >= 0; cl--)
                    {
                        if (CheckCell(_presenter.Manager.GetCell(rw, cl), true) != null)
                        {
                            return;
                        }
                    }
                }
            }
        }
        else
        {
            if (_directionComboBox.SelectedIndex == 0)
            {
                // Column-major variants of the same two scans: rows take the place of columns and
                // columns the place of rows.
                for (var cl = _presenter.CurrentCell.Column; cl < _presenter.Manager.ColumnsCount; cl++)
                {
                    for (var rw = cl == _presenter.CurrentCell.Column ? _presenter.CurrentCell.Row : 0; rw < _presenter.Manager.RowsCount; rw++)
                    {
                        if (CheckCell(_presenter.Manager.GetCell(rw, cl), true) != null)
                        {
                            return;
                        }
                    }
                }
            }
            else
            {
                for (var cl = _presenter.CurrentCell.Column; cl >= 0; cl--)
                {
                    for (var rw = cl == _presenter.CurrentCell.Column ? _presenter.CurrentCell.Row : _presenter.Manager.RowsCount - 1; rw >= 0; rw--)
                    {
                        if (CheckCell(_presenter.Manager.GetCell(rw, cl), true) != null)
                        {
                            return;
                        }
                    }
                }
            }
        }

        // Reached only when no loop returned, meaning no cell matched after the starting point.
        MessageBox.Show(LocalizationManager.GetLocalString("#Report/Search/NotFound"));
    }

    /// <summary>
    /// Найти все.
    /// </summary>
    private void FindAllButtonClick(object sender, EventArgs e)
    {
        // Passes setPosition false, so neither _lastCell nor the current cell changes. The
        // direction only sets the order of the listed results.
        AddToLast();
        _findListView.Items.Clear();
        // Suspends repainting while many items may be added. EndUpdate below must follow.
        _findListView.BeginUpdate();
        if (_findByComboBox.SelectedIndex == 0)
        {
            if (_directionComboBox.SelectedIndex == 0)
            {
                for (var rw = 0; rw < _presenter.Manager.RowsCount; rw++)
                {
                    for (var cl = 0; cl < _presenter.Manager.ColumnsCount; cl++)
                    {
                        AddItemToList(CheckCell(_presenter.Manager.GetCell(rw, cl), false), rw, cl);
                    }
                }
            }
            else
            {
                for (var rw = _presenter.Manager.RowsCount - 1; rw >= 0; rw--)
                {
                    for (var cl = _presenter.Manager.ColumnsCount - 1; cl >= 0; cl--)
                    {
                        AddItemToList(CheckCell(_presenter.Manager.GetCell(rw, cl), false), rw, cl);
                    }
                }
            }
        }
        else
        {
            if (_directionComboBox.SelectedIndex == 0)
            {
                for (var cl = 0; cl < _presenter.Manager.ColumnsCount; cl++)
                {
                    for (var rw = 0; rw < _presenter.Manager.RowsCount; rw++)
                    {
                        AddItemToList(CheckCell(_presenter.Manager.GetCell(rw, cl), false), rw, cl);
                    }
                }
            }
            else
            {
                for (var cl = _presenter.Manager.ColumnsCount - 1; cl >= 0; cl--)
                {
                    for (var rw = _presenter.Manager.RowsCount - 1; rw >= 0; rw--)
                    {
                        AddItemToList(CheckCell(_presenter.Manager.GetCell(rw, cl), false), rw, cl);
                    }
                }
            }
        }

        _findListView.EndUpdate();
        if (_findListView.Items.Count == 0)
        {
            MessageBox.Show(LocalizationManager.GetLocalString("#Report/Search/NotFound"));
        }
    }

    /// <summary>
    /// A null text means CheckCell found no match, so nothing is added. Row and column are stored
    /// 1-based as text, for example row 0, column 4 becomes "1" and "5".
    /// FindListViewSelectedIndexChanged parses these back.
    /// </summary>
    private void AddItemToList(string text, int row, int col)
    {
        if (text != null)
        {
            // Добавляем новый найденный текст
            var lst = new ListViewItem(text);
            lst.SubItems.Add((row + 1).ToString());
            lst.SubItems.Add((col + 1).ToString());
            _findListView.Items.Add(lst);
        }
    }

    private void FindListViewSelectedIndexChanged(object sender, EventArgs e)
    {
        // Acts only when exactly one item is selected. It converts the 1-based texts back to
        // zero-based coordinates.
        if (_findListView.SelectedItems.Count == 1)
        {
            var row = int.Parse(_findListView.SelectedItems[0].SubItems[1].Text) - 1;
            var col = int.Parse(_findListView.SelectedItems[0].SubItems[2].Text) - 1;
            _presenter.CurrentCell = new CellLocation { Row = row, Column = col };
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region InitializeComponent
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
            this.label1 = new System.Windows.Forms.Label();
            this._findComboBox = new System.Windows.Forms.ComboBox();
            this._caseSensCheckBox = new System.Windows.Forms.CheckBox();
            this._matchWordOnlyCheckBox = new System.Windows.Forms.CheckBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this._directionComboBox = new System.Windows.Forms.ComboBox();
            this._findByComboBox = new System.Windows.Forms.ComboBox();
            this._findAllButton = new System.Windows.Forms.Button();
            this._findNextButton = new System.Windows.Forms.Button();
            this._cancelButton = new System.Windows.Forms.Button();
            this._findListView = new System.Windows.Forms.ListView();
            this._contentHeader = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this._rowHeader = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this._columnHeader = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(136, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "#Report/Search/FindWhat";
            // 
            // _findComboBox
            // 
            this._findComboBox.FormattingEnabled = true;
            this._findComboBox.Location = new System.Drawing.Point(120, 15);
            this._findComboBox.Name = "_findComboBox";
            this._findComboBox.Size = new System.Drawing.Size(329, 21);
            this._findComboBox.TabIndex = 0;
            // 
            // _caseSensCheckBox
            // 
            this._caseSensCheckBox.AutoSize = true;
            this._caseSensCheckBox.Location = new System.Drawing.Point(281, 58);
            this._caseSensCheckBox.Name = "_caseSensCheckBox";
            this._caseSensCheckBox.Size = new System.Drawing.Size(163, 17);
            this._caseSensCheckBox.TabIndex = 3;
            this._caseSensCheckBox.Text = "#Report/Search/MatchCase";
            this._caseSensCheckBox.UseVisualStyleBackColor = true;
            // 
            // _matchWordOnlyCheckBox
            // 
            this._matchWordOnlyCheckBox.AutoSize = true;
            this._matchWordOnlyCheckBox.Location = new System.Drawing.Point(281, 87);
            this._matchWordOnlyCheckBox.Name = "_matchWordOnlyCheckBox";
            this._matchWordOnlyCheckBox.Size = new System.Drawing.Size(196, 17);
            this._matchWordOnlyCheckBox.TabIndex = 4;
            this._matchWordOnlyCheckBox.Text = "#Report/Search/MatchWholeWord";
            this._matchWordOnlyCheckBox.UseVisualStyleBackColor = true;
            this._matchWordOnlyCheckBox.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 59);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(132, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "#Report/Search/Direction";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 86);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(137, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "#Report/Search/LookOver";
            // 
            // _directionComboBox
            // 
            this._directionComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._directionComboBox.FormattingEnabled = true;
            this._directionComboBox.Location = new System.Drawing.Point(120, 56);
            this._directionComboBox.Name = "_directionComboBox";
            this._directionComboBox.Size = new System.Drawing.Size(121, 21);
            this._directionComboBox.TabIndex = 1;
            // 
            // _findByComboBox
            // 
            this._findByComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._findByComboBox.FormattingEnabled = true;
            this._findByComboBox.Location = new System.Drawing.Point(120, 83);
            this._findByComboBox.Name = "_findByComboBox";
            this._findByComboBox.Size = new System.Drawing.Size(121, 21);
            this._findByComboBox.TabIndex = 2;
            // 
            // _findAllButton
            // 
            this._findAllButton.Location = new System.Drawing.Point(148, 140);
            this._findAllButton.Name = "_findAllButton";
            this._findAllButton.Size = new System.Drawing.Size(100, 30);
            this._findAllButton.TabIndex = 5;
            this._findAllButton.Text = "#Report/Search/All";
            this._findAllButton.UseVisualStyleBackColor = true;
            this._findAllButton.Click += new System.EventHandler(this.FindAllButtonClick);
            // 
            // _findNextButton
            // 
            this._findNextButton.Location = new System.Drawing.Point(254, 140);
            this._findNextButton.Name = "_findNextButton";
            this._findNextButton.Size = new System.Drawing.Size(102, 30);
            this._findNextButton.TabIndex = 6;
            this._findNextButton.Text = "#Report/Search/Next";
            this._findNextButton.UseVisualStyleBackColor = true;
            this._findNextButton.Click += new System.EventHandler(this.FindNextButtonClick);
            // 
            // _cancelButton
            // 
            this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancelButton.Location = new System.Drawing.Point(374, 140);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(75, 30);
            this._cancelButton.TabIndex = 7;
            this._cancelButton.Text = "#Report/Search/Close";
            this._cancelButton.UseVisualStyleBackColor = true;
            this._cancelButton.Click += new System.EventHandler(this.CancelButtonClick);
            // 
            // _findListView
            // 
            this._findListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this._contentHeader,
            this._rowHeader,
            this._columnHeader});
            this._findListView.Location = new System.Drawing.Point(12, 183);
            this._findListView.Name = "_findListView";
            this._findListView.Size = new System.Drawing.Size(437, 125);
            this._findListView.TabIndex = 8;
            this._findListView.UseCompatibleStateImageBehavior = false;
            this._findListView.View = System.Windows.Forms.View.Details;
            this._findListView.SelectedIndexChanged += new System.EventHandler(this.FindListViewSelectedIndexChanged);
            // 
            // _contentHeader
            // 
            this._contentHeader.Text = "#Report/Search/Result/Content";
            this._contentHeader.Width = 290;
            // 
            // _rowHeader
            // 
            this._rowHeader.Text = "#Report/Search/Result/Row";
            this._rowHeader.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // _columnHeader
            // 
            this._columnHeader.Text = "#Report/Search/Result/Column";
            this._columnHeader.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // FindForm
            // 
            this.AcceptButton = this._findNextButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new System.Drawing.Size(461, 320);
            this.Controls.Add(this._findListView);
            this.Controls.Add(this._cancelButton);
            this.Controls.Add(this._findNextButton);
            this.Controls.Add(this._findAllButton);
            this.Controls.Add(this._findByComboBox);
            this.Controls.Add(this._directionComboBox);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this._matchWordOnlyCheckBox);
            this.Controls.Add(this._caseSensCheckBox);
            this.Controls.Add(this._findComboBox);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FindForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "#Report/Search/Title";
            this.ResumeLayout(false);
            this.PerformLayout();

    }
    #endregion

    private IContainer components;
    private Label label1;
    private ComboBox _findComboBox;
    private CheckBox _caseSensCheckBox;
    private CheckBox _matchWordOnlyCheckBox;
    private Label label2;
    private Label label3;
    private ComboBox _directionComboBox;
    private ComboBox _findByComboBox;
    private Button _findAllButton;
    private Button _findNextButton;
    private Button _cancelButton;
    private ListView _findListView;
    private ColumnHeader _contentHeader;
    private ColumnHeader _rowHeader;
    private ColumnHeader _columnHeader;
    /// <summary>
    /// Source of the grid, its size and the current cell. It is read by every search without a null
    /// check.
    /// </summary>
    private BaseDisplayPresenter _presenter;
    /// <summary>
    /// Last cell matched by Find Next in this dialog. It keeps the next search from stopping on the
    /// same cell.
    /// </summary>
    private Cell _lastCell;

    /// <summary>
    /// Static, so the history is shared by every FindForm in the process. It is ordered oldest
    /// first.
    /// </summary>
    private static List<string> _lastFind = new List<string>();

    public BaseDisplayPresenter Presenter
    {
        get { return _presenter; }
        set { _presenter = value; }
    }
}
