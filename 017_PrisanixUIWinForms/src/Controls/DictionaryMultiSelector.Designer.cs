using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Commands;

namespace Prisanix.UI.WinForms.Controls
{
  public partial class DictionaryMultiSelector
  {
    private IContainer components;
    private Prisanix.UI.WinForms.GridView.GridView _gridView;
    private ToolTip _toolTip;
    private CommandManager _commandManager;
    private ContextMenuStrip _gridContextMenu;
    private ToolStripMenuItem _searchMenu;
    private ToolStripMenuItem _addGridMenu;
    private ToolStripMenuItem _addFromExcelGridMenu;
    private ToolStripSeparator toolStripSeparator1;
    private ToolStripMenuItem _deleteGridMenu;
    private ToolStripSeparator toolStripSeparator2;
    private ToolStripMenuItem _clearGridMenu;
    private ToolStrip _toolBar;
    private ToolStripSplitButton _addButton;
    private ToolStripButton _deleteButton;
    private ToolStripSeparator toolStripSeparator3;
    private ToolStripButton _clearButton;
    private ToolStripMenuItem _addButton2;
    private ToolStripMenuItem _addExcelButton;
    private ToolStripSeparator toolStripSeparator4;
    private ToolStripMenuItem _addFromClipboardGridMenu;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      components = new Container();
      var resources = new ComponentResourceManager(typeof(DictionaryMultiSelector));
      _toolTip = new ToolTip(components);
      _gridView = new Prisanix.UI.WinForms.GridView.GridView();
      _commandManager = new CommandManager(components);
      _gridContextMenu = new ContextMenuStrip(components);
      _addGridMenu = new ToolStripMenuItem();
      _addFromExcelGridMenu = new ToolStripMenuItem();
      _addFromClipboardGridMenu = new ToolStripMenuItem();
      _searchMenu = new ToolStripMenuItem();
      toolStripSeparator1 = new ToolStripSeparator();
      _deleteGridMenu = new ToolStripMenuItem();
      toolStripSeparator2 = new ToolStripSeparator();
      _clearGridMenu = new ToolStripMenuItem();
      _toolBar = new ToolStrip();
      _addButton = new ToolStripSplitButton();
      _addButton2 = new ToolStripMenuItem();
      _addExcelButton = new ToolStripMenuItem();
      toolStripSeparator4 = new ToolStripSeparator();
      _deleteButton = new ToolStripButton();
      toolStripSeparator3 = new ToolStripSeparator();
      _clearButton = new ToolStripButton();
      _gridContextMenu.SuspendLayout();
      _toolBar.SuspendLayout();
      SuspendLayout();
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
      _gridView.Location = new Point(0, 25);
      _gridView.Name = "_gridView";
      _gridView.ParamForState = null;
      _gridView.ReadOnly = true;
      _gridView.SelectedColumn = 0;
      _gridView.SelectedRow = -1;
      _gridView.SelectedRowItem = null;
      _gridView.Selector = null;
      _gridView.ShowFooter = false;
      _gridView.ShowHeader = true;
      _gridView.Size = new Size(483, 413);
      _gridView.TabIndex = 1;
      _gridView.DoubleClick += GridViewDoubleClick;
      // 
      // _gridContextMenu
      // 
      _gridContextMenu.Items.AddRange(new ToolStripItem[]
      {
        _addGridMenu,
        _addFromExcelGridMenu,
        _addFromClipboardGridMenu,
        _searchMenu,
        toolStripSeparator1,
        _deleteGridMenu,
        toolStripSeparator2,
        _clearGridMenu
      });
      _gridContextMenu.Name = "_gridContextMenu";
      _gridContextMenu.RenderMode = ToolStripRenderMode.System;
      _gridContextMenu.Size = new Size(264, 148);
      // 
      // _addGridMenu
      // 
      _addGridMenu.Image = Properties.Resources.add;
      _addGridMenu.Name = "_addGridMenu";
      _addGridMenu.ShortcutKeys = Keys.Insert;
      _addGridMenu.Size = new Size(263, 22);
      _addGridMenu.Text = "#Add";
      // 
      // _addFromExcelGridMenu
      // 
      _addFromExcelGridMenu.Image = Properties.Resources.document_flat_add_excel;
      _addFromExcelGridMenu.Name = "_addFromExcelGridMenu";
      _addFromExcelGridMenu.Size = new Size(263, 22);
      _addFromExcelGridMenu.Text = "#Dictionary/Selector/AddFromExcel";
      // 
      // _addFromClipboardGridMenu
      // 
      _addFromClipboardGridMenu.Image = ((Image)(resources.GetObject("_addFromClipboardGridMenu.Image")));
      _addFromClipboardGridMenu.Name = "_addFromClipboardGridMenu";
      _addFromClipboardGridMenu.Size = new Size(263, 22);
      _addFromClipboardGridMenu.Text = "#Paste";
      // 
      // _searchMenu
      // 
      _searchMenu.Image = Properties.Resources.find;
      _searchMenu.Name = "_searchMenu";
      _searchMenu.ShortcutKeys = Keys.F3;
      _searchMenu.Size = new Size(263, 22);
      _searchMenu.Text = "#Search";
      // 
      // toolStripSeparator1
      // 
      toolStripSeparator1.Name = "toolStripSeparator1";
      toolStripSeparator1.Size = new Size(260, 6);
      // 
      // _deleteGridMenu
      // 
      _deleteGridMenu.Image = Properties.Resources.remove;
      _deleteGridMenu.Name = "_deleteGridMenu";
      _deleteGridMenu.ShortcutKeys = Keys.Delete;
      _deleteGridMenu.Size = new Size(263, 22);
      _deleteGridMenu.Text = "#Delete";
      // 
      // toolStripSeparator2
      // 
      toolStripSeparator2.Name = "toolStripSeparator2";
      toolStripSeparator2.Size = new Size(260, 6);
      // 
      // _clearGridMenu
      // 
      _clearGridMenu.Image = Properties.Resources.delete;
      _clearGridMenu.Name = "_clearGridMenu";
      _clearGridMenu.ShortcutKeys = Keys.Shift | Keys.Delete;
      _clearGridMenu.Size = new Size(263, 22);
      _clearGridMenu.Text = "#Clear";
      // 
      // _toolBar
      // 
      _toolBar.GripStyle = ToolStripGripStyle.Hidden;
      _toolBar.Items.AddRange(new ToolStripItem[]
      {
        _addButton,
        toolStripSeparator4,
        _deleteButton,
        toolStripSeparator3,
        _clearButton
      });
      _toolBar.Location = new Point(0, 0);
      _toolBar.Name = "_toolBar";
      _toolBar.RenderMode = ToolStripRenderMode.System;
      _toolBar.Size = new Size(483, 25);
      _toolBar.TabIndex = 5;
      // 
      // _addButton
      // 
      _addButton.DropDownButtonWidth = 18;
      _addButton.DropDownItems.AddRange(new ToolStripItem[]
      {
        _addButton2,
        _addExcelButton
      });
      _addButton.Image = Properties.Resources.add;
      _addButton.ImageTransparentColor = Color.Magenta;
      _addButton.Name = "_addButton";
      _addButton.Size = new Size(75, 22);
      _addButton.Text = "#Add";
      // 
      // _addButton2
      // 
      _addButton2.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
      _addButton2.Image = Properties.Resources.add;
      _addButton2.Name = "_addButton2";
      _addButton2.ShortcutKeys = Keys.Insert;
      _addButton2.Size = new Size(263, 22);
      _addButton2.Text = "#Add";
      // 
      // _addExcelButton
      // 
      _addExcelButton.Image = Properties.Resources.document_flat_add_excel;
      _addExcelButton.Name = "_addExcelButton";
      _addExcelButton.Size = new Size(263, 22);
      _addExcelButton.Text = "#Dictionary/Selector/AddFromExcel";
      // 
      // toolStripSeparator4
      // 
      toolStripSeparator4.Name = "toolStripSeparator4";
      toolStripSeparator4.Size = new Size(6, 25);
      // 
      // _deleteButton
      // 
      _deleteButton.Image = Properties.Resources.remove;
      _deleteButton.ImageTransparentColor = Color.Magenta;
      _deleteButton.Name = "_deleteButton";
      _deleteButton.Size = new Size(67, 22);
      _deleteButton.Text = "#Delete";
      // 
      // toolStripSeparator3
      // 
      toolStripSeparator3.Name = "toolStripSeparator3";
      toolStripSeparator3.Size = new Size(6, 25);
      // 
      // _clearButton
      // 
      _clearButton.Image = Properties.Resources.delete;
      _clearButton.ImageTransparentColor = Color.Magenta;
      _clearButton.Name = "_clearButton";
      _clearButton.Size = new Size(61, 22);
      _clearButton.Text = "#Clear";
      // 
      // DictionaryMultiSelector
      // 
      AutoScaleDimensions = new SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      ContextMenuStrip = _gridContextMenu;
      Controls.Add(_gridView);
      Controls.Add(_toolBar);
      Name = "DictionaryMultiSelector";
      Size = new Size(483, 438);
      _gridContextMenu.ResumeLayout(false);
      _toolBar.ResumeLayout(false);
      _toolBar.PerformLayout();
      ResumeLayout(false);
      PerformLayout();
    }
  }
}
