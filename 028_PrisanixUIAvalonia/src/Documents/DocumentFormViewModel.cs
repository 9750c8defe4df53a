/*
 * Drives one document form from opening to closing. The constructor takes the record lock for an
 * unposted document, builds the form through AvaloniaFormRuntime, and wires the runtime's report,
 * close and document-replaced events back here. InitializeAsync must then run the form's opening
 * events before the form is shown. Saving, posting, unposting and deleting each hand the document
 * to the repository or AvaloniaDocumentUtils, then adopt the object returned through SetDocument,
 * which refreshes title, number and date. The Can* properties are computed on every read and
 * republished by NotifyCommands, and only TryCloseAsync or Close releases the lock taken on open
 * or on unposting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Events;
using Prisanix.Objects;
using Prisanix.Users;
using Prisanix.UI.Avalonia.Builder.Form;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.EventLog;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ServiceForms;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Documents;

/// <summary>
/// One open document form: the form built from its <see cref="DocumentFormMetadata"/> over the
/// document, with the document's number and date, and saving, posting (registration), unposting,
/// marking for deletion and printing. Editing needs the document's record lock, taken when the form
/// opens an unposted document; without it the form is read-only.
/// </summary>
public partial class DocumentFormViewModel : ObservableObject
{
    private readonly DocumentFormMetadata _formMetadata;
    private readonly IDialogService _dialogs;
    private readonly AvaloniaWindowsManager _windows;
    private readonly AvaloniaConsoleViewModel? _console;
    private Control? _visual;
    /// <summary>
    /// True only while this form holds the record lock. CanSave and CanMarkForDelete both require
    /// it, and ReleaseLock clears it.
    /// </summary>
    private bool _locked;
    /// <summary>
    /// Set while posting runs. It makes CanSave and CanRegister false and turns away a second post.
    /// </summary>
    private bool _inProcess;
    /// <summary>
    /// Cache for CanEnterOn: null until first read, after which the lookup result is kept for the
    /// life of the form.
    /// </summary>
    private bool? _hasEnterOn;

    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _number = string.Empty;
    [ObservableProperty] private DateTime _docDateTime;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public DocumentFormViewModel(DocumentFormMetadata formMetadata, DocumentObject document, IDialogService dialogs,
        AvaloniaWindowsManager windows, AvaloniaConsoleViewModel? console = null, bool readOnly = false)
    {
        // Metadata, document and dialogs are required; the windows manager and console are taken
        // as given and may be null.
        _formMetadata = formMetadata ?? throw new ArgumentNullException(nameof(formMetadata));
        Document = document ?? throw new ArgumentNullException(nameof(document));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _windows = windows;
        _console = console;

        // A posted document is locked only when it is unposted; an unposted one is locked on open,
        // and a refused lock leaves the form read-only.
        if (!readOnly && Document.Status != DocumentStatus.Registered)
        {
            _locked = KApp.Context.Lock.TryLock(Document.MetaData.ObjectName, Document.Code.ToString());
            readOnly = !_locked;
            LockRefused = !_locked;
        }
        ReadOnly = readOnly;

        // The runtime gets the same read-only decision as the form, so its editors are locked both
        // when the lock was refused and when the caller asked for read-only.
        Runtime = new AvaloniaFormRuntime(formMetadata, new FormContext(KApp.Context, null), _dialogs, _console)
        {
            ReadOnly = readOnly,
            WindowsManager = windows,
        };
        Runtime.ReportRequested += (_, report) =>
        {
            // A report opens only when a windows manager was given; otherwise the request is
            // dropped.
            if (report != null && _windows != null)
                _windows.Show(new ReportViewDocumentViewModel(report));
        };
        // A close asked for by the form itself goes through the same save question as the Cancel
        // command.
        Runtime.CloseRequested += async (_, _) =>
        {
            if (await TryCloseAsync().ConfigureAwait(true))
                CloseRequested?.Invoke(this, EventArgs.Empty);
        };
        // Declared parameters are applied first, then the visual tree is built once from the
        // metadata and kept as FormContent, and only after that is the document handed to the
        // runtime.
        Runtime.ApplyDeclareParams();
        FormContent = AvaloniaFormBuilder.Build(Runtime, formMetadata);
        Runtime.SetDocumentObject(Document);
        // Scripts and editors may replace the document; the form follows the runtime's instance.
        Runtime.DocumentObjectChanged += (_, _) =>
        {
            // The instance check skips events that report the same document, so Refresh runs only
            // on a real replacement.
            if (Runtime.DocumentObject != null && !ReferenceEquals(Runtime.DocumentObject, Document))
            {
                Document = Runtime.DocumentObject;
                Refresh();
            }
        };

        // Each print form is labelled with its localized name, falling back to the raw name when
        // L.Text gives null. The list is fixed for the life of the form, so CanPrint never
        // changes.
        PrintForms = formMetadata.PrintForms
            .Select(p => new DocumentPrintFormItem { Metadata = p, Label = L.Text(p.Name) ?? p.Name })
            .ToList();
        Refresh();
    }

    /// <summary>Raised once the form may close (after the close question was answered).</summary>
    public event EventHandler? CloseRequested;

    public DocumentObject Document { get; private set; }

    public AvaloniaFormRuntime Runtime { get; }

    public Control FormContent { get; }

    public ShellDocumentViewModel? HostDocument { get; set; }

    public bool ReadOnly { get; }

    /// <summary>True when another user holds the document, so it opened read-only.</summary>
    public bool LockRefused { get; }

    public IReadOnlyList<DocumentPrintFormItem> PrintForms { get; }

    /// <summary>The system names of the document's fields, offered for copying by the properties menu.</summary>
    public IEnumerable<string> PropertyFieldNames =>
        Document.MetaData.Fields.Select(f => f.FieldName).Where(n => !string.IsNullOrEmpty(n));

    /// <summary>
    /// Example: an unposted document that was opened with its lock, is not being posted and is
    /// dated inside the edit period can be saved by a user with Edit permission; a new document
    /// also passes with Create permission alone. The date checked is the form's DocDateTime, not
    /// the document's, so typing a date outside the period turns saving off at once.
    /// </summary>
    public bool CanSave => Document.Status == DocumentStatus.Unregistered && !ReadOnly && _locked && !_inProcess
                           && AvaloniaDocumentUtils.CheckDocEditPeriod(DocDateTime, Document.MetaData.ObjectName)
                           && (HasPermission(DocumentPermission.PermissionType.Edit)
                               || Document.IsNew && HasPermission(DocumentPermission.PermissionType.Create));

    public bool CanRegister => CanSave && HasPermission(DocumentPermission.PermissionType.Registration);

    /// <summary>
    /// Unposting needs neither the lock nor an editable form, because Unpost takes the lock itself.
    /// The period is checked against the stored document date.
    /// </summary>
    public bool CanUnpost => !Document.IsNew && Document.Status == DocumentStatus.Registered
                             && AvaloniaDocumentUtils.CheckDocEditPeriod(Document.DocDateTime, Document.MetaData.ObjectName)
                             && HasPermission(DocumentPermission.PermissionType.UnRegistration);

    /// <summary>
    /// Requires the lock, so a posted document, which opens without one, can be marked only once
    /// Unpost has taken the lock.
    /// </summary>
    public bool CanMarkForDelete => !Document.IsNew && !ReadOnly && _locked
                                    && AvaloniaDocumentUtils.CheckDocEditPeriod(Document.DocDateTime, Document.MetaData.ObjectName)
                                    && HasPermission(DocumentPermission.PermissionType.Delete);

    public bool CanEditNumber => CanSave;

    public bool CanEditDate => CanSave;

    public bool CanSetCurrentTime => CanSave;

    public bool CanCopy => !Document.IsNew && HasPermission(DocumentPermission.PermissionType.Create);

    public bool CanEnterOn
    {
        get
        {
            if (Document.IsNew)
                return false;
            // The lookup runs once and stays cached even if the document is later replaced.
            _hasEnterOn ??= AvaloniaDocumentUtils.GetEnterOnDocuments(Document.Code).Any();
            return _hasEnterOn.Value;
        }
    }

    public bool CanShowEventsLog => !Document.IsNew;

    public bool CanShowDocumentActions => !Document.IsNew && KApp.Context.Users.CurrentUser.IsAdmin();

    public bool CanShowAttachments => Document.MetaData.AttachmentMetadata != null
                                      && HasPermission(DocumentPermission.PermissionType.ReadAttachments);

    public bool CanPrint => PrintForms.Count > 0;

    public bool ShowProperties => KApp.Context.Users.CurrentUser.IsAdmin();

    /// <summary>Runs the form's opening events; false when one refuses, and the form is then not shown.</summary>
    public async Task<bool> InitializeAsync(Guid enterOnCode = default)
    {
        try
        {
            if (Document.IsNew)
            {
                // Guid.Empty, the default, means a plain new document. Otherwise the source
                // document's EnterOn actions run first and can refuse the opening.
                if (enterOnCode != Guid.Empty && !await RaiseCreateObjectOnAsync(enterOnCode).ConfigureAwait(true))
                    return false;
                if (!await Runtime.TryDoActionsAsync("CreateObject").ConfigureAwait(true))
                    return false;
                // A new document gets its number once its creation events have filled it.
                Document.GenerateNumber();
            }

            if (!await Runtime.TryDoActionsAsync("BeforeOpen").ConfigureAwait(true))
                return false;
            // Load cannot stop the opening: unlike CreateObject and BeforeOpen, its result is not
            // checked.
            await Runtime.TryDoActionsAsync("Load").ConfigureAwait(true);
            // Editors are filled from the context only after all opening events, so they show the
            // values the scripts set.
            Runtime.SyncAllEditorsFromContext();
            Runtime.ApplyAllDynamicProperties();
            Refresh();
            // The refused lock is reported only after the form is ready, so a read-only form still
            // opens.
            if (LockRefused)
                await _dialogs.ShowInfoAsync(L.Get("#Document/DocumentLocked")).ConfigureAwait(true);
            return true;
        }
        catch (Exception ex)
        {
            // The inner exception's message is shown when there is one, else the exception's own.
            // Returning false keeps the form from being shown.
            ErrorMessage = ex.InnerException?.Message ?? ex.Message;
            await _dialogs.ShowErrorAsync(ErrorMessage).ConfigureAwait(true);
            return false;
        }
    }

    /// <summary>
    /// Finds the source document's type from its code and runs the actions this form declares for
    /// that type. When no EnterOnDocuments entry matches, nothing runs and true lets the opening go
    /// on.
    /// </summary>
    private async Task<bool> RaiseCreateObjectOnAsync(Guid onDocCode)
    {
        // The source document's code is handed on only when the form declares an "EnterOn" property.
        if (Runtime.FormContext.HaveProperty("EnterOn"))
            Runtime.FormContext["EnterOn"].SetValue(onDocCode);
        var header = KApp.Context.Repository.GetDocumentHeader(onDocCode);
        var sourceMetadata = header == null ? null : KApp.Context.Metadata.GetDocumentByType(header.TypeId);
        var enterOn = _formMetadata.EnterOnDocuments.FirstOrDefault(e => e.Name == sourceMetadata?.ObjectName);
        return enterOn == null || await Runtime.DoActionsAsync(enterOn.Actions).ConfigureAwait(true);
    }

    /// <summary>
    /// CopyPropertyName reaches the clipboard through this control; until it is set, copying does
    /// nothing.
    /// </summary>
    public void SetVisual(Control visual) => _visual = visual;

    /// <summary>Shows the document's number as the document holds it now.</summary>
    public void SyncNumberFromDocument() => Number = Document.Number ?? string.Empty;

    /// <summary>What is on screen now counts as unchanged.</summary>
    public void ResetDirtyBaseline()
    {
        Runtime.HaveChanges = false;
        if (!Document.IsNew)
            Document.AcceptChanges();
    }

    /// <summary>
    /// Refresh writes the document's own number into Number, and the equality test keeps that value
    /// from being written back. A typed number reaches the document only while saving is allowed.
    /// </summary>
    partial void OnNumberChanged(string value)
    {
        if (Document.Number != value && CanEditNumber)
            Document.Number = value;
    }

    /// <summary>
    /// Trace: the user picks a date outside the edit period. DocDateTime already holds that date
    /// when this runs, so CanEditDate (which is CanSave) reads false. The document keeps its old
    /// date, and the controls bound to the Can* properties turn off.
    /// </summary>
    partial void OnDocDateTimeChanged(DateTime value)
    {
        if (Document.DocDateTime != value && CanEditDate)
        {
            Document.DocDateTime = value;
            Runtime.FillByMetadata(Document.MetaData.CommonMetaData);
        }
        // Runs even when the document was not changed, because the Can* properties read
        // DocDateTime.
        NotifyCommands();
    }

    /// <summary>
    /// Goes through DocDateTime, so the same edit checks apply as for a typed date.
    /// </summary>
    [RelayCommand]
    private void SetCurrentTime() => DocDateTime = KApp.Context.NowDateTime;

    [RelayCommand]
    private async Task Save() => await TrySaveAsync().ConfigureAwait(true);

    [RelayCommand]
    private async Task Register() => await TryRegisterAsync().ConfigureAwait(true);

    /// <summary>
    /// Uses Close rather than TryCloseAsync: after a successful post there is no save question,
    /// only the lock release.
    /// </summary>
    [RelayCommand]
    private async Task RegisterAndClose()
    {
        if (await TryRegisterAsync().ConfigureAwait(true))
            Close();
    }

    [RelayCommand]
    private async Task Cancel()
    {
        if (await TryCloseAsync().ConfigureAwait(true))
            CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A posted document was opened without the lock, so the lock is taken here. Once held it stays
    /// held after unposting, which lets CanSave turn true for a form not opened read-only;
    /// TryCloseAsync releases it.
    /// </summary>
    [RelayCommand]
    private async Task Unpost()
    {
        _locked = _locked || KApp.Context.Lock.TryLock(Document.MetaData.ObjectName, Document.Code.ToString());
        if (!_locked)
        {
            await _dialogs.ShowInfoAsync(L.Get("#Document/DocumentLocked")).ConfigureAwait(true);
            return;
        }
        var result = await AvaloniaDocumentUtils.UnregistAsync(Document, _dialogs).ConfigureAwait(true);
        // A null result leaves the form on the current document, and the lock stays held until
        // close.
        if (result != null)
            SetDocument(result);
    }

    [RelayCommand]
    private async Task MarkForDelete()
    {
        // Unlike Unpost, this takes no lock; a null result leaves the current document in place.
        var result = await AvaloniaDocumentUtils.DeleteAsync(Document, _dialogs).ConfigureAwait(true);
        if (result != null)
            SetDocument(result);
    }

    [RelayCommand]
    private async Task Copy() => await AvaloniaDocumentUtils.CopyAsync(Document.Code, _windows, _dialogs, _console).ConfigureAwait(true);

    [RelayCommand]
    private async Task EnterOn() => await AvaloniaDocumentUtils.EnterOnAsync(Document.Code, _windows, _dialogs, _console, HostDocument).ConfigureAwait(true);

    [RelayCommand]
    private void ShowEventsLog() =>
        _windows?.Show(new EventLogDocumentViewModel(_dialogs, Document.Code.ToString(), Document.MetaData.TableName));

    [RelayCommand]
    private async Task DocumentActions() => await AvaloniaDocumentUtils.ShowActionsAsync(Document.Code, _windows, _dialogs).ConfigureAwait(true);

    [RelayCommand]
    private async Task Attachments()
    {
        // Attachments hang off a stored document, so a new one must be saved first.
        if (Document.IsNew)
        {
            await _dialogs.ShowInfoAsync(L.Get("#Document/NeedSaveOwner")).ConfigureAwait(true);
            return;
        }
        await AttachmentsWindow.ShowAsync(_dialogs.Owner, Document, ReadOnly, _dialogs).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task PrintForm(PrintFormMetadata? printForm)
    {
        // A null parameter does nothing.
        if (printForm == null)
            return;
        try
        {
            // The print form's actions run in this form's runtime. A failure is shown in a dialog,
            // not rethrown.
            await Runtime.DoActionsAsync(printForm.Actions).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await _dialogs.ShowErrorAsync(ex.InnerException?.Message ?? ex.Message).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task CopyPropertyName(string? fieldName)
    {
        // Needs the control set by SetVisual and a top level with a clipboard; an empty name is
        // not copied.
        var clipboard = _visual == null ? null : TopLevel.GetTopLevel(_visual)?.Clipboard;
        if (clipboard != null && !string.IsNullOrEmpty(fieldName))
            await global::Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(clipboard, fieldName).ConfigureAwait(true);
    }

    /// <summary>Asks whether to save unsaved changes; false keeps the form open.</summary>
    public async Task<bool> TryCloseAsync()
    {
        // Editor values are pushed into the context first, so edits not yet committed count as
        // changes.
        Runtime.SyncAllEditorsToContext();
        // The question is asked only for an unposted document this form may save. A read-only or
        // posted form closes at once.
        if ((Document.HaveChanges() || Runtime.HaveChanges) && Document.Status == DocumentStatus.Unregistered && CanSave)
        {
            switch (await _dialogs.ShowAsync(L.Get("#SaveChangesQuestion"), Title, UiDialogButtons.YesNoCancel).ConfigureAwait(true))
            {
                case UiDialogResult.Yes:
                    // A failed save keeps the form open.
                    if (!await TrySaveAsync().ConfigureAwait(true))
                        return false;
                    break;
                case UiDialogResult.No:
                    // A discarded new document gives back its reserved number.
                    if (Document.IsNew)
                        Document.TryCancelNumber();
                    break;
                // Cancel, or a dialog closed without an answer, keeps the form open and the lock
                // held.
                default:
                    return false;
            }
        }
        // Every path that lets the form close releases the lock.
        ReleaseLock();
        return true;
    }

    /// <summary>
    /// Closes without the save question; used after a successful post.
    /// </summary>
    private void Close()
    {
        ReleaseLock();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ReleaseLock()
    {
        // A second call does nothing, because _locked is cleared after the release.
        if (!_locked)
            return;
        KApp.Context.Lock.ReleaseLock(Document.MetaData.ObjectName, Document.Code.ToString());
        _locked = false;
    }

    /// <summary>
    /// Each check can stop the save with false: CanSave, required fields (their message goes to
    /// ErrorMessage), the BeforeSaveObject actions and the edit period. Only a thrown exception is
    /// shown in a dialog.
    /// </summary>
    private async Task<bool> TrySaveAsync()
    {
        ErrorMessage = string.Empty;
        if (!CanSave)
            return false;
        try
        {
            Runtime.SyncAllEditorsToContext();
            if (!Runtime.ValidateRequired(out var error))
            {
                ErrorMessage = error ?? string.Empty;
                return false;
            }
            if (!await Runtime.TryDoActionsAsync("BeforeSaveObject").ConfigureAwait(true))
                return false;
            // The edit period is checked against the date being saved.
            if (!AvaloniaDocumentUtils.CheckDocEditPeriod(Document.DocDateTime, Document.MetaData.ObjectName))
                return false;

            // Saves the runtime's document when it holds one, so a document replaced by scripts is
            // the one stored.
            var result = KApp.Context.Repository.SaveChanges(Runtime.DocumentObject ?? Document);
            if (result.Canceled)
            {
                ReportCanceled(result);
                return false;
            }
            // The object the repository returns becomes the form's document, and the runtime's
            // change flag is cleared only after that.
            SetDocument((DocumentObject)((ObjectEventResult)result).Object);
            Runtime.HaveChanges = false;
            // AfterSaveObject runs once the save is done; its result is ignored and cannot undo
            // the save.
            await Runtime.TryDoActionsAsync("AfterSaveObject").ConfigureAwait(true);
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.InnerException?.Message ?? ex.Message;
            await _dialogs.ShowErrorAsync(ErrorMessage).ConfigureAwait(true);
            return false;
        }
    }

    private async Task<bool> TryRegisterAsync()
    {
        // _inProcess also blocks re-entry while the posting dialogs are open.
        if (_inProcess || !CanRegister)
            return false;
        _inProcess = true;
        try
        {
            // The document is saved before posting.
            _inProcess = false;
            // _inProcess is cleared around the save because CanSave requires it to be false; left
            // set, TrySaveAsync would always refuse.
            if (!await TrySaveAsync().ConfigureAwait(true))
                return false;
            _inProcess = true;

            var now = KApp.Context.NowDateTime;
            // Offered only for a document dated today: Yes moves the time to now, Cancel stops posting.
            if (Document.DocDateTime.Date == now.Date)
            {
                // Example: a document dated today at 09:00 and posted at 15:30 gets 15:30 on Yes
                // and keeps 09:00 on No. A document dated yesterday is posted without the
                // question.
                switch (await _dialogs.ShowAsync(L.Get("#Document/RegWithCurrentTime"), L.Get("#Document/Time"), UiDialogButtons.YesNoCancel).ConfigureAwait(true))
                {
                    case UiDialogResult.Yes:
                        Document.DocDateTime = now;
                        break;
                    case UiDialogResult.Cancel:
                    case UiDialogResult.None:
                        return false;
                }
            }

            if (!await Runtime.TryDoActionsAsync("BeforeProcessDocument").ConfigureAwait(true))
                return false;

            EventResult result = await AvaloniaDocumentUtils.ProcessWithSequencePromptAsync(Document, DocumentStatus.Registered, _dialogs,
                "#Document/SequenceControlQuestion").ConfigureAwait(true);
            // The posting's console messages are written whether or not it was cancelled.
            WriteToConsole(result);
            if (result.Canceled)
            {
                ReportCanceled(result);
                return false;
            }
            // The object that posting returns becomes the form's document.
            SetDocument((DocumentObject)((ObjectEventResult)result).Object);
            await Runtime.TryDoActionsAsync("AfterProcessDocument").ConfigureAwait(true);
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.InnerException?.Message ?? ex.Message;
            await _dialogs.ShowErrorAsync(ErrorMessage).ConfigureAwait(true);
            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns, so the flag never stays set and the
            // Can* properties are republished.
            _inProcess = false;
            NotifyCommands();
        }
    }

    private void ReportCanceled(EventResult result)
    {
        // Falls back to the generic warning text when no reason is given. The message goes both to
        // ErrorMessage and to the console as an error.
        ErrorMessage = result.CancelReason ?? L.Get("#Warning");
        WriteToConsole(result);
        _console?.WriteError(ErrorMessage, null);
    }

    private void WriteToConsole(EventResult result)
    {
        // A missing console, result or result console is skipped.
        if (_console == null || result?.Console == null)
            return;
        foreach (var message in result.Console.GetMessages())
            _console.Write(message);
    }

    private void SetDocument(DocumentObject document)
    {
        // A null result leaves the form unchanged.
        if (document == null)
            return;
        Document = document;
        Runtime.SetDocumentObject(document);
        Refresh();
    }

    private void Refresh()
    {
        var name = L.Text(Document.MetaData.LocalName) ?? Document.MetaData.ObjectName;
        // The title is the number, or the localized new-document label for a new document, then "
        // | ", then the localized type name, falling back to ObjectName.
        Title = (Document.IsNew ? L.Get("#Document/New") : Document.Number) + " | " + name;
        SyncNumberFromDocument();
        // Setting Number and DocDateTime runs their change handlers, which write nothing back when
        // the values already match the document.
        DocDateTime = Document.DocDateTime;
        NotifyCommands();
    }

    private void NotifyCommands()
    {
        // The Can* properties are computed, so they are republished by name after each state
        // change; CanPrint and ShowProperties are not in this list.
        foreach (var name in new[]
                 {
                     nameof(CanSave), nameof(CanRegister), nameof(CanUnpost), nameof(CanMarkForDelete), nameof(CanEditNumber),
                     nameof(CanEditDate), nameof(CanSetCurrentTime), nameof(CanCopy), nameof(CanEnterOn), nameof(CanShowEventsLog),
                     nameof(CanShowDocumentActions), nameof(CanShowAttachments)
                 })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// A permission means the document's ObjectName is among those the current user's role allows
    /// for that type. It is looked up again on every Can* evaluation.
    /// </summary>
    private bool HasPermission(DocumentPermission.PermissionType type) =>
        KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, type).Contains(Document.MetaData.ObjectName);
}
