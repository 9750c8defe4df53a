/*
 * Shows the items of one dictionary as a grid of touch tiles and lets the user walk down into
 * group items and back up through root and up panels. ProcessMetadata has to run before the
 * control loads, because sizing, the permission check and every refresh read what it stores. On
 * load the control subscribes to application events, checks read permission, fills the list and
 * hooks shortcut keys into the host form. RefreshList either builds tiles straight from FixedCodes
 * at the top level or calls a configured service method asynchronously. BuildTiles then rebuilds
 * all tiles or updates the existing ones in place, and a tile click records the code, raises
 * Selected and, for a group, descends into it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Query;
using Prisanix.Users;
using CellReport.WinForms;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    public class DictionaryListTouchControl : GestureControl, IEventSubscriber, IRefreshActionReceiver, ISearchActionReceiver
    {
        /// <summary>
        /// Latest query result from the service call; BuildTiles rewinds and reads it from the
        /// start.
        /// </summary>
        Query.QueryResult _data;
        DictionaryListTouchControlMetadata _controlMetadata;
        DictionaryMetadata _dictionaryMetadata;
        /// <summary>
        /// True while a service request is outstanding; it blocks further service refreshes and
        /// makes EventReceived ignore incoming events.
        /// </summary>
        bool _inRefresh;
        /// <summary>
        /// Id of the newest request; a reply carrying any other id is ignored, so only the latest
        /// request's result is shown. The FixedCodes path also assigns a new id, which discards any
        /// service reply still pending.
        /// </summary>
        string _lastRequestId;
        /// <summary>
        /// Set once in OnLoad from the user's role; while false, RefreshList returns without doing
        /// anything.
        /// </summary>
        bool _canBeRead;

        public event Action<Objects.DictionaryObject> Selected;
        /// <summary>
        /// Group whose children are shown; null means the top level.
        /// </summary>
        Objects.DictionaryObject _parent;
        /// <summary>
        /// Parent used by the last BuildTiles; comparing it with _parent decides between a full
        /// rebuild and an in-place update.
        /// </summary>
        Objects.DictionaryObject _prevParent;
        /// <summary>
        /// Keys.None turns off both shortcut handling and tile numbering.
        /// </summary>
        Keys _keyModifier;

        KAppContext AppContext => KApp.Context;

        BaseForm _baseForm;
        /// <summary>
        /// Host form, found on first use and then cached; null while the control is not inside a
        /// BaseForm.
        /// </summary>
        BaseForm BaseForm => _baseForm ?? (_baseForm = ControlsHelper.FindBaseForm(this));

        private IEnumerable<int> _fixedCodes;

        /// <summary>
        /// Only save events are requested from the event hub.
        /// </summary>
        public IEnumerable<string> Events => new [] {"AfterSaveObject"};

        public IEnumerable<int> FixedCodes
        {
            get => _fixedCodes;

            // Assigning a new set refreshes at once; the codes are used only while no group is
            // open.
            set
            {
                _fixedCodes = value;

                RefreshList();
            }
        }

        protected override void OnPan(PanEventArgs e)
        {
            // No scrolling when the panel has no vertical scrollbar or the gesture has no vertical
            // movement.
            if(!_layoutPanel.VerticalScroll.Visible || e.PanOffset.Y == 0)
                return;

            base.OnPan(e);

            // Dragging down lowers the scroll value, e.g. value 200 and offset 30 give 170, which
            // is then clamped to the range 0 to Maximum.
            var newValue = _layoutPanel.VerticalScroll.Value - e.PanOffset.Y;

            _layoutPanel.VerticalScroll.Value = Math.Min(_layoutPanel.VerticalScroll.Maximum, Math.Max(0, newValue));
        }

        private bool IsModal()
        {
            return BaseForm != null && BaseForm.Modal;
        }

        public DictionaryListTouchControl()
        {
            InitializeComponent();

            // The subscription itself is made in OnLoad; this handler removes it when the control
            // is disposed.
            if (AppContext != null)
                Disposed += (s, e) => AppContext?.Events.RemoveSubscriber(this);

            _toRootButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(177, 181, 186);

            _toUpButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(177, 181, 186);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if(AppContext != null)
            {
                AppContext.Events.AddSubscriber(this);

                // Needs _dictionaryMetadata from ProcessMetadata; true only if the dictionary's
                // name is among those the role may read.
                _canBeRead = AppContext.Users.CurrentUser.Role.GetDictionariesWhichCanBe(AppContext, DictionaryPermission.PermissionType.Read).Any(d =>
                    d == _dictionaryMetadata.ObjectName);

                RefreshList();

                // Returning true tells the form that the key was handled.
                BaseForm.CustomProcessCmdKeys += keys =>
                    {
                        if(_keyModifier == Keys.None)
                            return false;

                        // Modifier plus Back goes up one level, but only while the up panel is in
                        // the layout, that is, below the first level.
                        if (keys == (_keyModifier | Keys.Back))
                        {
                            if(_layoutPanel.Controls.OfType<Panel>().Any(p => p == _toUpPanel))
                            {
                                ToUpPanelClick(_toUpPanel, EventArgs.Empty);

                                return true;
                            }
                        }
                        else if (keys == (_keyModifier | Keys.OemPipe))
                        {
                            // Modifier plus OemPipe returns to the top level, but only while the
                            // root panel is shown.
                            if (_layoutPanel.Controls.OfType<Panel>().Any(p => p == _toRootPanel))
                            {
                                ToRootPanelClick(_toRootPanel, EventArgs.Empty);

                                return true;
                            }
                        }

                        // Any other combination selects the tile whose ShortCut, combined with the
                        // modifier, equals the pressed keys.
                        var tile = _layoutPanel.Controls.OfType<DictionaryListTouchTileControl>().ToList()
                            .FirstOrDefault(t => keys == (_keyModifier | t.ShortCut));

                        if(tile != null)
                        {
                            TileSelect(tile, EventArgs.Empty);

                            return true;
                        }

                        return false;
                    };
            }
        }

        /// <summary>
        /// Stores the metadata, gives both navigation panels the DPI-scaled tile size, resolves the
        /// dictionary metadata by name and parses the key modifier. Throws PrisanixException when
        /// the control metadata, or the dictionary it names, is missing.
        /// </summary>
        internal void ProcessMetadata(DictionaryListTouchControlMetadata metadata)
        {
            _controlMetadata = metadata;

            if(_controlMetadata == null)
                throw new PrisanixException("DictionaryList metadata is null.");

            _toRootPanel.Width = DpiHelper.TranslateWidth(_controlMetadata.TileWidth);
            _toRootPanel.Height = DpiHelper.TranslateHeight(_controlMetadata.TileHeight);

            _toUpPanel.Width = DpiHelper.TranslateWidth(_controlMetadata.TileWidth);
            _toUpPanel.Height = DpiHelper.TranslateHeight(_controlMetadata.TileHeight);

            if (AppContext != null)
            {
                _dictionaryMetadata = AppContext.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == _controlMetadata.DictionaryName);

                if (_dictionaryMetadata == null)
                    throw new PrisanixException("Dictionary metadata is null.");
            }

            // The text must be a Keys name, or comma-separated names; Enum.Parse throws on
            // anything else.
            if(!string.IsNullOrEmpty(metadata.KeyModifier))
                _keyModifier = (Keys)Enum.Parse(typeof(Keys), metadata.KeyModifier);
        }

        public void Search(string str)
        {
            // nothing
        }

        /// <summary>
        /// Only events for this dictionary are handled, and they are dropped while a service
        /// refresh is in progress.
        /// </summary>
        public void EventReceived(EventData data)
        {
            if(data is ObjectEventData objEvent && _dictionaryMetadata.ObjectName == objEvent.ObjectName)
            {
                if(!_inRefresh)
                {
                    // Waits about 100 ms on the thread pool, then marshals ProcessEvent onto the
                    // main form's UI thread with BeginInvoke, because it touches controls.
                    Task.Run(async () => await Task.Delay(100))
                        .ContinueWith(task => ControlsHelper.MainForm.BeginInvoke((Action)(() => ProcessEvent(objEvent))));
                }
            }
        }

        /// <summary>
        /// Refreshes only when the saved item affects the shown level. For multi-level dictionaries
        /// that means the item is a child of the current parent, is the parent itself, or is one of
        /// the parent's ancestors; any other found item is ignored. Flat dictionaries and items not
        /// found in the repository always refresh.
        /// </summary>
        void ProcessEvent(ObjectEventData objEvent)
        {
            if (_dictionaryMetadata.CountOfLevels > 0)
            {
                var code = Convert.ToInt32(objEvent.Code);

                var dictObj = AppContext.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, code);

                if(dictObj != null)
                {
                    if (dictObj.Parent?.Code != _parent?.Code && dictObj.Code != _parent?.Code)
                    {
                        if (_parent != null)
                        {
                            // Ancestor fields are the parent field name followed by 1 up to
                            // CountOfLevels minus 1; e.g. three levels check the suffixes 1 and 2.
                            for (int i = 1; i < _dictionaryMetadata.CountOfLevels; i++)
                            {
                                if (((int) _parent[DictionaryMetadata.ParentFieldName + i]) == dictObj.Code)
                                {
                                    RefreshList();
                                    return;
                                }
                            }
                        }

                        return;
                    }
                }
            }

            RefreshList();
        }

        void RefreshList(Action onRefresh = null, bool tryToSetCurrectCode = true)
        {
            try
            {
                // Quietly does nothing before load, without read permission, or outside a
                // BaseForm.
                if (AppContext == null || !_canBeRead || BaseForm == null)
                    return;

                // At the top level with fixed codes, tiles are built synchronously from the
                // repository, and no service call is made.
                if(FixedCodes != null && _parent == null)
                {
                    _lastRequestId = Guid.NewGuid().ToString();

                    _inRefresh = false;

                    BuildTiles(FixedCodes);

                    return;
                }

                // Only one service request runs at a time; a call made meanwhile is dropped, not
                // queued.
                if(_inRefresh)
                    return;
                
                _lastRequestId = Guid.NewGuid().ToString();

                _inRefresh = true;

                var serviceName = _controlMetadata.ServiceName;

                // With no service in the metadata, the form's default service is used.
                if (string.IsNullOrEmpty(serviceName))
                {
                    var formMetadata = BaseForm.Root.BaseMetadata as FormMetadata;
                    if (formMetadata != null)
                    {
                        serviceName = formMetadata.DefaultServiceName;
                    }
                }

                var service = AppContext.Services.GetService(serviceName);
                if (service == null)
                {
                    throw new ApplicationException("Service '" + serviceName + "' not found.");
                }

                if (service.MetaData.Methods.FirstOrDefault(m => m.Name == _controlMetadata.MethodName) == null)
                {
                    throw new ApplicationException("Method '" + serviceName + "." + _controlMetadata.MethodName + "' not found.");
                }

                var methodContext = service.CreateContext(_controlMetadata.MethodName);

                var sortBy = DictionaryMetadata.NameFieldName;
                var sortAsc = true;

                // Query options are written into the shared form context, so they stay there after
                // the call; Parent 0 stands for the top level.
                var formContext = BaseForm.Context;
                formContext["NoTree"] = true;

                formContext["SortBy"] = sortBy;
                formContext["SortAsc"] = sortAsc;
                formContext["Parent"] = _parent?.Code ?? 0;
                formContext["UseGrouping"] = true;
                formContext["DictionaryListControl"].SetValue(_controlMetadata.Clone());

                // The filter always starts with Deleted equal to false, followed by the metadata's
                // filters.
                var filter = new List<DictionaryListFilterField>();

                filter.Add(new DictionaryListFilterField()
                {
                    Operation = WhereOperation.Equal,
                    Value = false,
                    FieldName = DictionaryMetadata.DeletedFieldName
                });

                foreach (var dictionaryListFilterField in _controlMetadata.Filter)
                {
                    // A parameter value is resolved from the form context on a clone, which leaves
                    // the metadata's filter unchanged; a literal filter is passed as it is.
                    if (Builder.BaseControlAdapter.DataIsParameter(dictionaryListFilterField.Value))
                    {
                        var newfilterItem = (DictionaryListFilterField)dictionaryListFilterField.Clone();

                        newfilterItem.Value = formContext[Builder.BaseControlAdapter.NormalizeParamName(
                                (string)dictionaryListFilterField.Value)]
                            .GetValue();

                        filter.Add(newfilterItem);
                    }
                    else
                    {
                        filter.Add(dictionaryListFilterField);
                    }
                }

                methodContext["Filter"].SetValue(filter);

                formContext.FillMethodContext(methodContext);

                // Assigned after the form values are copied into the method context.
                methodContext["HideDeleted"] = true;

                var formRequest = new AsyncFormRequest(AppContext, BaseForm);

                formRequest.InvokeServiceMethod(
                    service,
                    methodContext,
                    _lastRequestId,
                    (requestId, resultContext) =>
                    {
                        // A null result or a stale request id is ignored.
                        if (resultContext != null && requestId == _lastRequestId)
                        {
                            _data = resultContext["Result"].GetValue() as QueryResult;

                            _inRefresh = false;

                            // onRefresh runs before the tiles are built.
                            onRefresh?.Invoke();

                            if (!resultContext["Parent"].IsNull())
                            {
                                var parentCode = (int) resultContext["Parent"];
                            }

                            BuildTiles();
                            
                        }
                    });
            }
            catch (Exception e)
            {
                // Clears the flag so later refreshes can run, then reports the error to the form
                // console and the log.
                _inRefresh = false;

                ApplicationBootstrap.WriteToConsole(BaseForm,
                    new ConsoleMessage
                    {
                        Type = MessageType.Error,
                        Message = e.Message,
                        Details = e.ToString()
                    });

                KApp.Context.Log.WriteError(e);
            }
        }

        /// <summary>
        /// Code of the selected tile, or 0 when none is selected; BuildTiles uses it to keep the
        /// selection.
        /// </summary>
        int GetCurrentCode()
        {
            foreach (var control in _layoutPanel.Controls)
            {
                if(control is DictionaryListTouchTileControl tile && tile.Selected)
                {
                    return tile.Object.Code;
                }
            }

            return 0;
        }

        /// <summary>
        /// The navigation panels are reused, so they are removed but not disposed; every other
        /// child is disposed before the collection is cleared.
        /// </summary>
        void LayoutPanelControlClear()
        {
            foreach(Control ctrl in _layoutPanel.Controls.Cast<Control>().ToList())
            {
                if(ctrl != _toRootPanel && ctrl != _toUpPanel)
                    ctrl?.Dispose();
            }

            _layoutPanel.Controls.Clear();
        }

        /// <summary>
        /// Rebuilds everything when the parent changed or the row count differs from the tile
        /// count. Otherwise tiles are reused by position, e.g. same group with 5 rows and 5 tiles:
        /// each tile gets its row's object and a fresh selection.
        /// </summary>
        void BuildTiles()
        {
            var code = GetCurrentCode();

            var oldCount = _layoutPanel.Controls.OfType<DictionaryListTouchTileControl>().Count();

            if (_parent?.Code != _prevParent?.Code || _data.Count != oldCount)
            {
                LayoutPanelControlClear();

                AddUpButtons();

                _data.ToBegin();

                while (_data.Read())
                {
                    var item = _data.GetCurrent() as Objects.DictionaryObject;
                    
                    AddTile(code, item);
                }
            }
            else
            {
                var ctrls = _layoutPanel.Controls.OfType<DictionaryListTouchTileControl>().ToList();

                _data.ToBegin();

                while (_data.Read())
                {
                    var item = _data.GetCurrent() as Objects.DictionaryObject;

                    // Uses _data.Position as the index into the existing tiles, which are in row
                    // order.
                    ctrls[_data.Position].Object = item;

                    ctrls[_data.Position].Selected = item.Code == code;
                }
            }

            _prevParent = _parent;
        }

        /// <summary>
        /// An empty code list clears the panel, navigation panels included. In a rebuild, codes
        /// missing from the repository get no tile. In an update, a missing code leaves its tile
        /// untouched, but the index still advances.
        /// </summary>
        void BuildTiles(IEnumerable<int> codes)
        {
            if (codes != null && !codes.Any())
            {
                LayoutPanelControlClear();

                return;
            }

            var code = GetCurrentCode();

            var ctrls = _layoutPanel.Controls.OfType<DictionaryListTouchTileControl>().ToList();

            // A null list fails at this count.
            if (_parent?.Code != _prevParent?.Code || codes.Count() != ctrls.Count)
            {
                LayoutPanelControlClear();

                AddUpButtons();

                foreach (var c in codes)
                {
                    var item = AppContext.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, c);

                    if (item != null)
                    {
                        AddTile(code, item);
                    }
                }
            }
            else
            {
                var i = 0;
                foreach (var c in codes)
                {
                    var item = AppContext.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, c);

                    if (item != null)
                    {
                        ctrls[i].Object = item;

                        ctrls[i].Selected = item.Code == code;
                    }

                    i++;
                }
            }

            _prevParent = _parent;
        }

        void AddUpButtons()
        {
            // The root panel is shown inside any group; the up panel is shown only when the
            // parent's Level is above 0.
            if (_parent != null)
            {
                _layoutPanel.Controls.Add(_toRootPanel);

                if (_parent.Level > 0)
                    _layoutPanel.Controls.Add(_toUpPanel);
            }
        }

        /// <summary>
        /// When shortcuts are on, the first nine tiles get D1 to D9 and the labels 1 to 9, and the
        /// tenth gets D0 and the label 0; e.g. with 3 tiles present, the new tile gets D4 and the
        /// label 4. Later tiles get neither.
        /// </summary>
        void AddTile(int currentCode, Objects.DictionaryObject obj)
        {
            var tile = new DictionaryListTouchTileControl()
            {
                Height = DpiHelper.TranslateHeight(_controlMetadata.TileHeight),
                Width = DpiHelper.TranslateWidth(_controlMetadata.TileWidth)
            };

            if(_keyModifier != Keys.None)
            {
                var tiles = _layoutPanel.Controls.OfType<DictionaryListTouchTileControl>().ToList();

                if (tiles.Count < 9)
                {
                    tile.ShortCut = Keys.D1 + tiles.Count;

                    tile.Number = (tiles.Count + 1).ToString();
                }
                else if (tiles.Count == 9)
                {
                    tile.ShortCut = Keys.D0;

                    tile.Number = "0";
                }
            }

            tile.Object = obj;

            tile.TileSelect += TileSelect;

            _layoutPanel.Controls.Add(tile);

            // Set after Object, so the tile knows whether it holds a group when it picks its
            // colours.
            tile.Selected = obj.Code == currentCode;
        }

        /// <summary>
        /// Highlights only the sender, writes its code into the form context under CurrentName if
        /// one is set, notifies listeners and, for a group, makes it the parent and refreshes.
        /// </summary>
        void TileSelect(object sender, EventArgs e)
        {
            var btn = (DictionaryListTouchTileControl) sender;

            btn.Selected = true;

            foreach(var ctrl in _layoutPanel.Controls)
            {
                if(ctrl is DictionaryListTouchTileControl tile && tile != sender)
                {
                    tile.Selected = false ;
                }
            }

            if (!string.IsNullOrEmpty(_controlMetadata.CurrentName))
            {
                BaseForm.Context[_controlMetadata.CurrentName] = btn.Object.Code;
            }

            OnSelect(btn.Object);

            if(btn.Object.IsGroup)
            {
                _parent = btn.Object;
                RefreshList();
            }
        }

        void OnSelect(Objects.DictionaryObject dict)
        {
            // An empty selection, null or code 0, is always raised.
            if (dict == null || dict.Code == 0)
            {
                Selected?.Invoke(dict);

                return;
            }

            // A non-group that fails the status and type check is ignored, and its highlight
            // stays.
            if (!dict.IsGroup && !DictionaryUtils.CheckDictionarySelect(
                _controlMetadata.DictionaryStatus,
                _controlMetadata.DictionaryType,
                dict))
                return;

            // A group is not raised when the type filter is Groups.
            if (_controlMetadata.DictionaryType != DictionaryTypeFilter.Groups
                || !dict.IsGroup)
            {
                Selected?.Invoke(dict);
            }

            // After about 150 ms every highlight is cleared on the UI thread, so a selection only
            // flashes.
            Task.Run(async () => await Task.Delay(150))
                .ContinueWith(task => BeginInvoke((Action) (() =>
                {
                    foreach(var ctrl in _layoutPanel.Controls.OfType<DictionaryListTouchTileControl>())
                    {
                        ctrl.Selected = false;
                    }
                })));
        }

        void ToUpPanelClick(object sender, EventArgs e)
        {
            if(_parent != null)
            {
                // Moves to the parent's own Parent, which is null at the top level.
                _parent = _parent.Parent;
            }

            RefreshList();
        }

        void ToRootPanelClick(object sender, EventArgs e)
        {
            _parent = null;

            RefreshList();
        }

        /// <summary>
        /// The panels are disposed directly because they may be detached from the layout panel and
        /// would not be disposed with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _toUpPanel?.Dispose();
            _toRootPanel?.Dispose();

            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Designer

        private IContainer components;
        private FlowLayoutPanel _layoutPanel;
        private Panel _toRootPanel;
        private Panel _toUpPanel;
        private NoFocusCueButton _toRootButton;
        private NoFocusCueButton _toUpButton;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources =
                new System.ComponentModel.ComponentResourceManager(typeof(DictionaryListTouchControl));
            this._layoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this._toRootPanel = new System.Windows.Forms.Panel();
            this._toUpPanel = new System.Windows.Forms.Panel();
            this._toRootButton = new Prisanix.UI.WinForms.Controls.CommonControls.NoFocusCueButton();
            this._toUpButton = new Prisanix.UI.WinForms.Controls.CommonControls.NoFocusCueButton();
            this._layoutPanel.SuspendLayout();
            this._toRootPanel.SuspendLayout();
            this._toUpPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _layoutPanel
            // 
            this._layoutPanel.AutoScroll = true;
            this._layoutPanel.Controls.Add(this._toRootPanel);
            this._layoutPanel.Controls.Add(this._toUpPanel);
            this._layoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._layoutPanel.Location = new System.Drawing.Point(0, 0);
            this._layoutPanel.Name = "_layoutPanel";
            this._layoutPanel.Size = new System.Drawing.Size(612, 289);
            this._layoutPanel.TabIndex = 0;
            // 
            // _toRootPanel
            // 
            this._toRootPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this._toRootPanel.Controls.Add(this._toRootButton);
            this._toRootPanel.Location = new System.Drawing.Point(3, 3);
            this._toRootPanel.Name = "_toRootPanel";
            this._toRootPanel.Size = new System.Drawing.Size(100, 90);
            this._toRootPanel.TabIndex = 0;
            // 
            // _toUpPanel
            // 
            this._toUpPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this._toUpPanel.Controls.Add(this._toUpButton);
            this._toUpPanel.Location = new System.Drawing.Point(109, 3);
            this._toUpPanel.Name = "_toUpPanel";
            this._toUpPanel.Size = new System.Drawing.Size(100, 90);
            this._toUpPanel.TabIndex = 1;
            // 
            // _toRootButton
            // 
            this._toRootButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this._toRootButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._toRootButton.Image = ((System.Drawing.Image)(resources.GetObject("_toRootButton.Image")));
            this._toRootButton.Location = new System.Drawing.Point(0, 0);
            this._toRootButton.Name = "_toRootButton";
            this._toRootButton.Size = new System.Drawing.Size(100, 90);
            this._toRootButton.TabIndex = 0;
            this._toRootButton.UseVisualStyleBackColor = true;
            this._toRootButton.Click += new System.EventHandler(this.ToRootPanelClick);
            // 
            // _toUpButton
            // 
            this._toUpButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this._toUpButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._toUpButton.Image = ((System.Drawing.Image)(resources.GetObject("button2.Image")));
            this._toUpButton.Location = new System.Drawing.Point(0, 0);
            this._toUpButton.Name = "button2";
            this._toUpButton.Size = new System.Drawing.Size(100, 90);
            this._toUpButton.TabIndex = 0;
            this._toUpButton.UseVisualStyleBackColor = true;
            this._toUpButton.Click += new System.EventHandler(this.ToUpPanelClick);
            // 
            // DictionaryListTouchControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._layoutPanel);
            this.Name = "DictionaryListTouchControl";
            this.Size = new System.Drawing.Size(612, 289);
            this._layoutPanel.ResumeLayout(false);
            this._toRootPanel.ResumeLayout(false);
            this._toUpPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
