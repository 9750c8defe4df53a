/*
 * Edits one document in a window and keeps its data in sync with a property Context that the
 * form's bound controls read from and write to. Assigning Object copies the document's fields into
 * Context. ContextOnPropertyChanged copies edits back and renumbers. On the first assignment the
 * form takes a record lock and registers a draft provider. Each toolbar and bottom button is a
 * Command whose update predicate decides whether it is enabled. TrySaveObject and TryProcessObject
 * send the document to the repository and reassign Object from the result. TryClose and Dispose
 * release the lock.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Services;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Abstractions.Drafts;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.Users;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    public class DocumentForm : BaseForm
    {
        /// <summary>
        /// Current document. Read it through Object; its setter is the only place that fills
        /// Context, takes the first lock and starts draft tracking.
        /// </summary>
        private DocumentObject _object;
        /// <summary>
        /// Created in code rather than in InitializeComponent. It holds the document date, so it is
        /// kept apart from the Context-bound content controls.
        /// </summary>
        private readonly DateTimePicker _dateTimePicker;
        /// <summary>
        /// True while this form holds the record lock for the document. Saving, deleting and drafts
        /// all require it, and ReleaseLock clears it.
        /// </summary>
        private bool _locked;
        /// <summary>
        /// Set when the first lock attempt fails. OnLoad uses it to show the "locked" message once
        /// the window is up.
        /// </summary>
        private bool _needLockMessage;
        /// <summary>
        /// Guards TryProcessObject against re-entry. It also makes SaveUpdate return false, so the
        /// save and register buttons go disabled while processing runs.
        /// </summary>
        private bool _inProcess;
        /// <summary>
        /// Document date captured when Object is first assigned. Later date edits do not move it,
        /// so the edit-period check for the date picker and Now button keeps using the opening
        /// date.
        /// </summary>
        private DateTime _openedDateTime;
        /// <summary>
        /// Null until EnterOnUpdate has computed it for a saved document. After that the cached
        /// answer is reused for the form's lifetime.
        /// </summary>
        private bool? _disableEnterOn;

        public DocumentForm()
        {
            InitializeComponent();

            // Uses a fixed day-month-year 24-hour pattern, whatever the UI culture. The width is
            // DPI-scaled.
            _dateTimePicker = new DateTimePicker
            {
                Width = DpiHelper.TranslateWidth(150),
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "dd.MM.yyyy HH:mm:ss"
            };
            var host = new ToolStripControlHost(_dateTimePicker);
            // Index 3 sits after the number label, number box and date label, so the picker
            // appears between "#From" and the Now button.
            toolStrip.Items.Insert(3, host);

            _dateTimePicker.ValueChanged += (sender, args) =>
            {
                // The picker's value is set in the Object setter, and that can fire this handler
                // before _object is assigned. The null check skips that case.
                if (Object == null)
                    return;

                // Looks up the field whose DbFieldName is configured as the document date field.
                // If the metadata has no such field, the edit is not propagated.
                var field = Object.MetaData.CommonMetaData.Fields
                    .FirstOrDefault(f => f.DbFieldName == Object.MetaData.CommonMetaData.DocDateTimeField);
                if (field == null)
                    return;

                // Writes under both names because FillByMetadata registers Context properties
                // under FieldName and DbFieldName alike.
                Context[field.DbFieldName] = _dateTimePicker.Value;
                Context[field.FieldName] = _dateTimePicker.Value;
            };

            // Idle runs whenever the message queue empties, so the enabled and read-only state
            // below is re-evaluated continuously. Dispose unsubscribes it.
            Application.Idle += ApplicationOnIdle;

            // Each Command pairs an enable predicate with an action and a button. The OK and
            // Register buttons share ProcessUpdate, so both enable together.
            _commandManager.Commands.Add(new Command(NowSetUpdate, NowSet, _nowButton));
            _commandManager.Commands.Add(new Command(EnterOnUpdate, EnterOn, _enterOnButton));
            _commandManager.Commands.Add(new Command(CopyUpdate, Copy, _copyButton));
            _commandManager.Commands.Add(new Command(UnregUpdate, Unregist, _unregButton));
            _commandManager.Commands.Add(new Command(DeleteUpdate, Delete, _deleteButton));
            _commandManager.Commands.Add(new Command(ShowLogUpdate, ShowLog, _eventLogButton));
            _commandManager.Commands.Add(new Command(ShowActionsUpdate, ShowActions, _actionsButton));
            _commandManager.Commands.Add(new Command(ShowAttachmentsUpdate, null, ShowAttachmentsUpdate, ShowAttachments, _attachmentsButton));
            _commandManager.Commands.Add(new Command(SaveUpdate, SaveObject, _saveButton));
            _commandManager.Commands.Add(new Command(ProcessUpdate, ProcessObject, _processButton));
            _commandManager.Commands.Add(new Command(ProcessUpdate, ProcessAndCloseObject, _okButton));
            _commandManager.Commands.Add(new Command(HelpUpdate, null, HelpUpdate, OpenHelp, _helpButton));
        }

        /// <summary>
        /// True only when the current user's role lists this document type among those allowed the
        /// given permission. A null Object gives false.
        /// </summary>
        private bool UserHasPermission(DocumentPermission.PermissionType permission)
        {
            return Object != null && KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, permission).Contains(Object.MetaData.ObjectName);
        }

        private void ApplicationOnIdle(object sender, EventArgs eventArgs)
        {
            // The picker is enabled only when the opening date is still inside the editable period
            // and the role grants Edit on the date field.
            _dateTimePicker.Enabled = Object != null
                                      && DocumentUtils.CheckDocEditPeriod(_openedDateTime, Object.MetaData.ObjectName)
                                      && KApp.Context.Users.CurrentUser.Role
                                          .GetPropertyPermission( Object.MetaData, Object.MetaData.CommonMetaData.DocDateTimeField)
                                          .Type.HasFlag(PropertyPermission.PermissionType.Edit);

            // With no Object the box is left editable. Otherwise it is read-only unless the role
            // grants Edit on the number field.
            _numberTextBox.ReadOnly = Object != null && !KApp.Context.Users.CurrentUser.Role
                                          .GetPropertyPermission(Object.MetaData, Object.MetaData.CommonMetaData.NumberField)
                                          .Type.HasFlag(PropertyPermission.PermissionType.Edit);
        }

        public bool HaveChanges { get; set; }

        public override Control Content
        {
            get { return _contentPanel; }
        }

        public bool ReadOnly { get; set; }

        private bool NowSetUpdate()
        {
            // "Now" is offered only for unregistered documents, under the same period and
            // field-permission checks that enable the date picker.
            return Object != null && Object.Status == DocumentStatus.Unregistered
                   && DocumentUtils.CheckDocEditPeriod(_openedDateTime, Object.MetaData.ObjectName)
                   && KApp.Context.Users.CurrentUser.Role
                       .GetPropertyPermission(Object.MetaData, Object.MetaData.CommonMetaData.DocDateTimeField)
                       .Type.HasFlag(PropertyPermission.PermissionType.Edit);
        }

        private void NowSet()
        {
            _dateTimePicker.Value = KApp.Context.NowDateTime;
        }

        /// <summary>
        /// A new document is never offered "enter on". Once saved, the list of target documents is
        /// queried a single time and the cached flag disables the button if that list was empty.
        /// </summary>
        private bool EnterOnUpdate()
        {
            if (!_disableEnterOn.HasValue && Object != null && !Object.IsNew)
            {
                _disableEnterOn = !DocumentUtils.GetEnterOnDocuments(Object.Code).Any();
            }
            return Object != null && !Object.IsNew && _disableEnterOn.HasValue && !_disableEnterOn.Value;
        }

        private void EnterOn()
        {
            DocumentUtils.EnterOn(Object.Code, this);
        }

        private bool CopyUpdate()
        {
            return Object != null && !Object.IsNew && UserHasPermission(DocumentPermission.PermissionType.Create);
        }

        private void Copy()
        {
            DocumentUtils.Copy(Object.Code, this);
        }

        private bool UnregUpdate()
        {
            return Object != null && !Object.IsNew && Object.Status == DocumentStatus.Registered
                   && DocumentUtils.CheckDocEditPeriod(Object.DocDateTime, Object.MetaData.ObjectName)
                   && UserHasPermission(DocumentPermission.PermissionType.UnRegistration);
        }

        /// <summary>
        /// Registered documents are opened without a lock, so unregistration tries to take one
        /// here. The `||` skips TryLock when the form already holds it.
        /// </summary>
        private void Unregist()
        {
            _locked = _locked || KApp.Context.Lock.TryLock(_object.MetaData.ObjectName, _object.Code.ToString());
            if (_locked)
            {
                var result = DocumentUtils.Unregist(Object, this);
                // A non-null result is the updated document. Assigning it goes through the setter
                // and refreshes the context, title and picker.
                if (result != null)
                    Object = result;
            }
            else
            {
                UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Document/DocumentLocked"), null, UiDialogButtons.Ok, UiMessageIcon.Default);
            }
        }

        private bool DeleteUpdate()
        {
            // Unlike unregistration, deletion never acquires a lock. It is offered only when the
            // form already holds one and is not read-only.
            return Object != null && !Object.IsNew && !ReadOnly && _locked
                   && DocumentUtils.CheckDocEditPeriod(Object.DocDateTime, Object.MetaData.ObjectName)
                   && UserHasPermission(DocumentPermission.PermissionType.Delete);
        }

        private void Delete()
        {
            // As with Unregist, a null result leaves the current Object untouched.
            var result = DocumentUtils.Delete(Object, this, true);
            if (result != null)
                Object = result;
        }

        private bool ShowLogUpdate()
        {
            return Object != null;
        }

        private void ShowLog()
        {
            ControlsHelper.ShowEventLog(Object.Code.ToString(), Object.MetaData.TableName);
        }

        private bool ShowActionsUpdate()
        {
            return Object != null && KApp.Context.Users.CurrentUser.IsAdmin();
        }

        private void ShowActions()
        {
            DocumentUtils.ShowActions(Object.Code);
        }

        /// <summary>
        /// Attachments hang off the stored document, so an unsaved one gets a warning instead of
        /// the dialog. The dialog inherits this form's ReadOnly flag.
        /// </summary>
        private void ShowAttachments()
        {
            if (Object.IsNew)
            {
                UiServices.Current.Dialogs.Warn(LocalHelper.GetLocalString("#Document/NeedSaveOwner"), null);
                return;
            }

            using (var form = new AttachmentsForm())
            {
                form.Object = Object;
                form.ReadOnly = ReadOnly;
                form.ShowDialog();
            }
        }

        private bool ShowAttachmentsUpdate()
        {
            // Needs both attachment metadata on the document type and the ReadAttachments
            // permission. A null Object short-circuits to false.
            return Object?.MetaData.AttachmentMetadata != null
                && UserHasPermission(DocumentPermission.PermissionType.ReadAttachments);
        }

        public event EventHandler ObjectChanged;

        public DocumentObject Object
        {
            get { return _object; }
            set
            {
                // Decides the one-time work of the first assignment: recording the opening date,
                // locking and applying permissions.
                bool first = _object == null;

                // A null value, missing Context or disposed form keeps the current document. Only
                // the draft registration is refreshed.
                if (value == null || Context == null || IsDisposed)
                {
                    UpdateDraftTracking();
                    return;
                }

                if (_object != null)
                {
                    // Carries each table's selected row over to the incoming object, so a save or
                    // reload keeps the user's position. It indexes value.Tables by the old
                    // metadata's table count.
                    for (int i = 0; i < _object.MetaData.Tables.Count; i++)
                    {
                        value.Tables[i].SelectedIndex = _object.Tables[i].SelectedIndex;
                    }
                }

                if (first)
                {
                    _openedDateTime = value.DocDateTime;
                }

                _dateTimePicker.Value = value.DocDateTime;

                _object = value;

                // Registered documents and read-only forms skip locking. If another session holds
                // the lock, the form falls back to read-only and queues the message for OnLoad.
                if (!ReadOnly && first && _object.Status != DocumentStatus.Registered)
                {
                    _locked = KApp.Context.Lock.TryLock(_object.MetaData.ObjectName, _object.Code.ToString());

                    _needLockMessage = !_locked;
                    ReadOnly = !_locked;
                }

                // A new document shows "#Document/New | <type>"; otherwise its number is shown.
                // The type is the localized name, or the object name when localization returns
                // null.
                Text = (_object.IsNew ? LocalHelper.GetLocalString("#Document/New") : value.Number) + " | " + (LocalHelper.LocalizeText(_object.MetaData.LocalName) ?? _object.MetaData.ObjectName);
                _numberTextBox.Text = value.Number.ToString(CultureInfo.InvariantCulture);

                // An author code not found among the known users shows "#Document/AuthorUnknown"
                // rather than failing.
                var user = KApp.Context.Users.Users.FirstOrDefault(u => u.Code == value.Author);
                _authorLabel.Text = user != null ? user.Name : LocalHelper.GetLocalString("#Document/AuthorUnknown");

                if (Context != null)
                {
                    // SkipParamChanged is raised only around the first fill, while Context is
                    // populated from scratch. It is lowered again after every fill.
                    if (first && Root != null)
                        Root.SkipParamChanged = true;

                    var docMetadata = value.MetaData;
                    FillByMetadata(docMetadata);
                    FillByMetadata(docMetadata.CommonMetaData);

                    // Permissions are applied once, recursively over the adapter tree, after the
                    // first fill.
                    if (first && Root != null)
                        ProcessPermissions(Root);

                    if (Root != null)
                        Root.SkipParamChanged = false;
                }

                // These flags are written on every assignment. After the first save of a new
                // document they flip from IsNew to IsExist.
                Context["IsNew"] = value.IsNew;
                Context["IsExist"] = !value.IsNew;

                ObjectChanged?.Invoke(this, EventArgs.Empty);

                // Developer aid for admins: lists every non-obsolete field name once, and clicking
                // an item copies that name to the clipboard. The Count check stops the menu from
                // being rebuilt on later assignments.
                if (Utils.IsDevelop && KApp.Context.Users.CurrentUser.IsAdmin() &&
                    _propertiesButton.DropDownItems.Count == 0)
                {
                    _propertiesButton.Visible = true;
                    foreach (Field @field in value.MetaData.CommonMetaData.Fields.Where(f => !f.IsObsolete)
                        .Union(value.MetaData.Fields.Where(f => !f.IsObsolete)))
                    {
                        var item = new ToolStripMenuItem(@field.FieldName);
                        item.Click += (sender, e) => Clipboard.SetText(((ToolStripMenuItem)sender).Text);
                        _propertiesButton.DropDownItems.Add(item);
                    }
                }

                // Runs last, so the draft provider sees the document and lock state just set.
                UpdateDraftTracking();
            }
        }

        /// <summary>
        /// Set while ContextOnPropertyChanged writes back into Context, so those writes do not
        /// trigger another round of the same handler.
        /// </summary>
        private bool _skipUpdate;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_object != null)
            {
                // Stops tracking on any close path, including closing the window without TryClose.
                DocumentDraftBridge.Untrack(_object.Code);
            }
            base.OnFormClosed(e);
        }

        private void UpdateDraftTracking()
        {
            var doc = _object;
            // A document without a code cannot be keyed in the draft bridge, so it is not tracked.
            if (doc == null || doc.Code == Guid.Empty)
                return;

            // Passes the CurrentDraft method, not a snapshot. The bridge can call it later and
            // gets whatever state the form has at that moment.
            DocumentDraftBridge.Track(doc.Code, CurrentDraft);
        }

        /// <summary>
        /// Returns the in-memory document carrying the user's unsaved edits,
        /// or null if there's nothing to persist (form is read-only, document
        /// already finalised, or no edits pending).
        /// </summary>
        private DocumentObject CurrentDraft()
        {
            var doc = _object;
            if (doc == null || doc.Code == Guid.Empty)
                return null;
            // Requires both conditions: a form that is not ReadOnly but never obtained the lock
            // still yields no draft.
            if (ReadOnly || !_locked)
                return null;
            if (doc.Status != DocumentStatus.Unregistered)
                return null;
            // Either flag counts: changes recorded on the object itself, or HaveChanges set on the
            // form.
            if (!doc.HaveChanges() && !HaveChanges)
                return null;
            return doc;
        }

        private void DiscardDraft()
        {
            if (_object != null)
                DocumentDraftBridge.Discard(_object.Code);
        }

        private void MarkDraftSaved()
        {
            if (_object != null)
                DocumentDraftBridge.MarkSaved(_object.Code);
        }

        /// <summary>
        /// Depth-first: a parent adapter applies its permissions before any of its children.
        /// </summary>
        private void ProcessPermissions(BaseControlAdapter adapter)
        {
            adapter.ProcessPermissions();
            foreach (var child in adapter.Children)
            {
                ProcessPermissions(child);
            }
        }

        /// <summary>
        /// Mirrors one object field into Context under the given name, creating the Context
        /// property on first use by copying the object's field definition.
        /// </summary>
        private void UpdateFormContext(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
                return;

            if (!Context.HaveProperty(fieldName))
            {
                Context.AddProperty(_object[fieldName].Field.Copy(fieldName, fieldName));
            }

            // Cases in order: both null, nothing to do. Object null, the Context value is
            // overwritten so it clears. Context null, it takes the object value. Both set, it is
            // written only when the values differ, which avoids a redundant assignment into
            // Context.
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
            }
        }

        /// <summary>
        /// Two passes, so every field is reachable in Context under its FieldName and its
        /// DbFieldName. Where the two names coincide, the second pass finds equal values and writes
        /// nothing.
        /// </summary>
        private void FillByMetadata(BaseMetadata metadata)
        {
            foreach (var field in metadata.Fields)
            {
                UpdateFormContext(field.FieldName);
            }
            foreach (var field in metadata.Fields)
            {
                UpdateFormContext(field.DbFieldName);
            }
        }

        public override void ContextOnPropertyChanged(object sender, PropertyChangedEventArgs p)
        {
            // Ignores changes before a document is loaded. It also ignores changes raised by its
            // own write-back below.
            if (Object == null || _skipUpdate)
                return;

            try
            {
                _skipUpdate = true;

                // Document-specific fields are matched first; the common metadata is searched only
                // if none matches. Property names matching neither, such as IsNew, are ignored.
                var field = Object.MetaData.Fields.FirstOrDefault(f => f.LikeIs(p.PropertyName));
                if (field != null)
                {
                    Object[field.FieldName] = Context[p.PropertyName];
                    // Refills only the metadata that owns the changed field, so fields derived
                    // from it on the object reach Context too.
                    FillByMetadata(Object.MetaData);
                }
                else
                {
                    field = Object.MetaData.CommonMetaData.Fields.FirstOrDefault(f => f.LikeIs(p.PropertyName));
                    if (field != null)
                    {
                        Object[field.FieldName] = Context[p.PropertyName];
                        FillByMetadata(Object.MetaData.CommonMetaData);
                    }
                }

                if (field != null)
                {
                    // Every accepted field edit regenerates the number.
                    GenerateNumber();
                }
            }
            finally
            {
                // The finally block resets the guard even if a write throws. Otherwise every later
                // edit would be ignored.
                _skipUpdate = false;
            }
        }

        private void GenerateNumber()
        {
            Object.GenerateNumber();
            _numberTextBox.Text = Object.Number;
        }

        public override bool TryClose()
        {
            // The save prompt appears only when there are changes and saving is currently allowed.
            // Otherwise control falls through to the plain close path below.
            if (Object.HaveChanges() || HaveChanges)
            {
                if (Object.Status == DocumentStatus.Unregistered && SaveUpdate())
                {
                    CommonWindowsManager.Instance.SetActiveForm(this);
                    switch (UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#SaveChangesQuestion"), Text, UiDialogButtons.YesNoCancel, UiMessageIcon.Question))
                    {
                        case UiDialogResult.Yes:
                            // A failed save keeps the form open and the lock held.
                            if (!TrySaveObject())
                                return false;
                            break;
                        case UiDialogResult.No:
                            if (Object.IsNew)
                            {
                                // A new document may hold a reserved number; declining the changes
                                // gives that number back.
                                Object.TryCancelNumber();
                            }
                            // The user rejected the changes, so the draft is discarded.
                            DiscardDraft();
                            break;
                        case UiDialogResult.Cancel:
                            // Cancel leaves the form open with its lock and draft intact.
                            return false;
                    }

                    ReleaseLock();
                    Close();
                    return true;
                }
            }

            // With no pending changes the draft is discarded. With changes that cannot be saved
            // here, the draft is only untracked rather than discarded.
            if (_object == null || !_object.HaveChanges() && !HaveChanges)
                DiscardDraft();
            else
                DocumentDraftBridge.Untrack(_object.Code);

            ReleaseLock();
            Close();
            return true;
        }

        /// <summary>
        /// Clearing _locked makes repeat calls harmless. TryClose and Dispose can both reach this.
        /// </summary>
        private void ReleaseLock()
        {
            if (_locked)
            {
                KApp.Context.Lock.ReleaseLock(_object.MetaData.ObjectName, _object.Code.ToString());
                _locked = false;
            }
        }

        /// <summary>
        /// Registers the document: save, validate, optional time stamp, before-actions, repository
        /// processing, then after-actions. It returns true only when registration was not canceled.
        /// </summary>
        public bool TryProcessObject(bool consoleToMainForm)
        {
            if (_inProcess || !SaveUpdate())
                return false;

            _inProcess = true;

            try
            {
                // Saving first means the repository processes exactly what is stored. A failed
                // save falls through to the final return false.
                if (TrySaveObject())
                {
                    ClearErrors();
                    if (Root != null && !Validate(Root))
                        return false;

                    var now = KApp.Context.NowDateTime;

                    // Only a document dated today gets the question. Yes stamps the current time,
                    // No keeps the existing time, and Cancel aborts registration.
                    if (Object.DocDateTime.Date == now.Date)
                    {
                        switch (UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Document/RegWithCurrentTime"), LocalHelper.GetLocalString("#Document/Time"), UiDialogButtons.YesNoCancel,
                            UiMessageIcon.Question))
                        {
                            case UiDialogResult.Yes:
                                Object.DocDateTime = now;
                                _dateTimePicker.Value = now;
                                break;
                            case UiDialogResult.Cancel:
                                return false;
                        }
                    }

                    if (Root != null && !Root.TryToDoActions("BeforeProcessDocument", false))
                        return false;

                    // A clone is sent, so the repository works on a copy of the form's object. The
                    // form's Object is replaced only from the returned result.
                    EventResult result = KApp.Context.Repository.ProcessDocumentTo(Object.Clone(), DocumentStatus.Registered, true);
                    // When sequence control cancels registration, an administrator may retry with
                    // the final argument false. Other users, and other cancellation reasons, keep
                    // the first result.
                    if (result.Canceled && KApp.Context.Users.CurrentUser.IsAdmin() && result is SequenceControlEventResult)
                    {
                        WriteToConsole(result, consoleToMainForm);
                        if (UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Document/SequenceControlQuestion"), LocalHelper.GetLocalString("#Warning"),
                                UiDialogButtons.YesNo, UiMessageIcon.Warning) == UiDialogResult.Yes)
                        {
                            result = KApp.Context.Repository.ProcessDocumentTo(Object.Clone(), DocumentStatus.Registered, false);
                        }
                        else
                        {
                            return false;
                        }
                    }

                    WriteToConsole(result, consoleToMainForm);

                    if (result.Canceled)
                        return false;

                    // The processed object becomes the form's Object, which refreshes Context,
                    // title and date. Because it is not the first assignment, no new lock is
                    // taken.
                    Object = (DocumentObject)((ObjectEventResult)result).Object;

                    Root?.TryToDoActions("AfterProcessDocument", false);

                    return true;
                }
            }
            finally
            {
                // Runs on every exit, including the early returns above, so the form never stays
                // stuck in processing.
                _inProcess = false;
            }

            return false;
        }

        private void WriteToConsole(EventResult result, bool consoleToMainForm)
        {
            foreach (var message in result.Console.GetMessages())
            {
                // Messages go to the main console (null target) only for a successful run that
                // will close this form; otherwise they stay on this form. Example:
                // register-and-close that succeeds sends them to the main form.
                ApplicationBootstrap.WriteToConsole(consoleToMainForm && !result.Canceled ? null : this, message);
            }
            if (result.Canceled)
            {
                // The cancel reason is appended after the messages, always on this form and as an
                // error.
                ApplicationBootstrap.WriteToConsole(this, new ConsoleMessage { Message = result.CancelReason, Type = MessageType.Error });
            }
        }

        private bool ProcessUpdate()
        {
            return SaveUpdate() && UserHasPermission(DocumentPermission.PermissionType.Registration);
        }

        private void ProcessObject()
        {
            TryProcessObject(false);
        }

        private void ProcessAndCloseObject()
        {
            // Closes with an OK result only when registration succeeded. On failure the form stays
            // open to show its console.
            if (TryProcessObject(true))
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private bool SaveUpdate()
        {
            // Saving needs an unregistered, locked, writable document that is not being processed
            // and whose date is in the editable period. It also needs Edit permission, or Create
            // permission for a new document (&& binds tighter than ||).
            return Object != null && Object.Status == DocumentStatus.Unregistered
                   && !ReadOnly && _locked && !_inProcess && DocumentUtils.CheckDocEditPeriod(Object.DocDateTime, Object.MetaData.ObjectName)
                   && (UserHasPermission(DocumentPermission.PermissionType.Edit) || Object.IsNew && UserHasPermission(DocumentPermission.PermissionType.Create));
        }

        #region Saving

        /// <summary>
        ///   Попытка сохранить объект.
        /// </summary>
        private bool TrySaveObject()
        {
            // Checks run in order: validation, BeforeSaveObject actions, edit period. Any failure
            // returns false before the repository is touched.
            ClearErrors();

            if (Root != null && !Validate(Root))
                return false;

            if (Root != null && !Root.TryToDoActions("BeforeSaveObject", false))
                return false;

            if (!DocumentUtils.CheckDocEditPeriod(Object.DocDateTime, Object.MetaData.ObjectName))
                return false;

            var result = KApp.Context.Repository.SaveChanges(Object);
            if (result.Canceled)
            {
                // On cancellation the reason is written first and the repository's messages follow
                // it, all to this form's console.
                ApplicationBootstrap.WriteToConsole(this, new ConsoleMessage { Message = result.CancelReason, Type = MessageType.Error });
                foreach (var message in result.Console.GetMessages())
                {
                    ApplicationBootstrap.WriteToConsole(this, message);
                }
                return false;
            }

            // The saved object replaces the current one. For a new document this refreshes the
            // title and the IsNew/IsExist flags.
            Object = (DocumentObject)((ObjectEventResult)result).Object;

            HaveChanges = false;

            // Runs after HaveChanges is cleared, so the draft bridge is told the stored version
            // now matches.
            MarkDraftSaved();

            Root?.TryToDoActions("AfterSaveObject", false);
            return true;
        }

        private void SaveObject()
        {
            TrySaveObject();
        }

        #endregion

        private void CancelButtonClick(object sender, EventArgs e)
        {
            TryClose();
        }

        public bool RaiseCreateObject(BaseForm baseForm)
        {
            // True unless the object is new, there is a Root, and its "CreateObject" actions fail.
            return Object == null || !Object.IsNew || Root == null || Root.TryToDoActions("CreateObject", false, baseForm);
        }

        public bool RaiseCreateObjectOn(Guid onDocCode, BaseForm baseForm)
        {
            // Stores the source document code in Context only if the form declares an "EnterOn"
            // property.
            if (onDocCode != Guid.Empty && Context.HaveProperty("EnterOn"))
            {
                Context["EnterOn"] = onDocCode;
            }
            if (Object != null && Object.IsNew && Root != null)
            {
                // Resolves the source document's type, then finds the EnterOn entry in the form
                // metadata whose name equals that type's object name. If no entry matches, the
                // result is true and no actions run.
                DocumentHeaderObject header = KApp.Context.Repository.GetDocumentHeader(onDocCode);
                DocumentMetadata docMetadata = KApp.Context.Metadata.GetDocumentByType(header.TypeId);
                var enterOn = (Root.BaseMetadata as DocumentFormMetadata)?.GetChildren<EnterOnMetadata>()
                    .FirstOrDefault(e => e.Name == docMetadata.ObjectName);
                if (enterOn != null)
                    return Root.DoActions(enterOn.Actions, false, baseForm);
            }
            return true;
        }

        public bool RaiseCopyObject(Guid copyCode, BaseForm baseForm)
        {
            // Same pattern as RaiseCreateObjectOn: the source code lands in "CopyFrom" only if the
            // form declares it, and only new objects run the "CopyObject" actions.
            if (Context.HaveProperty("CopyFrom"))
            {
                Context["CopyFrom"] = copyCode;
            }
            return Object == null || !Object.IsNew || Root == null || Root.TryToDoActions("CopyObject", false, baseForm);
        }

        protected override void OnLoad(EventArgs e)
        {
            if (Root?.BaseMetadata is DocumentFormMetadata docMetadata)
            {
                // With exactly one print form the button runs it directly. With several it opens a
                // menu below itself.
                _printButton.Enabled = docMetadata.PrintForms.Any();

                if (_printButton.Enabled)
                {
                    if (docMetadata.PrintForms.Count() == 1)
                    {
                        var printForm = docMetadata.PrintForms.First();
                        _printButton.Click += (sender, args) =>
                        {
                            Root.DoActions(printForm.Actions, true, this);
                        };
                    }
                    else
                    {
                        _printButton.Click += (sender, args) => { _printContextMenu.Show(_printButton, new Point(0, _printButton.Height), ToolStripDropDownDirection.BelowRight); };

                        foreach (var printForm in docMetadata.PrintForms)
                        {
                            var item = new ToolStripMenuItem
                            {
                                Text = LocalHelper.LocalizeText(printForm.Name),
                                Tag = printForm
                            };
                            item.Click += (sender, args) =>
                            {
                                // Each item's Tag carries its print form metadata, so one handler
                                // serves every menu item.
                                var meta = ((ToolStripMenuItem)sender).Tag as PrintFormMetadata;
                                if (meta != null)
                                {
                                    Root.DoActions(meta.Actions, true, this);
                                }
                            };
                            _printContextMenu.Items.Add(item);
                        }
                    }
                }

                // A new document gets its number before the base load runs.
                if (Object.IsNew)
                {
                    GenerateNumber();
                }
            }

            base.OnLoad(e);

            if (_needLockMessage)
            {
                // BeginInvoke posts the message to run after OnLoad returns, so the dialog appears
                // over the loaded form. The flag is cleared so the message shows only once.
                BeginInvoke(new Action(() => UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Document/DocumentLocked"), null, UiDialogButtons.Ok, UiMessageIcon.Default)));
                _needLockMessage = false;
            }
        }

        private void NumberTextBoxValidating(object sender, CancelEventArgs e)
        {
            // An empty or all-space number cancels validation, which keeps focus in the box until
            // a number is entered.
            if (_numberTextBox.Text.Trim().Length == 0)
            {
                UiServices.Current.Dialogs.Warn(LocalHelper.GetLocalString("#Document/NumberIsRequired"), null);
                e.Cancel = true;
                return;
            }

            if (_numberTextBox.Text != Object.Number)
            {
                // Any reserved number is released before the typed number takes its place.
                Object.TryCancelNumber();

                var oldNumber = Object.Number;
                var newNumber = _numberTextBox.Text;

                var oldPrefix = DocumentObject.GetNumberPrefix(oldNumber);
                var newPrefix = DocumentObject.GetNumberPrefix(newNumber);

                // Only when the typed number keeps the old prefix is that prefix's numerator moved
                // to the typed digits. A different prefix leaves numerators unchanged.
                if (oldPrefix == newPrefix)
                {
                    var digits = DocumentObject.GetNumberDigits(newNumber);
                    KApp.Context.Services.GetService<ISystemService>().SetNumerator(newPrefix, digits);
                }

                // HasCustomNumber is set together with Number to mark the typed value as
                // user-entered.
                Object.HasCustomNumber = true;
                Object.Number = newNumber;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // Releases the lock even if the form is disposed without TryClose.
            ReleaseLock();

            // Application.Idle is a static event. Unsubscribing stops the application from keeping
            // this disposed form alive through the handler.
            Application.Idle -= ApplicationOnIdle;

            base.Dispose(disposing);
        }

        #region Designer

        private IContainer components;
        private ToolStrip toolStrip;
        private ToolStripLabel _numberLabel;
        private ToolStripTextBox _numberTextBox;
        private ToolStripLabel _dateLabel;
        private ToolStripButton _nowButton;
        private ToolStripLabel _authorLabel;
        private ToolStripSeparator toolStripSeparator1;
        private TableLayoutPanel _tableLayoutPanel;
        private Panel _contentPanel;
        private Panel _bottomPanel;
        private Button _printButton;
        private Button _cancelButton;
        private Button _saveButton;
        private Button _processButton;
        /// <summary>
        /// Drives the enabled state of every button registered in the constructor.
        /// </summary>
        private CommandManager _commandManager;
        private ToolStripButton _copyButton;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton _deleteButton;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton _eventLogButton;
        private ToolStripButton _actionsButton;
        private ToolStripButton _enterOnButton;
        private Button _okButton;
        /// <summary>
        /// Filled in OnLoad only when there is more than one print form.
        /// </summary>
        private ContextMenuStrip _printContextMenu;
        private ToolStripButton _unregButton;
        private ToolStripButton _attachmentsButton;
        private FlowLayoutPanel flowLayoutPanel1;
        private Button _helpButton;
        private ToolStripSeparator toolStripSeparator4;
        /// <summary>
        /// Hidden unless development mode and an admin user. The Object setter fills it with field
        /// names.
        /// </summary>
        private ToolStripSplitButton _propertiesButton;

        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(DocumentForm));
            toolStrip = new ToolStrip();
            _numberLabel = new ToolStripLabel();
            _numberTextBox = new ToolStripTextBox();
            _dateLabel = new ToolStripLabel();
            _nowButton = new ToolStripButton();
            _authorLabel = new ToolStripLabel();
            toolStripSeparator1 = new ToolStripSeparator();
            _enterOnButton = new ToolStripButton();
            _copyButton = new ToolStripButton();
            toolStripSeparator2 = new ToolStripSeparator();
            _unregButton = new ToolStripButton();
            _deleteButton = new ToolStripButton();
            toolStripSeparator3 = new ToolStripSeparator();
            _eventLogButton = new ToolStripButton();
            _actionsButton = new ToolStripButton();
            _attachmentsButton = new ToolStripButton();
            _tableLayoutPanel = new TableLayoutPanel();
            _contentPanel = new Panel();
            _bottomPanel = new Panel();
            flowLayoutPanel1 = new FlowLayoutPanel();
            _okButton = new Button();
            _processButton = new Button();
            _saveButton = new Button();
            _cancelButton = new Button();
            _printButton = new Button();
            _helpButton = new Button();
            _commandManager = new CommandManager(components);
            _printContextMenu = new ContextMenuStrip(components);
            toolStripSeparator4 = new ToolStripSeparator();
            _propertiesButton = new ToolStripSplitButton();
            ContainerPanel.SuspendLayout();
            toolStrip.SuspendLayout();
            _tableLayoutPanel.SuspendLayout();
            _bottomPanel.SuspendLayout();
            flowLayoutPanel1.SuspendLayout();
            SuspendLayout();

            // ContainerPanel
            ContainerPanel.Controls.Add(_tableLayoutPanel);
            ContainerPanel.Size = new Size(1050, 382);

            // toolStrip
            toolStrip.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip.Items.AddRange(new ToolStripItem[]
            {
                _numberLabel, _numberTextBox, _dateLabel, _nowButton, _authorLabel, toolStripSeparator1,
                _enterOnButton, _copyButton, toolStripSeparator2, _unregButton, _deleteButton, toolStripSeparator3,
                _eventLogButton, _actionsButton, _attachmentsButton, toolStripSeparator4, _propertiesButton
            });
            toolStrip.Location = new Point(0, 0);
            toolStrip.Name = "toolStrip";
            toolStrip.RenderMode = ToolStripRenderMode.System;
            toolStrip.Size = new Size(1050, 25);
            toolStrip.TabIndex = 1;

            // _numberLabel
            _numberLabel.Name = "_numberLabel";
            _numberLabel.Size = new Size(131, 22);
            _numberLabel.Text = "#SystemFields/Number";

            // _numberTextBox
            _numberTextBox.Font = new Font("Segoe UI", 9f);
            _numberTextBox.Name = "_numberTextBox";
            _numberTextBox.Size = new Size(200, 25);
            _numberTextBox.Validating += NumberTextBoxValidating;

            // _dateLabel
            _dateLabel.Name = "_dateLabel";
            _dateLabel.Size = new Size(42, 22);
            _dateLabel.Text = "#From";

            // _nowButton
            _nowButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _nowButton.Enabled = false;
            _nowButton.Image = (Image)resources.GetObject("_nowButton.Image");
            _nowButton.ImageTransparentColor = Color.Magenta;
            _nowButton.Margin = new Padding(3, 1, 0, 2);
            _nowButton.Name = "_nowButton";
            _nowButton.Size = new Size(23, 22);
            _nowButton.Text = "#Document/SetCurrentTime";

            // _authorLabel
            _authorLabel.Alignment = ToolStripItemAlignment.Right;
            _authorLabel.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 204);
            _authorLabel.Name = "_authorLabel";
            _authorLabel.Size = new Size(53, 22);
            _authorLabel.Text = "#Author";

            // toolStripSeparator1
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(6, 25);

            // _enterOnButton
            _enterOnButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _enterOnButton.Enabled = false;
            _enterOnButton.Image = Properties.Resources.document_flat_export;
            _enterOnButton.ImageTransparentColor = Color.Magenta;
            _enterOnButton.Name = "_enterOnButton";
            _enterOnButton.Size = new Size(23, 22);
            _enterOnButton.Text = "#Document/EnterOn";

            // _copyButton
            _copyButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _copyButton.Enabled = false;
            _copyButton.Image = Properties.Resources.documents_flat_two;
            _copyButton.ImageTransparentColor = Color.Magenta;
            _copyButton.Name = "_copyButton";
            _copyButton.Size = new Size(23, 22);
            _copyButton.Text = "#Copy";

            // toolStripSeparator2
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(6, 25);

            // _unregButton
            _unregButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _unregButton.Enabled = false;
            _unregButton.Image = Properties.Resources.document_flat;
            _unregButton.ImageTransparentColor = Color.Magenta;
            _unregButton.Margin = new Padding(5, 1, 0, 2);
            _unregButton.Name = "_unregButton";
            _unregButton.Size = new Size(23, 22);
            _unregButton.Text = "#Unreg";

            // _deleteButton
            _deleteButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _deleteButton.Enabled = false;
            _deleteButton.Image = (Image)resources.GetObject("_deleteButton.Image");
            _deleteButton.ImageTransparentColor = Color.Magenta;
            _deleteButton.Margin = new Padding(5, 1, 5, 2);
            _deleteButton.Name = "_deleteButton";
            _deleteButton.Size = new Size(23, 22);
            _deleteButton.Text = "#MarkForDelete";

            // toolStripSeparator3
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(6, 25);

            // _eventLogButton
            _eventLogButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _eventLogButton.Enabled = false;
            _eventLogButton.Image = Properties.Resources.history;
            _eventLogButton.ImageTransparentColor = Color.Magenta;
            _eventLogButton.Name = "_eventLogButton";
            _eventLogButton.Size = new Size(23, 22);
            _eventLogButton.Text = "#CommonMenu/EventsLog";

            // _actionsButton
            _actionsButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _actionsButton.Enabled = false;
            _actionsButton.Image = Properties.Resources.document_flat_check2;
            _actionsButton.ImageTransparentColor = Color.Magenta;
            _actionsButton.Name = "_actionsButton";
            _actionsButton.Size = new Size(23, 22);
            _actionsButton.Text = "#Document/DocumentActions";

            // _attachmentsButton
            _attachmentsButton.Enabled = false;
            _attachmentsButton.Image = Properties.Resources.attach;
            _attachmentsButton.ImageTransparentColor = Color.Magenta;
            _attachmentsButton.Name = "_attachmentsButton";
            _attachmentsButton.Size = new Size(102, 22);
            _attachmentsButton.Text = "#Attachments";

            // _tableLayoutPanel
            _tableLayoutPanel.ColumnCount = 1;
            _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _tableLayoutPanel.Controls.Add(toolStrip, 0, 0);
            _tableLayoutPanel.Controls.Add(_contentPanel, 0, 2);
            _tableLayoutPanel.Controls.Add(_bottomPanel, 0, 1);
            _tableLayoutPanel.Dock = DockStyle.Fill;
            _tableLayoutPanel.Location = new Point(0, 0);
            _tableLayoutPanel.Name = "_tableLayoutPanel";
            _tableLayoutPanel.RowCount = 3;
            _tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            _tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            _tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _tableLayoutPanel.Size = new Size(1050, 382);
            _tableLayoutPanel.TabIndex = 2;

            // _contentPanel
            _contentPanel.Dock = DockStyle.Fill;
            _contentPanel.Location = new Point(3, 68);
            _contentPanel.Name = "_contentPanel";
            _contentPanel.Size = new Size(1044, 311);
            _contentPanel.TabIndex = 2;

            // _bottomPanel
            _bottomPanel.Controls.Add(flowLayoutPanel1);
            _bottomPanel.Dock = DockStyle.Fill;
            _bottomPanel.Location = new Point(3, 28);
            _bottomPanel.Name = "_bottomPanel";
            _bottomPanel.Size = new Size(1044, 34);
            _bottomPanel.TabIndex = 3;

            // flowLayoutPanel1
            flowLayoutPanel1.Controls.Add(_okButton);
            flowLayoutPanel1.Controls.Add(_processButton);
            flowLayoutPanel1.Controls.Add(_saveButton);
            flowLayoutPanel1.Controls.Add(_cancelButton);
            flowLayoutPanel1.Controls.Add(_printButton);
            flowLayoutPanel1.Controls.Add(_helpButton);
            flowLayoutPanel1.Dock = DockStyle.Fill;
            flowLayoutPanel1.Location = new Point(0, 0);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Size = new Size(1044, 34);
            flowLayoutPanel1.TabIndex = 5;

            // _okButton
            _okButton.Enabled = false;
            _okButton.Location = new Point(3, 3);
            _okButton.Name = "_okButton";
            _okButton.Size = new Size(150, 30);
            _okButton.TabIndex = 1;
            _okButton.Text = "#RegAndClose";
            _okButton.UseVisualStyleBackColor = true;

            // _processButton
            _processButton.Enabled = false;
            _processButton.Location = new Point(159, 3);
            _processButton.Name = "_processButton";
            _processButton.Size = new Size(100, 30);
            _processButton.TabIndex = 2;
            _processButton.Text = "#Reg";
            _processButton.UseVisualStyleBackColor = true;

            // _saveButton
            _saveButton.Enabled = false;
            _saveButton.Location = new Point(265, 3);
            _saveButton.Name = "_saveButton";
            _saveButton.Size = new Size(109, 30);
            _saveButton.TabIndex = 3;
            _saveButton.Text = "#Save";
            _saveButton.UseVisualStyleBackColor = true;

            // _cancelButton
            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Location = new Point(380, 3);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new Size(75, 30);
            _cancelButton.TabIndex = 4;
            _cancelButton.Text = "#Cancel";
            _cancelButton.UseVisualStyleBackColor = true;
            _cancelButton.Click += CancelButtonClick;

            // _printButton
            _printButton.Enabled = false;
            _printButton.Image = Properties.Resources.print;
            _printButton.Location = new Point(478, 3);
            _printButton.Margin = new Padding(20, 3, 3, 3);
            _printButton.Name = "_printButton";
            _printButton.Size = new Size(100, 30);
            _printButton.TabIndex = 0;
            _printButton.Text = "#Print";
            _printButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            _printButton.UseVisualStyleBackColor = true;

            // _helpButton
            _helpButton.Image = Properties.Resources.help;
            _helpButton.Location = new Point(584, 3);
            _helpButton.Name = "_helpButton";
            _helpButton.Size = new Size(100, 30);
            _helpButton.TabIndex = 5;
            _helpButton.Text = "#Help";
            _helpButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            _helpButton.UseVisualStyleBackColor = true;
            _helpButton.Visible = false;

            // _printContextMenu
            _printContextMenu.Name = "_printContextMenu";
            _printContextMenu.RenderMode = ToolStripRenderMode.System;
            _printContextMenu.Size = new Size(61, 4);

            // toolStripSeparator4
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new Size(6, 25);

            // _propertiesButton
            _propertiesButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _propertiesButton.DropDownButtonWidth = 18;
            _propertiesButton.Image = Properties.Resources.table;
            _propertiesButton.ImageTransparentColor = Color.Magenta;
            _propertiesButton.Name = "_propertiesButton";
            _propertiesButton.Size = new Size(39, 22);
            _propertiesButton.Visible = false;

            // DocumentForm
            AcceptButton = _okButton;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1050, 385);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "DocumentForm";
            Text = "DocumentForm";
            Controls.SetChildIndex(ContainerPanel, 0);
            ContainerPanel.ResumeLayout(false);
            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();
            _tableLayoutPanel.ResumeLayout(false);
            _tableLayoutPanel.PerformLayout();
            _bottomPanel.ResumeLayout(false);
            flowLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion
    }
}
