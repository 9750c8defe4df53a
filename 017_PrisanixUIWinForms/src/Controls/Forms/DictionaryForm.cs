/*
 * Shows one dictionary record for viewing and editing, and keeps the form's data context in step
 * with the record. Assigning Object fills the title, the code box and the context.
 * ContextOnPropertyChanged carries context edits back into the record. The toolbar and bottom
 * buttons run through CommandManager entries, each paired with a predicate that decides whether
 * its button is available. Saving goes through TrySaveObject, which runs validation and the root
 * adapter's before/after actions around the repository save. Closing goes through TryClose, which
 * offers to save pending changes first.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using System.Drawing;
using System.ComponentModel;
using System.Collections.Generic;
using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.Services;
using Prisanix.Metadata;
using Prisanix.Events;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    public class DictionaryForm : BaseForm
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel _tableLayoutPanel;
        private System.Windows.Forms.Panel _buttonsPanel;
        private System.Windows.Forms.Panel _contentPanel;
        private System.Windows.Forms.Button _saveButton;
        private System.Windows.Forms.Button _cancelButton;
        private System.Windows.Forms.Panel _headerPanel;
        private System.Windows.Forms.ToolStrip _toolStrip;
        private System.Windows.Forms.ToolStripLabel toolStripLabel1;
        private System.Windows.Forms.ToolStripTextBox _codeTextBox;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton _copyButton;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripButton _deleteButton;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripButton _eventLogButton;
        private CommandManager _commandManager;
        private Button _okButton;
        private ToolStripButton _attachmentsButton;
        private FlowLayoutPanel _buttonsFlowLayoutPanel;
        private Button _helpButton;
        private ToolStripButton _changeCodeButton;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripSplitButton _propertiesButton;
        /// <summary>
        /// The record being edited. Set it only through the Object property, whose setter refreshes
        /// the UI and the context.
        /// </summary>
        private DictionaryObject _object;
        private bool _readOnly;

        public DictionaryForm()
        {
            InitializeComponent();

            // Это условие нужно для дизайнера, иначе view не поддерживаются.
            if (KApp.Context != null)
            {
                // ChangeCode gets two predicates: ChangeCodeVisible (admins only) and
                // ChangeCodeUpdate (saved records only). The attachments and help commands reuse
                // one predicate in both places.
                _commandManager.Commands.Add(new Command(ChangeCodeVisible, null, ChangeCodeUpdate, ChangeCode, _changeCodeButton));
                _commandManager.Commands.Add(new Command(CopyUpdate, Copy, _copyButton));
                _commandManager.Commands.Add(new Command(DeleteUpdate, Delete, _deleteButton));
                _commandManager.Commands.Add(new Command(EventLogUpdate, EventLog, _eventLogButton));
                // Save and Save-and-close share SaveUpdate, so both are unavailable for a missing,
                // deleted or read-only record.
                _commandManager.Commands.Add(new Command(SaveUpdate, SaveObject, _saveButton));
                _commandManager.Commands.Add(new Command(SaveUpdate, SaveAndCloseObject, _okButton));
                _commandManager.Commands.Add(new Command(ShowAttachmentsUpdate, null, ShowAttachmentsUpdate, ShowAttachments, _attachmentsButton));
                _commandManager.Commands.Add(new Command(HelpUpdate, null, HelpUpdate, OpenHelp, _helpButton));
            }
        }

        /// <summary>
        /// Hosted content goes into the bottom layout row, which fills whatever height the 30 px
        /// header and 40 px button rows leave.
        /// </summary>
        public override System.Windows.Forms.Control Content => _contentPanel;

        /// <summary>
        /// Режим формы только на чтение
        /// </summary>
        public bool ReadOnly
        {
            get { return _readOnly; }
            // The setter calls OnReadOnlyChanged even when the value does not change.
            set
            {
                _readOnly = value;
                OnReadOnlyChanged();
            }
        }
        
        /// <summary>
        /// Произошли ли изменения в форме, которые еще не были записаны
        /// </summary>
        public bool HaveChanges { get; set; }

        /// <summary>
        /// The prompt only appears when there are changes and SaveUpdate allows saving; otherwise
        /// the form closes without asking. Yes saves and keeps the form open if the save fails. No
        /// closes without saving. Cancel returns false and leaves the form open.
        /// </summary>
        public override bool TryClose()
        {
            if (Object?.HaveChanges() == true || HaveChanges)
            {
                if (SaveUpdate())
                {
                    CommonWindowsManager.Instance.SetActiveForm(this);

                    var dialogResult = Abstractions.UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#SaveChangesQuestion"),
                        this.Text,
                        Abstractions.UiDialogButtons.YesNoCancel,
                        Abstractions.UiMessageIcon.Question);

                    if (dialogResult == Abstractions.UiDialogResult.Yes)
                    {
                        if (!TrySaveObject())
                            return false;
                    }
                    else if (dialogResult == Abstractions.UiDialogResult.No)
                    {
                        // Object is non-null here because SaveUpdate checked it. For an unsaved
                        // record, the code it was given is handed back through CancelNumerator
                        // with its table name.
                        if (Object.IsNew)
                            KApp.Context.Services.GetService<ISystemService>().CancelNumerator(Object.MetaData.TableName, Object.Code);
                    }
                    else if (dialogResult == Abstractions.UiDialogResult.Cancel)
                    {
                        return false;
                    }
                }
            }

            Close();
            return true;
        }

        /// <summary>
        /// Only properties that match a metadata field through LikeIs are copied into the record.
        /// FillByMetadata then re-syncs the whole context from the record, so derived values come
        /// back into the form.
        /// </summary>
        public override void ContextOnPropertyChanged(object sender, PropertyChangedEventArgs p)
        {
            var field = Object?.MetaData.Fields.FirstOrDefault(f => f.LikeIs(p.PropertyName));
            if (field != null)
            {
                Object[field.FieldName] = Context[p.PropertyName];
                FillByMetadata(Object.MetaData);
            }
        }

        /// <summary>
        /// False when there is no application context.
        /// </summary>
        private bool ChangeCodeVisible() => KApp.Context?.Users.CurrentUser.IsAdmin() ?? false;

        /// <summary>
        /// Null Object gives false, as does a new record.
        /// </summary>
        private bool ChangeCodeUpdate()
        {
            return Object?.IsNew == false;
        }

        /// <summary>
        /// Re-checks both predicates because the command can run without the button's state being
        /// current. Example: the record has code 15 and the user enters 27. If 27 exists as a plain
        /// item and the record is not a group, the user must confirm, and then the service call
        /// moves 15 to 27. A group on either side blocks the change, and an entered value of 0
        /// stops it.
        /// </summary>
        private void ChangeCode()
        {
            if (ChangeCodeUpdate() && ChangeCodeVisible())
            {
                if (Abstractions.UiServices.Current.Dialogs.Show(
                    LocalHelper.GetLocalString("#Dictionary/ChangeCodeWarning"),
                    LocalHelper.GetLocalString("#Warning"),
                    Abstractions.UiDialogButtons.YesNo,
                    Abstractions.UiMessageIcon.Default) == Abstractions.UiDialogResult.No)
                    return;

                var newCode = Abstractions.UiServices.Current.Dialogs.EnterDigit(LocalHelper.GetLocalString("#Dictionary/EnterNewCode"), Object.Code).ToInt32();
                if (newCode == 0)
                    return;

                var exist = KApp.Context.Repository.GetDictionaryItem(Object.MetaData.ObjectName, newCode);
                if (exist != null)
                {
                    if (Object.IsGroup)
                    {
                        Abstractions.UiServices.Current.Dialogs.Warn(LocalHelper.GetLocalString("#Dictionary/CodeAlreadyExistsForGroup"));
                        return;
                    }

                    if (exist.IsGroup)
                    {
                        Abstractions.UiServices.Current.Dialogs.Warn(LocalHelper.GetLocalString("#Dictionary/CodeAlreadyExistsAndItsGroup"));
                        return;
                    }

                    if (Abstractions.UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Dictionary/CodeAlreadyExists"),
                            LocalHelper.GetLocalString("#Warning"),
                            Abstractions.UiDialogButtons.YesNo,
                            Abstractions.UiMessageIcon.Default) != Abstractions.UiDialogResult.Yes)
                        return;
                }

                // The first delegate changes the code in storage. The second updates the in-memory
                // record and the code box so the form shows 27 without reloading.
                var req = new AsyncFormRequest(KApp.Context, this);
                req.Invoke(() =>
                    KApp.Context.Services.GetService<ISystemService>().ChangeDictionaryCode(Object.MetaData.ObjectName, Object.Code, newCode),
                    () =>
                    {
                        Object.Code = newCode;
                        _codeTextBox.Text = newCode.ToString(CultureInfo.InvariantCulture);
                        Abstractions.UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#Dictionary/CodeChanged"));
                    });
            }
        }

        /// <summary>
        /// Attachments need a stored owner, so new records are refused. The dialog is modal and is
        /// disposed when it closes.
        /// </summary>
        private void ShowAttachments()
        {
            if (Object.IsNew)
            {
                Abstractions.UiServices.Current.Dialogs.Warn(LocalHelper.GetLocalString("#Dictionary/NeedToSaveOwner"));
                return;
            }

            using (var dialog = new AttachmentsForm())
            {
                dialog.Object = Object;
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// The user's role must list this dictionary's object name among those allowing
        /// AddAttachments, and the metadata must define attachments.
        /// </summary>
        private bool ShowAttachmentsUpdate()
        {
            return
                (Object is object) &&
                (!ReadOnly) &&
                ((Object.MetaData.AttachmentMetadata) is object) &&
                (KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context, Users.DictionaryPermission.PermissionType.AddAttachments) as IEnumerable<string>).Contains(Object.MetaData.ObjectName)
            ;
        }

        /// <summary>
        /// The form closes with OK only after a successful save; a failed save leaves it open with
        /// the errors shown.
        /// </summary>
        private void SaveAndCloseObject()
        {
            if (TrySaveObject())
            {
                this.DialogResult = DialogResult.OK;
                Close();
            }
        }

        private bool SaveUpdate()
        {
            return
                (Object is object) &&
                (!Object.IsDeleted) &&
                (!ReadOnly)
            ;
        }

        /// <summary>
        /// The order matters. Old errors are cleared, the adapter tree is validated, and then
        /// BeforeSaveObject can veto. Only after that does the repository save run, and
        /// AfterSaveObject runs only on success. A cancelled save writes the cancel reason as an
        /// error, then copies each console message from the result.
        /// </summary>
        internal bool TrySaveObject()
        {
            ClearErrors();

            if (Root != null && !Validate(Root))
                return false;
                
            if (Root?.TryToDoActions("BeforeSaveObject", false) == false)
                return false;

            var eventResult = KApp.Context.Repository.SaveChanges(Object);
            if (eventResult.Canceled)
            {
                ApplicationBootstrap.WriteToConsole(this, new Prisanix.UI.Console.ConsoleMessage { Message = eventResult.CancelReason, Type = Prisanix.UI.Console.MessageType.Error });
                foreach (var c in eventResult.Console.GetMessages())
                    ApplicationBootstrap.WriteToConsole(this, c);
                return false;
            }

            // Assigning through the setter refreshes the title, code box and context from the
            // saved copy. Because _object is not null, permissions are not processed again.
            Object = (DictionaryObject)((ObjectEventResult)eventResult).Object;
            HaveChanges = false;

            Root?.TryToDoActions("AfterSaveObject");
            return true;
        }

        private void SaveObject()
        {
            TrySaveObject();
        }

        /// <summary>
        /// Unlike delete, copying ignores ReadOnly and needs the Edit permission rather than
        /// Delete.
        /// </summary>
        private bool CopyUpdate()
        {
            return
                (Object is object) &&
                (!Object.IsNew) &&
                (KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context, Users.DictionaryPermission.PermissionType.Edit) as IEnumerable<string>).Contains(Object.MetaData.ObjectName)
            ;
        }

        private void Copy() => DictionaryUtils.Copy(Object.MetaData.ObjectName, Object.Code, Modal, this);

        private bool DeleteUpdate()
        {
            return
                (Object is object) &&
                (!Object.IsNew) &&
                (!ReadOnly) &&
                (KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context, Users.DictionaryPermission.PermissionType.Delete) as IEnumerable<string>).Contains(Object.MetaData.ObjectName)
            ;
        }

        /// <summary>
        /// After deletion the record is read again by the same name and code, so flags such as
        /// IsDeleted come from storage and SaveUpdate can disable saving.
        /// </summary>
        private void Delete()
        {
            DictionaryUtils.Delete(Object.MetaData.ObjectName, Object.Code, this, true);
            Object = KApp.Context.Repository.GetDictionaryItem(Object.MetaData.ObjectName, Object.Code);
        }

        /// <summary>
        /// The event log command is always available.
        /// </summary>
        private bool EventLogUpdate() => true;
        private void EventLog() => ControlsHelper.ShowEventLog(Object.Code.ToString(), Object.MetaData.TableName);

        /// <summary>
        /// isNewForm is true only on the first assignment, while _object is still null. Example
        /// title: Name "Steel" with LocalName localized to "Materials" gives "Steel | Materials".
        /// An empty Name shows the localized "New" text instead. SkipParamChanged is raised while
        /// the context is filled on first load, and it is cleared after every fill.
        /// </summary>
        public DictionaryObject Object 
        {
            get { return _object; }

            set {
                var isNewForm = (_object is null);

                _object = value;
                OnObjectChanged();
                if (value != null && !this.IsDisposed)
                {
                    this.Text = $"{(string.IsNullOrEmpty(value.Name) ? LocalHelper.GetLocalString("#Dictionary/New") : value.Name)} | {LocalHelper.LocalizeText(value.MetaData.LocalName) ?? value.MetaData.ObjectName}";
                    _codeTextBox.Text = value.Code.ToString(CultureInfo.InvariantCulture);
                    if (Context != null)
                    {
                        if (isNewForm && Root != null)
                            Root.SkipParamChanged = true;

                        var metadata = value.MetaData;
                        FillByMetadata(metadata);
                        Context["IsNew"] = value.IsNew;
                        Context["IsExist"] = !value.IsNew;

                        // Permissions are applied to the adapter tree once, on first load.
                        if (isNewForm && Root != null)
                            ProcessPermissions(Root);

                        if (Root != null)
                            Root.SkipParamChanged = false;
                    }
                }
            }
        }

        /// <summary>
        /// Brings one context property in line with the record, adding it from the field definition
        /// if it is missing. A value is written only when the two sides differ: when exactly one is
        /// null, or when both are set and GetValue results are not Equal. Example: context 5 and
        /// record 7 gives a write of 7, while 7 and 7 writes nothing.
        /// </summary>
        private void UpdateFormContext(string fieldName)
        {
            if (!Context.HaveProperty(fieldName))
                Context.AddProperty(_object[fieldName].Field.Copy(fieldName, fieldName));

            if (Context[fieldName].IsNull() && _object[fieldName].IsNull())
                return;

            if (!Context[fieldName].IsNull() && _object[fieldName].IsNull())
            {
                Context[fieldName] = _object[fieldName];
                return;
            }
            
            if (Context[fieldName].IsNull() && !_object[fieldName].IsNull())
            {
                Context[fieldName] = _object[fieldName];
                return;
            }

            if (!Context[fieldName].GetValue().Equals(_object[fieldName].GetValue()))
            {
                Context[fieldName] = _object[fieldName];
                return;
            }
        }

        // Заполнить контекст формы
        private void FillByMetadata(DictionaryMetadata metadata)
        {
            // Fields are synced under FieldName and then under DbFieldName, so the context exposes
            // both names. Where they match, the second pass finds nothing to change.
            foreach (var f in metadata.Fields)
                UpdateFormContext(f.FieldName);

            foreach (var f in metadata.Fields)
                UpdateFormContext(f.DbFieldName);
        }

        // Проставим права
        private void ProcessPermissions(BaseControlAdapter adapter)
        {
            adapter.ProcessPermissions();
            foreach (var c in adapter.Children)
                ProcessPermissions(c);
        }

        /// <summary>
        /// The field menu is filled only in develop mode, for admins, and only while it is empty,
        /// so it is built once per form. Union drops entries that compare equal between the regular
        /// and service fields.
        /// </summary>
        protected virtual void OnObjectChanged()
        {
            if (Utils.IsDevelop && KApp.Context.Users.CurrentUser.IsAdmin() && _propertiesButton.DropDownItems.Count == 0)
            {
                _propertiesButton.Visible = true;

                foreach (var f in Object.MetaData.Fields.Where(f => !f.IsObsolete).Union(Object.MetaData.ServiceFields))
                {
                    var fieldMenuItem = new ToolStripMenuItem(f.FieldName);
                    // The item text is the field name, so a click copies that name.
                    fieldMenuItem.Click += (sender, e) => {
                        Clipboard.SetText((sender as ToolStripMenuItem).Text);
                    };

                    _propertiesButton.DropDownItems.Add(fieldMenuItem);
                }
            }
        }

        /// <summary>
        /// An empty hook for subclasses, invoked by the ReadOnly setter.
        /// </summary>
        protected virtual void OnReadOnlyChanged()
        {
        }

        /// <summary>
        /// DialogResult is set before TryClose, but the form can still stay open if the user
        /// cancels the prompt or the save fails.
        /// </summary>
        private void CancelButtonClick(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.TryClose();
        }

        /// <summary>
        /// Only an explicit false from the CreateObject action blocks, so a missing Root or a saved
        /// record passes.
        /// </summary>
        public bool RaiseCreateObject(BaseForm baseForm) =>
            (Object is null) || // Почему null
            (!Object.IsNew) ||  // Только для типа "Новый"
            (Root?.TryToDoActions("CreateObject", false, baseForm) != false);

        /// <summary>
        /// CopyFrom is set before the CopyObject action runs so the action can read the source
        /// code, and only when the context defines that property.
        /// </summary>
        public bool RaiseCopyObject(int copyCode, BaseForm baseForm)
        {
            if (Context.HaveProperty("CopyFrom"))
                Context["CopyFrom"] = copyCode;

            return
                (Object is null) ||
                (!Object.IsNew) ||  // Только для типа "Новый"
                (Root?.TryToDoActions("CopyObject", false, baseForm) != false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

		/// <summary>
		/// Three rows: a 30 px toolbar with the code box, a 40 px button row, and the content. Most
		/// command buttons start disabled and the change-code and properties buttons start hidden
		/// until their predicates or OnObjectChanged change them. Texts are keys such as #Save.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DictionaryForm));
			this._tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this._buttonsPanel = new System.Windows.Forms.Panel();
			this._buttonsFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
			this._okButton = new System.Windows.Forms.Button();
			this._saveButton = new System.Windows.Forms.Button();
			this._cancelButton = new System.Windows.Forms.Button();
			this._contentPanel = new System.Windows.Forms.Panel();
			this._headerPanel = new System.Windows.Forms.Panel();
			this._toolStrip = new System.Windows.Forms.ToolStrip();
			this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
			this._codeTextBox = new System.Windows.Forms.ToolStripTextBox();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this._commandManager = new Prisanix.UI.WinForms.Controls.Commands.CommandManager(this.components);
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this._helpButton = new System.Windows.Forms.Button();
			this._changeCodeButton = new System.Windows.Forms.ToolStripButton();
			this._copyButton = new System.Windows.Forms.ToolStripButton();
			this._deleteButton = new System.Windows.Forms.ToolStripButton();
			this._eventLogButton = new System.Windows.Forms.ToolStripButton();
			this._attachmentsButton = new System.Windows.Forms.ToolStripButton();
			this._propertiesButton = new System.Windows.Forms.ToolStripSplitButton();
			this.ContainerPanel.SuspendLayout();
			this._tableLayoutPanel.SuspendLayout();
			this._buttonsPanel.SuspendLayout();
			this._buttonsFlowLayoutPanel.SuspendLayout();
			this._headerPanel.SuspendLayout();
			this._toolStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// ContainerPanel
			// 
			this.ContainerPanel.Controls.Add(this._tableLayoutPanel);
			this.ContainerPanel.Size = new System.Drawing.Size(676, 394);
			// 
			// _tableLayoutPanel
			// 
			this._tableLayoutPanel.ColumnCount = 1;
			this._tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this._tableLayoutPanel.Controls.Add(this._buttonsPanel, 0, 1);
			this._tableLayoutPanel.Controls.Add(this._contentPanel, 0, 2);
			this._tableLayoutPanel.Controls.Add(this._headerPanel, 0, 0);
			this._tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
			this._tableLayoutPanel.Name = "_tableLayoutPanel";
			this._tableLayoutPanel.RowCount = 3;
			this._tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
			this._tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
			this._tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this._tableLayoutPanel.Size = new System.Drawing.Size(676, 394);
			this._tableLayoutPanel.TabIndex = 0;
			// 
			// _buttonsPanel
			// 
			this._buttonsPanel.Controls.Add(this._buttonsFlowLayoutPanel);
			this._buttonsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._buttonsPanel.Location = new System.Drawing.Point(3, 33);
			this._buttonsPanel.Name = "_buttonsPanel";
			this._buttonsPanel.Size = new System.Drawing.Size(670, 34);
			this._buttonsPanel.TabIndex = 0;
			// 
			// _buttonsFlowLayoutPanel
			// 
			this._buttonsFlowLayoutPanel.Controls.Add(this._okButton);
			this._buttonsFlowLayoutPanel.Controls.Add(this._saveButton);
			this._buttonsFlowLayoutPanel.Controls.Add(this._cancelButton);
			this._buttonsFlowLayoutPanel.Controls.Add(this._helpButton);
			this._buttonsFlowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._buttonsFlowLayoutPanel.Location = new System.Drawing.Point(0, 0);
			this._buttonsFlowLayoutPanel.Name = "_buttonsFlowLayoutPanel";
			this._buttonsFlowLayoutPanel.Size = new System.Drawing.Size(670, 34);
			this._buttonsFlowLayoutPanel.TabIndex = 3;
			// 
			// _okButton
			// 
			this._okButton.Location = new System.Drawing.Point(3, 3);
			this._okButton.Name = "_okButton";
			this._okButton.Size = new System.Drawing.Size(152, 30);
			this._okButton.TabIndex = 0;
			this._okButton.Text = "#SaveAndClose";
			this._okButton.UseVisualStyleBackColor = true;
			// 
			// _saveButton
			// 
			this._saveButton.Location = new System.Drawing.Point(161, 3);
			this._saveButton.Name = "_saveButton";
			this._saveButton.Size = new System.Drawing.Size(108, 30);
			this._saveButton.TabIndex = 1;
			this._saveButton.Text = "#Save";
			this._saveButton.UseVisualStyleBackColor = true;
			// 
			// _cancelButton
			// 
			this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancelButton.Location = new System.Drawing.Point(275, 3);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.Size = new System.Drawing.Size(75, 30);
			this._cancelButton.TabIndex = 2;
			this._cancelButton.Text = "#Cancel";
			this._cancelButton.UseVisualStyleBackColor = true;
			this._cancelButton.Click += new System.EventHandler(this.CancelButtonClick);
			// 
			// _contentPanel
			// 
			this._contentPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._contentPanel.Location = new System.Drawing.Point(3, 73);
			this._contentPanel.Name = "_contentPanel";
			this._contentPanel.Size = new System.Drawing.Size(670, 318);
			this._contentPanel.TabIndex = 0;
			// 
			// _headerPanel
			// 
			this._headerPanel.Controls.Add(this._toolStrip);
			this._headerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._headerPanel.Location = new System.Drawing.Point(3, 3);
			this._headerPanel.Name = "_headerPanel";
			this._headerPanel.Size = new System.Drawing.Size(670, 24);
			this._headerPanel.TabIndex = 3;
			// 
			// _toolStrip
			// 
			this._toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this._toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripLabel1,
            this._codeTextBox,
            this._changeCodeButton,
            this.toolStripSeparator1,
            this._copyButton,
            this.toolStripSeparator2,
            this._deleteButton,
            this.toolStripSeparator3,
            this._eventLogButton,
            this._attachmentsButton,
            this.toolStripSeparator4,
            this._propertiesButton});
			this._toolStrip.Location = new System.Drawing.Point(0, 0);
			this._toolStrip.Name = "_toolStrip";
			this._toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this._toolStrip.Size = new System.Drawing.Size(670, 25);
			this._toolStrip.TabIndex = 1;
			// 
			// toolStripLabel1
			// 
			this.toolStripLabel1.Name = "toolStripLabel1";
			this.toolStripLabel1.Size = new System.Drawing.Size(115, 22);
			this.toolStripLabel1.Text = "#SystemFields/Code";
			// 
			// _codeTextBox
			// 
			this._codeTextBox.Font = new System.Drawing.Font("Segoe UI", 9F);
			this._codeTextBox.Name = "_codeTextBox";
			this._codeTextBox.ReadOnly = true;
			this._codeTextBox.Size = new System.Drawing.Size(100, 25);
			this._codeTextBox.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(6, 25);
			// 
			// _helpButton
			// 
			this._helpButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.help;
			this._helpButton.Location = new System.Drawing.Point(373, 3);
			this._helpButton.Margin = new System.Windows.Forms.Padding(20, 3, 3, 3);
			this._helpButton.Name = "_helpButton";
			this._helpButton.Size = new System.Drawing.Size(100, 30);
			this._helpButton.TabIndex = 6;
			this._helpButton.Text = "#Help";
			this._helpButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			this._helpButton.UseVisualStyleBackColor = true;
			this._helpButton.Visible = false;
			// 
			// _changeCodeButton
			// 
			this._changeCodeButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._changeCodeButton.Enabled = false;
			this._changeCodeButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.tools;
			this._changeCodeButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._changeCodeButton.Name = "_changeCodeButton";
			this._changeCodeButton.Size = new System.Drawing.Size(23, 22);
			this._changeCodeButton.Text = "#Dictionary/EditCode";
			this._changeCodeButton.ToolTipText = "#Dictionary/ChangeCode";
			this._changeCodeButton.Visible = false;
			// 
			// _copyButton
			// 
			this._copyButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._copyButton.Enabled = false;
			this._copyButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.documents_flat_two;
			this._copyButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._copyButton.Name = "_copyButton";
			this._copyButton.Size = new System.Drawing.Size(23, 22);
			this._copyButton.Text = "#Copy";
			// 
			// _deleteButton
			// 
			this._deleteButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._deleteButton.Enabled = false;
			this._deleteButton.Image = ((System.Drawing.Image)(resources.GetObject("_deleteButton.Image")));
			this._deleteButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._deleteButton.Margin = new System.Windows.Forms.Padding(5, 1, 5, 2);
			this._deleteButton.Name = "_deleteButton";
			this._deleteButton.Size = new System.Drawing.Size(23, 22);
			this._deleteButton.Text = "#MarkForDelete";
			// 
			// _eventLogButton
			// 
			this._eventLogButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._eventLogButton.Enabled = false;
			this._eventLogButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.history;
			this._eventLogButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._eventLogButton.Name = "_eventLogButton";
			this._eventLogButton.Size = new System.Drawing.Size(23, 22);
			this._eventLogButton.Text = "#CommonMenu/EventsLog";
			// 
			// _attachmentsButton
			// 
			this._attachmentsButton.Enabled = false;
			this._attachmentsButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.attach;
			this._attachmentsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._attachmentsButton.Name = "_attachmentsButton";
			this._attachmentsButton.Size = new System.Drawing.Size(102, 22);
			this._attachmentsButton.Text = "#Attachments";
			// 
			// _propertiesButton
			// 
			this._propertiesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._propertiesButton.DropDownButtonWidth = 18;
			this._propertiesButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.table;
			this._propertiesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._propertiesButton.Name = "_propertiesButton";
			this._propertiesButton.Size = new System.Drawing.Size(39, 22);
			this._propertiesButton.Visible = false;
			// 
			// DictionaryForm
			// 
			this.AcceptButton = this._okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this._cancelButton;
			this.ClientSize = new System.Drawing.Size(676, 397);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "DictionaryForm";
			this.Text = "DictionaryForm";
			this.ContainerPanel.ResumeLayout(false);
			this._tableLayoutPanel.ResumeLayout(false);
			this._buttonsPanel.ResumeLayout(false);
			this._buttonsFlowLayoutPanel.ResumeLayout(false);
			this._headerPanel.ResumeLayout(false);
			this._headerPanel.PerformLayout();
			this._toolStrip.ResumeLayout(false);
			this._toolStrip.PerformLayout();
			this.ResumeLayout(false);

		}
	}
}
