/*
 * Checks the current user's role permissions before each dictionary operation and sends it to a
 * list form, a selection picker or an element edit form in the Avalonia shell. Read access goes
 * through CanReadDictionary, while create, edit and delete rights are checked inline with the same
 * role query against KApp.Context. List paths build a document, wire its host with
 * ConfigureListHost, initialize the list control and show it as an MDI tab or a modal window. New,
 * copy and open paths each produce a DictionaryObject and pass it to ShowFormAsync. ShowFormAsync
 * either switches to an open tab for the same saved item or shows an edit form and completes when
 * that form closes. A new object whose form is closed without being accepted gets its numerator
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Builder.Form;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ServiceForms;
using Prisanix.UI.Avalonia.Shell;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>
/// Dictionary services for the Avalonia shell: permission checks, open by key/code.
/// </summary>
public static class AvaloniaDictionaryUtils
{
    /// <summary>
    /// Membership is an ordinal, case-sensitive match, so "Goods" and "goods" count as different
    /// dictionaries.
    /// </summary>
    public static bool CanReadDictionary(string dictionaryName)
    {
        // The null-conditional chain turns a missing context, user list, user or role into a plain
        // false instead of an exception.
        if (string.IsNullOrEmpty(dictionaryName) || KApp.Context?.Users?.CurrentUser?.Role == null)
            return false;

        return KApp.Context.Users.CurrentUser.Role
            .GetDictionariesWhichCanBe(KApp.Context, DictionaryPermission.PermissionType.Read)
            .Contains(dictionaryName, StringComparer.Ordinal);
    }

    /// <summary>Builds a dictionary list document without showing it (MDI tab or modal).</summary>
    public static DictionaryListDocumentViewModel? CreateDocument(
        string dictionaryName,
        string? formName,
        IDialogService? dialogs = null,
        AvaloniaConsoleViewModel? console = null)
    {
        if (!CanReadDictionary(dictionaryName))
            return null;

        // If FindMetadata returns null, a default list metadata is built for the dictionary so a
        // list can still be opened.
        DictionaryListFormMetadata meta = DictionaryListFormAdapter.FindMetadata(dictionaryName, formName)
                                          ?? DictionaryListFormMetadata.CreateDefault(dictionaryName);
        return DictionaryListFormAdapter.Create(meta, dialogs, console).Document;
    }

    /// <summary>Opens dictionary list as an MDI document or a modal window.</summary>
    public static async Task<DictionaryListDocumentViewModel?> ShowDictionaryListFormAsync(
        AvaloniaWindowsManager windows,
        Window? owner,
        string dictionaryName,
        string? formName,
        bool isModal = false,
        IDialogService? dialogs = null,
        AvaloniaConsoleViewModel? console = null)
    {
        if (windows == null)
            throw new ArgumentNullException(nameof(windows));

        if (!CanReadDictionary(dictionaryName))
            return null;

        DictionaryListDocumentViewModel? document =
            CreateDocument(dictionaryName, formName, dialogs, console);
        if (document == null)
            return null;

        // Host settings are applied before the list control initializes, so they are already in
        // place while it loads.
        ConfigureListHost(document, windows, isModal);

        await document.ListControl.InitializeAsync();

        if (isModal)
        {
            // The owner is checked only after the document has been built and initialized; a null
            // owner in modal mode throws at this point.
            if (owner == null)
                throw new ArgumentNullException(nameof(owner));

            var window = new DictionaryListFormWindow(document);
            document.ListControl.OwnerWindow = window;
            // Focusing is deferred to the Opened event so it runs once the window is showing; the
            // awaited ShowDialog returns only after the window closes.
            window.Opened += (_, _) => TryFocusDictionaryGrid(document);
            await window.ShowDialog(owner);
            return document;
        }

        // In the MDI branch the owner is not used, and the method returns as soon as the tab is
        // shown.
        windows.Show(document);
        TryFocusDictionaryGrid(document);
        return document;
    }

    /// <summary>Modal picker for cross-dictionary lookup fields.</summary>
    public static async Task<DictionaryObject?> SelectDictionaryAsync(
        Window? owner,
        string dictionaryName,
        string? formName = null,
        int startCode = 0,
        int ownerCode = 0,
        IEnumerable<DictionaryListFilterField>? filter = null,
        bool useGrouping = true,
        IDialogService? dialogs = null)
    {
        // Unlike the list-form path, a null owner throws here before any permission check.
        if (owner == null)
            throw new ArgumentNullException(nameof(owner));

        if (string.IsNullOrEmpty(dictionaryName))
            return null;

        if (!CanReadDictionary(dictionaryName))
            return null;

        dialogs ??= new AvaloniaDialogService(owner);

        DictionaryListDocumentViewModel? document =
            CreateDocument(dictionaryName, formName, dialogs);
        if (document == null)
            return null;

        DictionaryListControlViewModel list = document.ListControl;

        // The picker is always hosted modally and is not attached to a windows manager.
        ConfigureListHost(document, null, true);
        list.ForSelect = true;
        // Grouping is used only when the list also shows a tree, e.g. useGrouping true with
        // ShowTree false gives false.
        list.UseGrouping = useGrouping && list.ShowTree;
        // The caller's filter is set first because ApplyOwnerFilter appends its owner condition to
        // whatever CustomFilter already holds.
        list.CustomFilter = filter;
        list.StartCode = startCode;

        ApplyOwnerFilter(dictionaryName, ownerCode, list);

        DictionaryObject? chosen = null;
        list.ItemSelected = items =>
        {
            // Only the first selected item is kept, and a null or empty selection resets the
            // result to null.
            chosen = items?.FirstOrDefault();
            return false;
        };

        var window = new DictionaryListFormWindow(document);
        list.OwnerWindow = window;
        list.RequestClose = () => window.Close();
        int codeToSelect = startCode;
        window.Opened += async (_, _) =>
        {
            // A startCode of 0 or less skips positioning the list on an element.
            if (codeToSelect > 0)
                await list.SetToElementAsync(codeToSelect);
            TryFocusDictionaryGrid(document);
        };

        await list.InitializeAsync();
        await window.ShowDialog(owner);
        // ShowDialog completes when the window closes, so the result is the last selection made
        // before closing, or null if nothing was chosen.
        return chosen;
    }

    public static DictionaryObject? CreateElementWithPermissions(
        string dictName,
        int? parentCode,
        KDataRow? initData = null)
    {
        // Comparing with != true treats any null in the chain as missing Create permission.
        if (KApp.Context?.Users?.CurrentUser?.Role?.GetDictionariesWhichCanBe(
                KApp.Context,
                DictionaryPermission.PermissionType.Create).Contains(dictName, StringComparer.Ordinal) != true
            || KApp.Context?.Repository == null)
        {
            return null;
        }

        DictionaryObject dict = KApp.Context.Repository.CreateDictionaryItem(dictName);

        // Only a positive parentCode sets a parent; null or 0 leaves the new item without one.
        if (parentCode is > 0)
            dict.Parent = KApp.Context.Repository.GetDictionaryItem(dictName, parentCode.Value);

        if (initData != null)
        {
            // Only the fields reported as changed in initData are copied onto the new item.
            foreach (string fieldName in initData.GetChangedFields())
                dict[fieldName].SetValue(initData[fieldName]);
        }

        return dict;
    }

    /// <summary>Opens a new element form — MDI tab by default, modal window when requested.</summary>
    public static Task<int?> NewElementAsync(
        Window? owner,
        string dictName,
        int? parentCode,
        KDataRow? initData = null,
        bool modal = false,
        AvaloniaWindowsManager? windows = null,
        ShellDocumentViewModel? parentDocument = null,
        IDialogService? dialogs = null)
    {
        return NewAsync(owner, isGroup: false, dictName, parentCode, initData, modal, windows, parentDocument, dialogs);
    }

    /// <summary>Opens a new group form — MDI tab by default, modal window when requested.</summary>
    public static Task<int?> NewGroupAsync(
        Window? owner,
        string dictName,
        int? parentCode,
        KDataRow? initData = null,
        bool modal = false,
        AvaloniaWindowsManager? windows = null,
        ShellDocumentViewModel? parentDocument = null,
        IDialogService? dialogs = null)
    {
        return NewAsync(owner, isGroup: true, dictName, parentCode, initData, modal, windows, parentDocument, dialogs);
    }

    /// <summary>
    /// Returns the code of the saved copy, or null when permission is missing, the code is not
    /// positive, the dictionary or source item is not found, or the form yields no object.
    /// </summary>
    public static async Task<int?> CopyAsync(
        Window? owner,
        string dictName,
        int code,
        bool modal = false,
        AvaloniaWindowsManager? windows = null,
        ShellDocumentViewModel? parentDocument = null,
        IDialogService? dialogs = null)
    {
        if (KApp.Context?.Users?.CurrentUser?.Role?.GetDictionariesWhichCanBe(
                KApp.Context,
                DictionaryPermission.PermissionType.Create).Contains(dictName, StringComparer.Ordinal) != true
            || code <= 0
            || KApp.Context?.Repository == null)
        {
            return null;
        }

        DictionaryMetadata? metadata = KApp.Context.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == dictName);
        if (metadata == null)
            return null;

        DictionaryObject source = KApp.Context.Repository.GetDictionaryItem(dictName, code);
        if (source == null)
            return null;

        DictionaryObject copy = KApp.Context.Repository.CreateDictionaryItem(dictName);
        // Every field except the one matching the code field name is copied, so the copy keeps the
        // code it was created with rather than the source's code.
        foreach (Field field in metadata.Fields.Where(f => !f.LikeIs(DictionaryMetadata.CodeFieldName)))
            copy[field.FieldName].SetValue(source[field.FieldName].GetValue());

        DictionaryObject? result = await ShowFormAsync(owner, copy, readOnly: false, modal, windows, parentDocument, dialogs);
        return result?.Code;
    }

    public static async Task OpenAsync(
        Window? owner,
        string dictName,
        int code,
        bool readOnly = false,
        bool modal = false,
        AvaloniaWindowsManager? windows = null,
        ShellDocumentViewModel? parentDocument = null,
        IDialogService? dialogs = null)
    {
        // An owner is required even when the form would open as an MDI tab.
        if (owner == null || string.IsNullOrEmpty(dictName) || code <= 0)
            return;

        if (!CanReadDictionary(dictName) || KApp.Context?.Repository == null)
            return;

        // The null-forgiving access relies on CanReadDictionary having just confirmed that the
        // current role exists. Without Edit permission the form is always read-only; the readOnly
        // argument can only add the restriction.
        bool canEdit = KApp.Context.Users.CurrentUser!.Role
            .GetDictionariesWhichCanBe(KApp.Context, DictionaryPermission.PermissionType.Edit)
            .Contains(dictName, StringComparer.Ordinal);

        DictionaryObject? dict = KApp.Context.Repository.GetDictionaryItem(dictName, code);
        if (dict == null)
            return;

        await ShowFormAsync(owner, dict, readOnly: !canEdit || readOnly, modal, windows, parentDocument, dialogs);
    }

    public static async Task OpenAsync(
        Window? owner,
        DictionaryObject? dict,
        bool readOnly = false,
        bool modal = false,
        AvaloniaWindowsManager? windows = null,
        ShellDocumentViewModel? parentDocument = null,
        IDialogService? dialogs = null)
    {
        if (dict == null)
            return;

        // The passed instance itself is not shown: the item is reloaded by name and code, and
        // every check of the other overload applies, so a non-positive code opens nothing.
        await OpenAsync(owner, dict.MetaData.ObjectName, dict.Code, readOnly, modal, windows, parentDocument, dialogs);
    }

    public static async Task DeleteAsync(
        Window? owner,
        IDialogService? dialogs,
        string dictName,
        int code,
        bool showAskMessage = true)
    {
        // A null context, missing Delete permission, a non-positive code or a missing repository
        // all end the call silently.
        if (KApp.Context == null || KApp.Context.Users?.CurrentUser?.Role?.GetDictionariesWhichCanBe(
                KApp.Context,
                DictionaryPermission.PermissionType.Delete).Contains(dictName, StringComparer.Ordinal) != true
            || code <= 0
            || KApp.Context.Repository == null)
        {
            return;
        }

        DictionaryObject? dict = KApp.Context.Repository.GetDictionaryItem(dictName, code);
        if (dict == null)
            return;

        // The question depends on whether the item is already marked deleted; the same service
        // call is made in both cases.
        string message = dict.IsDeleted
            ? L.Get("#Dictionary/UnmarkForDeleteQuestion")
            : L.Get("#Dictionary/MarkForDeleteQuestion");

        if (showAskMessage)
        {
            // With no dialog service and no owner to build one, no confirmation can be asked, so
            // nothing is deleted while showAskMessage is true.
            dialogs ??= owner != null ? new AvaloniaDialogService(owner) : null;
            if (dialogs == null || !await dialogs.ConfirmAsync(message, L.Get("#Delete")))
                return;
        }

        BaseService? sys = KApp.Context.Services.GetService("SystemService");
        if (sys == null)
            return;

        sys.ToProxy<ISystemService>().DeleteDictionary(dictName, code);
        // A cancelled result is reported only when a dialog service exists; with showAskMessage
        // false and no dialogs, the cancellation stays silent.
        if (sys.LastResult is { Canceled: true } && dialogs != null)
            await dialogs.ShowErrorAsync(sys.LastResult.CancelReason ?? L.Get("#Error"));
    }

    public static async Task<DictionaryObject?> ShowFormAsync(
        Window? owner,
        DictionaryObject obj,
        bool readOnly,
        bool modal = false,
        AvaloniaWindowsManager? windows = null,
        ShellDocumentViewModel? parentDocument = null,
        IDialogService? dialogs = null)
    {
        if (obj == null)
            return null;

        DictionaryFormMetadata? meta = AvaloniaFormRuntime.ResolveDictionaryForm(obj);

        // With modal requested or no windows manager, the form opens as a modal window and needs
        // an owner. Without resolved form metadata, the default edit window is used.
        if (modal || windows == null)
        {
            if (owner == null)
                return null;

            return meta != null
                ? await MetadataDictionaryEditWindow.ShowAsync(owner, obj, meta, readOnly)
                : await DefaultDictionaryEditWindow.ShowAsync(owner, obj, readOnly);
        }

        static bool SameDictionaryItem(DictionaryObject? a, DictionaryObject? b)
        {
            // An open document whose object is still new never matches, so each new element gets
            // its own tab.
            return a is { } x && b is { } y
                   && x.MetaData?.ObjectName == y.MetaData?.ObjectName
                   && x.Code == y.Code
                   && !x.IsNew;
        }

        // Default edit tabs are searched before metadata tabs. On a match the tab is activated and
        // its object is returned at once, without waiting for it to close.
        var defaultExisting = windows.Windows.OfType<DefaultDictionaryEditDocumentViewModel>()
            .FirstOrDefault(d => SameDictionaryItem(d.Object, obj));
        if (defaultExisting != null)
        {
            windows.SwitchTo(defaultExisting);
            return defaultExisting.Object;
        }

        var metadataExisting = windows.Windows.OfType<MetadataDictionaryEditDocumentViewModel>()
            .FirstOrDefault(d => SameDictionaryItem(d.Object, obj));
        if (metadataExisting != null)
        {
            windows.SwitchTo(metadataExisting);
            return metadataExisting.Object;
        }

        dialogs ??= owner != null ? new AvaloniaDialogService(owner) : null;
        if (dialogs == null)
            return null;

        // The returned task completes only when this document closes, so awaiting callers wait for
        // the whole life of the tab.
        var tcs = new TaskCompletionSource<DictionaryObject?>();

        if (meta != null)
        {
            var document = new MetadataDictionaryEditDocumentViewModel(dialogs, obj, meta, readOnly, windows);

            void OnClosed(object? sender, ShellDocumentViewModel closed)
            {
                // DocumentClosed fires for every document, so other documents are ignored and the
                // handler unsubscribes itself after its one relevant call.
                if (closed != document)
                    return;

                windows.DocumentClosed -= OnClosed;
                // A new object closed without acceptance has its reserved number released.
                if (!document.Edit.Accepted && document.Edit.Object?.IsNew == true)
                    TryCancelNumerator(document.Edit.Object);

                tcs.TrySetResult(document.Edit.Accepted ? document.Edit.Object : null);
            }

            // The handler is attached before initialization and removed again if initialization
            // fails, so it does not remain subscribed.
            windows.DocumentClosed += OnClosed;

            // If initialization fails, the tab is never shown, the numerator for obj is cancelled
            // and null is returned.
            if (!await document.InitializeAsync())
            {
                windows.DocumentClosed -= OnClosed;
                TryCancelNumerator(obj);
                return null;
            }

            windows.Show(document, parentDocument);
            return await tcs.Task;
        }

        // The default document has no initialization step and is shown straight away.
        var defaultDocument = new DefaultDictionaryEditDocumentViewModel(dialogs, obj, readOnly, windows);

        void OnDefaultClosed(object? sender, ShellDocumentViewModel closed)
        {
            if (closed != defaultDocument)
                return;

            windows.DocumentClosed -= OnDefaultClosed;
            if (!defaultDocument.Edit.Accepted && defaultDocument.Edit.Object?.IsNew == true)
                TryCancelNumerator(defaultDocument.Edit.Object);

            tcs.TrySetResult(defaultDocument.Edit.Accepted ? defaultDocument.Edit.Object : null);
        }

        windows.DocumentClosed += OnDefaultClosed;
        windows.Show(defaultDocument, parentDocument);
        return await tcs.Task;
    }

    private static void TryCancelNumerator(DictionaryObject? obj)
    {
        // Only new objects with metadata have a numerator to cancel, identified by table name and
        // code.
        if (obj?.IsNew != true || obj.MetaData == null)
            return;

        try
        {
            // Any exception from the service lookup or the cancellation is swallowed, so a failed
            // cleanup never reaches the caller.
            KApp.Context?.Services?.GetService<ISystemService>()
                ?.CancelNumerator(obj.MetaData.TableName, obj.Code);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    private static async Task<int?> NewAsync(
        Window? owner,
        bool isGroup,
        string dictName,
        int? parentCode,
        KDataRow? initData,
        bool modal,
        AvaloniaWindowsManager? windows,
        ShellDocumentViewModel? parentDocument,
        IDialogService? dialogs)
    {
        // Returns null without showing anything when Create permission or the repository is
        // missing.
        DictionaryObject? dict = CreateElementWithPermissions(dictName, parentCode, initData);
        if (dict == null)
            return null;

        // The group flag is set after the parent and init data have been applied.
        dict.IsGroup = isGroup;

        DictionaryObject? saved = await ShowFormAsync(owner, dict, readOnly: false, modal, windows, parentDocument, dialogs);
        return saved?.Code;
    }

    internal static void ConfigureListHost(
        DictionaryListDocumentViewModel document,
        AvaloniaWindowsManager? windows,
        bool isModal)
    {
        // A null document or list control leaves everything untouched; a missing host runtime
        // leaves only the list properties set.
        DictionaryListControlViewModel? list = document?.ListControl;
        if (list == null)
            return;

        list.HostIsModal = isModal;
        list.WindowsManager = windows;
        list.HostDocument = document;

        AvaloniaFormRuntime? runtime = list.HostRuntime;
        if (runtime == null)
            return;

        runtime.WindowsManager = windows;
        list.EnsureHostRuntimeDialogs(runtime);
        // Forms that the list asks to open go to the registered UI builder when one exists, using
        // the dialog owner, and otherwise to AvaloniaMetadataFormUtils with the captured windows
        // manager, which may be null.
        runtime.ShowFormAsync = async (formType, formName, init, isModalForm) =>
        {
            // Dialogs are ensured again on every call because the delegate may run long after the
            // host was configured.
            list.EnsureHostRuntimeDialogs(runtime);
            if (UiServices.IsRegistered)
            {
                IUiBuilder builder = UiServices.Current.Builder;
                if (builder != null)
                {
                    builder.ShowForm(formType, formName, init, runtime.Dialogs?.Owner, isModalForm);
                    return;
                }
            }

            // ConfigureAwait(true) keeps the continuation on the captured UI context.
            await AvaloniaMetadataFormUtils.ShowFormAsync(
                    windows,
                    runtime.Dialogs,
                    formType,
                    formName,
                    init,
                    isModalForm,
                    runtime.Console)
                .ConfigureAwait(true);
        };
    }

    private static void ApplyOwnerFilter(string dictionaryName, int ownerCode, DictionaryListControlViewModel list)
    {
        // A non-positive owner code, or a dictionary without an owner field, adds no filter.
        if (ownerCode <= 0 || list == null)
            return;

        DictionaryMetadata? meta = KApp.Context?.Metadata?.Dictionaries
            .FirstOrDefault(m => m.ObjectName == dictionaryName);
        var field = meta?.Fields?.FirstOrDefault(f => f.LikeIs(DictionaryMetadata.OwnerFieldName));
        if (field == null)
            return;

        var filter = new DictionaryListFilterField
        {
            FieldName = DictionaryMetadata.OwnerFieldName,
            Operation = WhereOperation.Equal,
            Value = ownerCode
        };

        // The owner condition is appended without discarding existing conditions. For example, a
        // caller filter of two fields plus ownerCode 15 gives three conditions, the last being the
        // owner field equal to 15.
        list.CustomFilter = list.CustomFilter == null
            ? new[] { filter }
            : list.CustomFilter.Concat(new[] { filter }).ToArray();
    }

    private static void TryFocusDictionaryGrid(DictionaryListDocumentViewModel document)
    {
        if (document?.View is not DictionaryListView view)
            return;

        // The control placed directly as the view's content is preferred; otherwise only the first
        // nested list control found in the visual tree receives focus.
        if (view.Content is DictionaryListControlView control)
        {
            control.FocusGridPreferredColumn();
            return;
        }

        foreach (DictionaryListControlView nested in view.GetVisualDescendants().OfType<DictionaryListControlView>())
        {
            nested.FocusGridPreferredColumn();
            break;
        }
    }
}
