/*
 * Keeps a duplicate-free list of dictionary item codes and shows it in a read-only grid. Items
 * arrive from the dictionary selection dialog, from Excel files that are picked or dropped, from
 * the clipboard and from the embedded search box. Every one of these paths calls
 * AddElementInternal, which loads the item, applies the type and status filters and reuses an
 * existing row for a code already present. On success the caller refreshes the grid, selects the
 * last added row and raises SelectedCodesChanged. Delete, Clear and the Codes setter raise the
 * same event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.GridView;
using Prisanix.Core;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.WinForms.Controls
{
  /// <summary>
  ///   Компонент для выбора элементов из справочника.
  /// </summary>
  public partial class DictionaryMultiSelector : UserControl, ISelector, IGridSelector
  {
    /// <summary>
    /// Backing store bound as the grid's DataSource. Rows are matched by Code only, through
    /// ListItem.Equals.
    /// </summary>
    private readonly List<ListItem> _list = new List<ListItem>();
    /// <summary>
    /// Created in the constructor by InitSearch, but its events are attached only in OnLoad.
    /// </summary>
    private DictionarySingleSelector _searchSelector;

    public DictionaryMultiSelector(string dictionaryName, DictionaryStatusFilter statusFilter, DictionaryTypeFilter typeFilter)
    {
      InitializeComponent();
      DictionaryName = dictionaryName;
      DictionaryStatus = statusFilter;
      DictionaryType = typeFilter;

      // Each Command ties one action to all of its toolbar buttons and menu items. The delete and
      // clear commands take DeleteUpdate as their first argument, so they follow whether the list
      // has rows.
      _commandManager.Commands.Add(new Command(Add, _addButton, _addButton2, _addGridMenu));
      _commandManager.Commands.Add(new Command(AddFromExcel, _addExcelButton, _addFromExcelGridMenu));
      // The lambda reads _searchSelector when the command runs. By then InitSearch has assigned
      // it.
      _commandManager.Commands.Add(new Command(() => { _searchSelector.Focus(); }, _searchMenu));
      _commandManager.Commands.Add(new Command(DeleteUpdate, Delete, _deleteButton, _deleteGridMenu));
      _commandManager.Commands.Add(new Command(DeleteUpdate, Clear, _clearButton, _clearGridMenu));
      _commandManager.Commands.Add(new Command(PasteUpdate, ProcessClipBoardData, _addFromClipboardGridMenu));
      _gridView.Columns.Add(new DictStatusColumn { FieldName = "ImageIndex" });
      _gridView.Columns.Add(new DecimalColumn { Width = 70, HeaderText = LocalHelper.GetLocalString("#SystemFields/Code"), FieldName = "Code", DecimalScale = 0 });
      _gridView.Columns.Add(new TextColumn { HeaderText = LocalHelper.GetLocalString("#SystemFields/Name"), FieldName = "Name" });
      _gridView.DataSource = _list;
      _gridView.CustomProcessCmdKey += GridViewCustomProcessCmdKey;
      // Index 2 is the Name text column, the third column added above.
      _gridView.SelectedColumn = 2;
      _gridView.AllowMultiSelect = true;
      _gridView.AllowDrop = true;

      _gridView.DragEnter += GridViewOnDragEnter;
      _gridView.DragDrop += GridViewOnDragDrop;

      // Must follow the property assignments, because InitSearch copies DictionaryName,
      // DictionaryType and DictionaryStatus into the search selector. Changing these properties
      // later does not update that selector.
      InitSearch();
      // The search selector is not added to components, so it is disposed here.
      Disposed += delegate { _searchSelector?.Dispose(); };
    }

    /// <summary>
    /// Reads KApp.Context again on every access.
    /// </summary>
    private KAppContext AppContext => KApp.Context;

    private void InitSearch()
    {
      _searchSelector = new DictionarySingleSelector(DictionaryName)
      {
        SelectMode = true,
        ShowSelectButton = false,
        ShowClearButton = false,
        ChangeTextOnSelect = false,
        Width = DpiHelper.TranslateWidth(200),
        AutoSize = false,
        MinimumSize = new Size(DpiHelper.TranslateWidth(200), DpiHelper.TranslateHeight(25)),
        ShowHeadersInAutoComplete = true,
        SkipLostFocusSelection = true,
        DropDownWidth = DpiHelper.TranslateWidth(700),
        DictionaryType = DictionaryType,
        DictionaryStatus = DictionaryStatus
      };
      // Hosts the search selector inside the toolbar, aligned to the right.
      var _searchSelectorHost = new ToolStripControlHost(_searchSelector)
      {
        Visible = true,
        AutoSize = false,
        Alignment = ToolStripItemAlignment.Right
      };
      _toolBar.Items.Add(_searchSelectorHost);
      // Adds two scaled pixels to the toolbar height, on top of its designer height of 25.
      _toolBar.Height += DpiHelper.TranslateHeight(2);
    }

    protected override void OnLoad(EventArgs e)
    {
      _searchSelector.SetColumnsFromMetadata();
      _searchSelector.SetPlaceHolder(LocalHelper.GetLocalString("#Search"));
      _searchSelector.CustomProcessCmdKey += SearchSelectorCustomProcessCmdKey;
      // A zero code is ignored. Otherwise the handler adds the chosen code to this list itself,
      // and it returns false in both cases.
      _searchSelector.BeforeSelectedCodeChanged += delegate(int dictCode)
                                                   {
                                                     if (dictCode != 0)
                                                     {
                                                       AddElementAndRefresh(dictCode);
                                                     }
                                                     return false;
                                                   };

      base.OnLoad(e);
    }

    private bool SearchSelectorCustomProcessCmdKey(ref Message msg, Keys keyData)
    {
      // Escape or Tab sends focus back to the grid and reports the key as handled.
      if (keyData == Keys.Escape || keyData == Keys.Tab)
      {
        _gridView.Focus();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Files are processed one at a time. A failure on one file is logged and the remaining files
    /// are still read.
    /// </summary>
    private void GridViewOnDragDrop(object sender, DragEventArgs dragEventArgs)
    {
      var files = (string[])dragEventArgs.Data.GetData(DataFormats.FileDrop);
      foreach (var f in files)
      {
        try
        {
          // Only the first column of each row is used. Values are converted to int and anything
          // not positive is dropped, so a row holding 0 contributes nothing.
          int[] codes = ExcelHelper.ReadExcelFile(f).Rows.Cast<DataRow>().Select(row => row[0].ToInt32()).Where(c => c > 0).ToArray();
          AddElementsAndRefresh(codes);
        }
        catch (Exception ex)
        {
          AppContext.Log.WriteError(ex);
        }
      }
    }

    private void GridViewOnDragEnter(object sender, DragEventArgs dragEventArgs)
    {
      // Only file drops get the Copy effect. Other data keeps the default effect and is not
      // dropped.
      if (dragEventArgs.Data.GetDataPresent(DataFormats.FileDrop))
      {
        dragEventArgs.Effect = DragDropEffects.Copy;
      }
    }

    private void ProcessClipBoardData()
    {
      // The list form of the clipboard takes priority. The single-integer form is tried only when
      // the list read returns null.
      var ints = ApplicationBootstrap.GetClipBoardDataAsEnumerable();
      if (ints != null)
      {
        AddElementsAndRefresh(ints.ToArray());
        return;
      }
      int code = ApplicationBootstrap.GetClipBoardDataAsInt();
      // A single pasted value is added only when it is positive.
      if (code > 0)
      {
        AddElementAndRefresh(code);
      }
    }

    private bool PasteUpdate()
    {
      return true;
    }

    private bool GridViewCustomProcessCmdKey(ref Message msg, Keys keyData)
    {
      KeyEventArgs key = new KeyEventArgs(keyData);
      // Modifiers must match exactly. Ctrl+V and Shift+Insert paste, while a combination such as
      // Ctrl+Shift+V falls through and returns false.
      if ((key.Alt == false) && (key.Shift == false) && (key.Control == true) && (key.KeyCode == Keys.V))
      {
        ProcessClipBoardData();
        return true;
      }
      if ((key.Alt == false) && (key.Shift == true) && (key.Control == false) && (key.KeyCode == Keys.Insert))
      {
        ProcessClipBoardData();
        return true;
      }
      return false;
    }

    private void Add()
    {
      if (string.IsNullOrEmpty(DictionaryName))
      {
        UiServices.Current.Dialogs.ShowError("Dictionary not selected.", null, null);
        return;
      }
      
      // The selected row's code is passed as the starting parent for the dialog. It stays 0 when
      // no valid row is selected, for example when SelectedRow is -1.
      int parentCode = 0;
      if ((0 <= _gridView.SelectedRow) && (_gridView.SelectedRow < _list.Count))
      {
        parentCode = _list[_gridView.SelectedRow].Code;
      }

      UiServices.Current.Dialogs.SelectDictionary(DictionaryName, DictionaryFormName, parentCode, 0, OnSelect, null, null, true, null, this, true);
    }

    /// <summary>
    /// Checks whether an item is already in the list. Only QueryResult items are checked, by their
    /// "Code" value, and any other object gives false.
    /// </summary>
    public bool IsSelected(object item)
    {
      var d = item as QueryResult;
      if (d != null)
      {
        var code = (int)d["Code"];
        return _list.Any(li => li.Code == code);
      }
      return false;
    }

    /// <summary>
    /// Adds each chosen item in turn, so the grid is refreshed and the event raised once per added
    /// item.
    /// </summary>
    private bool OnSelect(DictionaryObject[] dicts)
    {
      foreach (var dict in dicts)
      {
        AddElementAndRefresh(dict.Code);
      }
      return true;
    }

    private void AddFromExcel()
    {
      // A null table means no file was read, and nothing changes.
      DataTable table = ExcelHelper.SelectAndReadExcelFile();
      if (table != null)
      {
        int[] codes = table.Rows.Cast<DataRow>().Select(row => row[0].ToInt32()).Where(c => c > 0).ToArray();
        AddElementsAndRefresh(codes);
      }
    }

    private void AddFilter(MethodContext context)
    {
      DictionaryMetadata meta = AppContext.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == DictionaryName);
      if (meta == null)
      {
        return;
      }
      
      List<DictionaryListFilterField> filter = new List<DictionaryListFilterField>();
      if ((DictionaryStatus == DictionaryStatusFilter.NotDeleted) || (DictionaryStatus == DictionaryStatusFilter.Deleted))
      {
        filter.Add(new DictionaryListFilterField
        {
          Operation = WhereOperation.Equal,
          Value = DictionaryStatus == DictionaryStatusFilter.Deleted,
          FieldName = DictionaryMetadata.DeletedFieldName
        });
      }

      if ((DictionaryType == DictionaryTypeFilter.Elements) || (DictionaryType == DictionaryTypeFilter.Groups))
      {
        filter.Add(new DictionaryListFilterField
        {
          Operation = WhereOperation.Equal,
          Value = DictionaryType == DictionaryTypeFilter.Groups ? 1 : 0,
          FieldName = DictionaryMetadata.IsGroupFieldName
        });
      }

      context["Filter"].SetValue(filter);
    }

    /// <summary>
    /// Enables Delete and Clear only while the list has at least one row.
    /// </summary>
    private bool DeleteUpdate()
    {
      return _list.Count > 0;
    }

    private void Delete()
    {
      if (
        ((0 <= _gridView.SelectedRow) && (_gridView.SelectedRow < _list.Count))
        || _gridView.SelectedRows.Any()
        )
      {
        // Multi-selection takes priority over the single selected row.
        if (_gridView.SelectedRows.Any())
        {
          // Rows are removed from the highest index down, so earlier removals don't shift the ones
          // still pending. For selected rows 1 and 3, row 3 goes first and then row 1; in
          // ascending order, removing 1 first would make index 3 point at the former fourth row.
          foreach (var r in _gridView.SelectedRows.OrderByDescending(i => i).ToArray())
          {
            _list.RemoveAt(r);
          }
          // The stored selection indexes are stale once rows have been removed, so they are
          // cleared.
          _gridView.ClearSelectedRows();
        } else
        {
          _list.RemoveAt(_gridView.SelectedRow);
        }
        _gridView.RefreshStates();
        RaiseSelectedCodesChanged();
      }
    }

    private void Clear()
    {
      _list.Clear();
      // Clear raises SelectedCodesChanged even when the list was already empty.
      _gridView.Invalidate(true);
      RaiseSelectedCodesChanged();
    }

    /// <summary>
    ///   Добавить элемент в конец списка (если его еще нет)
    /// </summary>
    /// <param name="code"> код добавляемого элемента </param>
    public void AddElementAndRefresh(int code)
    {
      // A code already in the list returns its existing index. That still counts as success: the
      // row is selected and the event is raised.
      int index = AddElementInternal(code);
      if (index >= 0)
      {
        _gridView.RefreshStates();
        _gridView.SelectedRow = index;
        RaiseSelectedCodesChanged();
      }
    }

    /// <summary>
    ///   Добавить сразу несколько элементов в конец списка (при этом добавится только те, которых еще нет в списке).
    /// </summary>
    /// <param name="codes"> коды элементов для добавления </param>
    public void AddElementsAndRefresh(int[] codes)
    {
      // Keeps the last non-negative index. For codes [5, 9, 7] where 9 is not found, the indexes
      // are [0, -1, 1], and the fold goes -1 → 0 → 0 → 1, so row 1 is selected.
      var lastIndex = codes.Select(AddElementInternal).Aggregate(-1, (current, index) => index >= 0 ? index : current);
      if (lastIndex >= 0)
      {
        _gridView.RefreshStates();
        _gridView.SelectedRow = lastIndex;
        RaiseSelectedCodesChanged();
      }
    }

    private int AddElementInternal(int code)
    {
      DictionaryObject dict = AppContext.Repository.GetDictionaryItem(DictionaryName, code);
      if (dict == null)
      {
        // Only used as the target of the console message below.
        BaseForm form = this.FindBaseForm();
        // An unknown positive code is reported to the console. Zero or negative codes fail without
        // a message.
        if (code > 0)
        {
          DictionaryMetadata dm = AppContext.Metadata.Dictionaries.FirstOrDefault(d => d.ObjectName == DictionaryName);
          // Uses the dictionary's localized name when its metadata is found, and falls back to
          // DictionaryName otherwise.
          var msg = string.Format(LocalHelper.GetLocalString("#Dictionary/Selector/ElementNotFound"), code, LocalHelper.LocalizeText(dm?.LocalName) ?? DictionaryName);
          ApplicationBootstrap.WriteToConsole(form, new ConsoleMessage { Type = MessageType.Error, Message = msg, Details = msg });
        }
        return -1;
      }
      return AddElement(dict);
    }

    private int AddElement(DictionaryObject dict)
    {
      if (dict == null)
      {
        return -1;
      }
      // Elements rejects groups and Groups rejects non-groups. Any other type filter value accepts
      // both.
      switch (DictionaryType)
      {
        case DictionaryTypeFilter.Elements:
          if (dict.IsGroup)
          {
            return -1;
          }
          break;
        case DictionaryTypeFilter.Groups:
          if (!dict.IsGroup)
          {
            return -1;
          }
          break;
      }

      // NotDeleted rejects deleted items and Deleted accepts only deleted ones. Any other status
      // filter value accepts both.
      switch (DictionaryStatus)
      {
        case DictionaryStatusFilter.NotDeleted:
          if (dict.IsDeleted)
          {
            return -1;
          }
          break;

        case DictionaryStatusFilter.Deleted:
          if (!dict.IsDeleted)
          {
            return -1;
          }
          break;
      }

      // A temporary ListItem works as the search key, because Equals compares Code only.
      int index = _list.IndexOf(new ListItem(dict.Code));
      if (index < 0)
      {
        index = _list.Count;
        // The display name is taken from the item's ToString.
        _list.Add(new ListItem(dict.Code) { Name = dict.ToString(), Deleted = dict.IsDeleted ? 1 : 0, IsGroup = dict.IsGroup });
      }

      return index;
    }


    public event EventHandler SelectedCodesChanged;


    public void RaiseSelectedCodesChanged()
    {
      SelectedCodesChanged?.Invoke(this, EventArgs.Empty);
    }


    /// <summary>
    /// Joins the display names in list order, for example "A, B". An empty list gives an empty
    /// string.
    /// </summary>
    public override string ToString()
    {
      return string.Join(", ", _list.Select(i => i.Name).ToArray());
    }

    public string DictionaryName { get; set; }
    public string DictionaryFormName { get; set; }
    public DictionaryStatusFilter DictionaryStatus { get; set; }
    public DictionaryTypeFilter DictionaryType { get; set; }

    [Browsable(false)]
    public IEnumerable<int> Codes
    {
      get
      {
        // Deferred LINQ query, so enumerating it later reflects the list as it is at that time.
        return _list.Select(item => item.Code);
      }
      set
      {
        // Replaces the whole list. SelectedCodesChanged is raised by Clear, and raised again if
        // any code is added.
        Clear();
        if (value != null)
        {
          AddElementsAndRefresh(value.ToArray());
        }
      }
    }

    [Browsable(false)]
    public bool HaveElements => _list.Count > 0;

    /// <summary>
    ///   Handle any double click on inner grid
    /// </summary>
    private void GridViewDoubleClick(object sender, EventArgs e)
    {
      BaseForm owner = this.FindBaseForm();
      // Only a Ctrl+double-click on a valid row opens the item, and the owning form's modal state
      // is passed along.
      if (((ModifierKeys & Keys.Control) == Keys.Control) && (0 <= _gridView.SelectedRow) && (_gridView.SelectedRow < _list.Count))
      {
        DictionaryUtils.Open(DictionaryName, _list[_gridView.SelectedRow].Code, owner != null && owner.Modal, false, owner);
      }
    }

    private class ListItem
    {
      public int Deleted { get; set; }
      /// <summary>
      /// Derived from IsGroup: 1 for a group and 0 for an element.
      /// </summary>
      public int Type => IsGroup ? 1 : 0;
      public int Code { get; }
      public bool IsGroup { get; set; }
      public string Name { get; set; }

      public ListItem(int code)
      {
        Code = code;
      }

      /// <summary>
      /// Identity is the code alone, so Name, Deleted and IsGroup do not affect equality or
      /// hashing.
      /// </summary>
      public override bool Equals(object obj)
      {
        var lib = obj as ListItem;
        return (lib != null) && (lib.Code == Code);
      }

      public override int GetHashCode()
      {
        return Code;
      }
    }
  }
}
