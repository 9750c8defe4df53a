/*
 * View model behind a dictionary-object edit form. It builds a form runtime and its control tree
 * from the form metadata, binds the object to them, and keeps a toolbar view model that can swap
 * in another object. InitializeAsync must finish before the form is shown: it runs the
 * CreateObject (new objects only), BeforeOpen and Load actions, syncs the editors and sets the
 * dirty baseline. The Save, SaveAndClose and Cancel commands, and the window's close path, go
 * through TryCloseAsync and TrySaveAsync. Those save through the application repository and raise
 * CloseRequested with the accepted flag. Whenever the toolbar or the runtime replaces the object,
 * Object, the runtime's object and the title are brought back into step.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Services;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Builder.Form;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Dictionaries
{
    public partial class MetadataDictionaryEditViewModel : ObservableObject
    {
        private readonly IDialogService _dialogs;
        /// <summary>
        /// Optional console handed to the form runtime; it may be null.
        /// </summary>
        private readonly AvaloniaConsoleViewModel? _console;
        private readonly DictionaryFormMetadata _formMetadata;


        [ObservableProperty]
        private string _title = string.Empty;

        [ObservableProperty]
        private string _codeText = string.Empty;

        [ObservableProperty]
        private string _errorText = string.Empty;

        public MetadataDictionaryEditViewModel(
            IDialogService dialogs,
            DictionaryObject dictionaryObject,
            DictionaryFormMetadata formMetadata,
            bool readOnly,
            AvaloniaConsoleViewModel? console = null,
            AvaloniaWindowsManager? windows = null,
            Window? owner = null)
        {
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
            _formMetadata = formMetadata ?? throw new ArgumentNullException(nameof(formMetadata));
            Object = dictionaryObject ?? throw new ArgumentNullException(nameof(dictionaryObject));
            ReadOnly = readOnly;
            _console = console;

            // The toolbar reads the current object through a delegate rather than a stored
            // reference, so it sees later replacements. It writes a new object back through
            // SetObjectFromToolbar and reports changes through OnToolbarObjectChanged.
            Toolbar = new DictionaryEditToolbarViewModel(
                _dialogs,
                () => Object,
                SetObjectFromToolbar,
                readOnly,
                OnToolbarObjectChanged,
                windows,
                owner);
            // ReadOnly is set on the runtime in its initializer, so it is already in place when
            // AvaloniaFormBuilder builds the controls from this runtime.
            Runtime = new AvaloniaFormRuntime(_formMetadata, new FormContext(KApp.Context, null), _dialogs, _console) { ReadOnly = readOnly };
            FormContent = AvaloniaFormBuilder.Build(Runtime, _formMetadata);
            // The object is bound only after the controls exist; fillContext: true fills the form
            // context from the object.
            Runtime.SetDictionaryObject(Object, fillContext: true);
            // Whenever the runtime replaces its object, Object and the title follow it.
            Runtime.DictionaryObjectChanged += (_, _) =>
            {
                Object = Runtime.DictionaryObject;
                UpdateTitle();
            };
            UpdateTitle();
        }

        public AvaloniaFormRuntime Runtime { get; }

        public Control FormContent { get; }

        public DictionaryObject Object { get; private set; }

        public bool ReadOnly { get; }

        /// <summary>
        /// Gates the Save and SaveAndClose commands and the save-changes prompt. The commands
        /// re-query it only when UpdateTitle calls NotifyCanExecuteChanged.
        /// </summary>
        public bool CanSave => !ReadOnly && Object is not null && !Object.IsDeleted;

        public bool Accepted { get; private set; }

        public DictionaryEditToolbarViewModel Toolbar { get; }

        public event EventHandler<bool>? CloseRequested;

        /// <summary>
        /// Returns false when a gating action refuses or anything throws; the caller should then
        /// not show the form. ConfigureAwait(true) keeps each continuation on the UI thread.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            try
            {
                if (Object.IsNew)
                {
                    // CreateObject may replace the runtime's object, so Object is re-read from the
                    // runtime and kept as is if that is null.
                    if (!await Runtime.TryDoActionsAsync("CreateObject").ConfigureAwait(true))
                        return false;
                    Object = Runtime.DictionaryObject ?? Object;
                }

                if (!await Runtime.TryDoActionsAsync("BeforeOpen").ConfigureAwait(true))
                    return false;
                // Unlike CreateObject and BeforeOpen, the result of Load is ignored, so a failed
                // Load still opens the form.
                await Runtime.TryDoActionsAsync("Load").ConfigureAwait(true);
                Runtime.SyncAllEditorsFromContext();
                Runtime.ApplyAllDynamicProperties();
                UpdateTitle();
                Runtime.ScheduleActivateFirstControl(200);
                // The baseline is reset last, so values written by the load actions and the editor
                // sync are not counted as edits and do not trigger the save prompt.
                ResetDirtyBaseline();
                return true;
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred, so a wrapped failure shows its
                // underlying cause.
                ErrorText = ex.InnerException?.Message ?? ex.Message;
                await _dialogs.ShowErrorAsync(ErrorText).ConfigureAwait(true);
                return false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task Save() => await TrySaveAsync(close: false);

        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task SaveAndClose() => await TrySaveAsync(close: true);

        [RelayCommand]
        private async Task Cancel()
        {
            if (await TryCloseAsync())
                CloseRequested?.Invoke(this, Accepted);
        }

        /// <summary>
        /// Returns true when the form may close. With no changes it returns true and Accepted is
        /// false. Yes returns the outcome of a save with close, which raises CloseRequested itself.
        /// No releases the numerator for a new object and closes unaccepted. Cancel, or any other
        /// result, returns false and keeps the form open.
        /// </summary>
        public async Task<bool> TryCloseAsync()
        {
            if (!ShouldPromptSaveChanges())
            {
                Accepted = false;
                return true;
            }

            var question = L.Get("#SaveChangesQuestion");
            var result = await _dialogs.ShowAsync(question, Title, UiDialogButtons.YesNoCancel);
            switch (result)
            {
                case UiDialogResult.Yes:
                    return await TrySaveAsync(close: true);
                case UiDialogResult.No:
                    CancelNumeratorIfNew();
                    Accepted = false;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Editors are pushed into the context first, so values still held only in controls count.
        /// Either the object's own change tracking or the runtime flag makes the form dirty.
        /// </summary>
        private bool ShouldPromptSaveChanges()
        {
            if (!CanSave || Object is null)
                return false;

            SyncEditorsToContext();
            return Object.HaveChanges() || Runtime.HaveChanges;
        }

        /// <summary>
        /// AcceptChanges is skipped for new objects, so a new object may still report changes
        /// afterwards.
        /// </summary>
        public void ResetDirtyBaseline()
        {
            Runtime.HaveChanges = false;
            if (Object is not null && !Object.IsNew)
                Object.AcceptChanges();
        }

        private void SyncEditorsToContext()
        {
            Runtime.SyncAllEditorsToContext();
        }

        /// <summary>
        /// Runs the required-field check, then BeforeSaveObject, the repository save, rebinding and
        /// AfterSaveObject. Every failure returns false and leaves the form open. Only a successful
        /// save with close set marks Accepted and raises CloseRequested.
        /// </summary>
        private async Task<bool> TrySaveAsync(bool close)
        {
            ErrorText = string.Empty;
            try
            {
                if (!Runtime.ValidateRequired())
                    return false;

                if (!await Runtime.TryDoActionsAsync("BeforeSaveObject").ConfigureAwait(true))
                    return false;

                // BeforeSaveObject may have replaced the runtime's object.
                Object = Runtime.DictionaryObject ?? Object;
                var result = KApp.Context.Repository.SaveChanges(Object);
                // A null result counts as success.
                if (result is not null && result.Canceled)
                {
                    ErrorText = result.CancelReason ?? L.Get("#Error");
                    await _dialogs.ShowErrorAsync(ErrorText);
                    return false;
                }

                // When the repository returns a dictionary object, the form is rebound to it and
                // the context refilled, so the title and later saves use the returned instance.
                if (result is ObjectEventResult objectResult && objectResult.Object is DictionaryObject savedObject)
                {
                    Object = savedObject;
                    Runtime.SetDictionaryObject(savedObject, fillContext: true);
                }

                Runtime.HaveChanges = false;
                // The object is already saved, so the result of AfterSaveObject is ignored.
                await Runtime.TryDoActionsAsync("AfterSaveObject").ConfigureAwait(true);
                UpdateTitle();
                if (close)
                {
                    Accepted = true;
                    CloseRequested?.Invoke(this, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorText = ex.InnerException?.Message ?? ex.Message;
                await _dialogs.ShowErrorAsync(ErrorText);
                return false;
            }
        }

        /// <summary>
        /// Acts only on a new object that has metadata. It asks the system service, if one is
        /// registered, to cancel the numerator for the object's table name and code. Errors are
        /// swallowed so that discarding the edit still closes.
        /// </summary>
        private void CancelNumeratorIfNew()
        {
            if (Object?.IsNew != true || Object.MetaData is null)
                return;

            try
            {
                KApp.Context.Services.GetService<ISystemService>()?.CancelNumerator(Object.MetaData.TableName, Object.Code);
            }
            catch
            {
                // ignore cancellation errors
            }
        }

        private void UpdateTitle()
        {
            if (Object is null)
            {
                Title = string.Empty;
                CodeText = string.Empty;
                Toolbar?.Refresh();
                return;
            }

            var objectName = string.IsNullOrEmpty(Object.Name)
                ? L.Get("#Dictionary/New")
                : Object.Name;
            // The localized metadata name falls back to ObjectName, then to empty. For example, if
            // Name is empty and the metadata resolves to "Customers", the title becomes the
            // localized new-object text followed by " | Customers".
            var metadataName = L.Text(Object.MetaData?.LocalName) ?? Object.MetaData?.ObjectName ?? string.Empty;
            Title = string.IsNullOrEmpty(metadataName) ? objectName : $"{objectName} | {metadataName}";
            // The invariant culture keeps the code text the same whatever the UI culture is.
            CodeText = Object.Code.ToString(CultureInfo.InvariantCulture);
            // Every object change passes through here, so refreshing the toolbar and re-evaluating
            // the Save commands here keeps CanSave current.
            Toolbar?.Refresh();
            SaveCommand.NotifyCanExecuteChanged();
            SaveAndCloseCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Only the context is refilled here; OnToolbarObjectChanged then syncs the editors and
        /// dynamic properties from it.
        /// </summary>
        private void SetObjectFromToolbar(DictionaryObject obj)
        {
            Object = obj;
            Runtime.SetDictionaryObject(obj, fillContext: true);
        }

        private void OnToolbarObjectChanged()
        {
            UpdateTitle();
            Runtime.SyncAllEditorsFromContext();
            Runtime.ApplyAllDynamicProperties();
        }
    }
}
