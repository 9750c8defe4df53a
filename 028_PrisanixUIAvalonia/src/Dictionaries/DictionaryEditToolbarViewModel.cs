/*
 * Backs the toolbar above a dictionary record card. It reads the current record through a getter
 * delegate on every access, so its Can* flags and commands follow whatever record the host
 * currently holds. Each flag combines the record's state (null, new, read-only mode) with the
 * current user's role rights for that dictionary name. Commands that change the record reload it
 * from the repository, pass it back through the setter delegate and invoke the change callback.
 * They then call Refresh, which re-raises every notification and re-evaluates command
 * availability. The host must also call Refresh after swapping the record, because nothing here
 * observes that change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Prisanix;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.EventLog;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Shell;
using Prisanix.UI.Abstractions;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>
/// ViewModel для верхней панели редактирования записи в просмотрщике/редакторе справочника.
/// </summary>
public partial class DictionaryEditToolbarViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;
    private readonly AvaloniaWindowsManager? _windows;
    private readonly Window? _owner;
    /// <summary>
    /// Called again on each property read, so results are never cached; a null record makes every
    /// Can* flag false.
    /// </summary>
    private readonly Func<DictionaryObject?> _getObject;
    private readonly Action<DictionaryObject> _setObject;
    private readonly bool _readOnly;
    private readonly Action? _onObjectChanged;
    private Control? _visual;

    /// <param name="windows">Вкладка справочника. Если задано — журнал событий открывается на этой
    /// вкладке; иначе показывается сообщение поверх окна-владельца.</param>
    /// <param name="owner">Окно-владелец для диалогов; если не задано, берётся из
    /// <paramref name="dialogs"/> (<see cref="AvaloniaDialogService.Owner"/>).</param>
    public DictionaryEditToolbarViewModel(
        IDialogService dialogs,
        Func<DictionaryObject?> getObject,
        Action<DictionaryObject> setObject,
        bool readOnly,
        Action? onObjectChanged,
        AvaloniaWindowsManager? windows = null,
        Window? owner = null)
    {
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _getObject = getObject ?? throw new ArgumentNullException(nameof(getObject));
        _setObject = setObject ?? throw new ArgumentNullException(nameof(setObject));
        _readOnly = readOnly;
        _onObjectChanged = onObjectChanged;
        _windows = windows;
        // The fallback works only when the service is an AvaloniaDialogService; otherwise _owner
        // stays null and Copy, Delete and ShowAttachments return without doing anything.
        _owner = owner ?? (dialogs as AvaloniaDialogService)?.Owner;
        // PropertyFieldNames is stored rather than computed on access, so it is built here once
        // and rebuilt only by Refresh.
        BuildPropertyFieldNames();
    }

    public string CodeText
    {
        get
        {
            // Formatted with the invariant culture so the shown code does not depend on the UI
            // culture.
            var o = _getObject();
            return o is not null
                ? o.Code.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
        }
    }

    /// <summary>
    /// Only administrators may change a code, and only on a saved record; a missing context or user
    /// yields false.
    /// </summary>
    public bool CanChangeCode =>
        (KApp.Context?.Users?.CurrentUser?.IsAdmin() ?? false)
        && _getObject() is { IsNew: false };

    public bool CanCopy
    {
        get
        {
            var o = _getObject();
            if (o is null || o.IsNew)
                return false;
            // The == true comparison turns a null anywhere in the chain (no context, no user) into
            // false. Unlike CanDelete, read-only mode does not block copying.
            return KApp.Context?.Users?.CurrentUser?.
                       Role.GetDictionariesWhichCanBe(KApp.Context,
                           DictionaryPermission.PermissionType.Create).
                       Contains(o.MetaData.ObjectName) == true;
        }
    }

    public bool CanDelete
    {
        get
        {
            var o = _getObject();
            if (o is null || o.IsNew || _readOnly)
                return false;
            return KApp.Context?.Users?.CurrentUser?.
                       Role.GetDictionariesWhichCanBe(KApp.Context,
                           DictionaryPermission.PermissionType.Delete).
                       Contains(o.MetaData.ObjectName) == true;
        }
    }

    public bool CanShowEventLog => _getObject() is not null;

    public bool CanShowAttachments
    {
        get
        {
            var o = _getObject();
            // New records pass this check and are rejected later inside ShowAttachments with a
            // message.
            if (o is null || _readOnly || o.MetaData?.AttachmentMetadata is null)
                return false;
            return KApp.Context?.Users?.CurrentUser?.
                       Role.GetDictionariesWhichCanBe(KApp.Context,
                           DictionaryPermission.PermissionType.ReadAttachments).
                       Contains(o.MetaData.ObjectName) == true;
        }
    }

    /// <summary>
    /// Кнопка имён свойств (буфер обмена) — только режим разработки и администратор.
    /// </summary>
    public bool ShowPropertiesButton
    {
        get
        {
            if (!Utils.IsDevelop || !(KApp.Context?.Users?.CurrentUser?.IsAdmin() ?? false))
                return false;
            // Reads the list built by the last BuildPropertyFieldNames call, so it can lag the
            // record until Refresh runs.
            return PropertyFieldNames.Count > 0;
        }
    }

    public IReadOnlyList<string> PropertyFieldNames { get; private set; } = [];

    /// <summary>
    /// Якорь визуала карточки для меню имён свойств.
    /// </summary>
    public void SetVisual(Control visual) => _visual = visual;

    public void Refresh()
    {
        BuildPropertyFieldNames();
        OnPropertyChanged(nameof(CodeText));
        OnPropertyChanged(nameof(CanChangeCode));
        OnPropertyChanged(nameof(CanCopy));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(CanShowEventLog));
        OnPropertyChanged(nameof(CanShowAttachments));
        OnPropertyChanged(nameof(ShowPropertiesButton));
        OnPropertyChanged(nameof(PropertyFieldNames));
        // The generated commands keep their last CanExecute result, so without these calls the
        // buttons would stay enabled or disabled as for the previous record.
        ChangeCodeCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        ShowEventLogCommand.NotifyCanExecuteChanged();
        ShowAttachmentsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanChangeCode))]
    private async Task ChangeCode()
    {
        var obj = _getObject();
        // The checks are repeated because the record may have changed since CanExecute was last
        // evaluated.
        if (obj is null || obj.IsNew || !CanChangeCode)
            return;

        var confirm = await _dialogs.ShowAsync(
            L.Get("#Dictionary/ChangeCodeWarning"),
            L.Get("#Warning"),
            UiDialogButtons.YesNo);
        if (confirm != UiDialogResult.Yes) return;

        // The current code is offered as the default. A result of 0 is treated as cancel, so code
        // 0 can never be assigned.
        var input = await _dialogs.EnterDigitAsync(L.Get("#Dictionary/EnterNewCode"), obj.Code, 0);
        var newCode = DataConverter.ToInt32(input);
        if (newCode == 0) return;

        // A clash with a group record, or a clash while the record being changed is a group, is
        // refused outright. Only an element clashing with an element can proceed, after the
        // overwrite confirmation.
        var existing = KApp.Context!.Repository.GetDictionaryItem(obj.MetaData.ObjectName, newCode);
        if (existing is not null)
        {
            if (obj.IsGroup)
            {
                await _dialogs.ShowInfoAsync(L.Get("#Dictionary/CodeAlreadyExistsForGroup"));
                return;
            }

            if (existing.IsGroup)
            {
                await _dialogs.ShowInfoAsync(L.Get("#Dictionary/CodeAlreadyExistsAndItsGroup"));
                return;
            }

            var overwrite = await _dialogs.ShowAsync(
                L.Get("#Dictionary/CodeAlreadyExists"),
                L.Get("#Warning"),
                UiDialogButtons.YesNo);
            if (overwrite != UiDialogResult.Yes)
                return;
        }

        // If the service is not registered, the command ends silently.
        var systemService = KApp.Context.Services.GetService<Prisanix.Services.ISystemService>();
        if (systemService is null) return;

        try
        {
            // The change runs on the thread pool; ConfigureAwait(true) returns to the UI context
            // before the dialogs and _setObject run.
            await Task.Run(() =>
                    systemService.ChangeDictionaryCode(obj.MetaData.ObjectName, obj.Code, newCode))
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when one is present.
            await _dialogs.ShowErrorAsync(ex.InnerException?.Message ?? ex.Message);
            return;
        }

        // The record is re-read by its new code. If nothing is found, the host keeps the old
        // object with the old code.
        var updated = KApp.Context.Repository.GetDictionaryItem(obj.MetaData.ObjectName, newCode);
        if (updated is not null)
            _setObject(updated);

        await _dialogs.ShowInfoAsync(L.Get("#Dictionary/CodeChanged"));
        _onObjectChanged?.Invoke();
        Refresh();
    }

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task Copy()
    {
        var obj = _getObject();
        if (obj is null || !CanCopy || _owner is null) return;

        await AvaloniaDictionaryUtils.CopyAsync(
                _owner,
                obj.MetaData.ObjectName,
                obj.Code,
                _windows is null,
                _windows,
                null,
                _dialogs)
            .ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task Delete()
    {
        var obj = _getObject();
        if (obj is null || !CanDelete || _owner is null) return;

        await AvaloniaDictionaryUtils.DeleteAsync(
            _owner,
            _dialogs,
            obj.MetaData.ObjectName,
            obj.Code).ConfigureAwait(true);

        // The record is re-read by the same code. If it still exists, the host gets the fresh
        // copy; if it is gone, the host keeps the old object.
        var refreshed = KApp.Context!.Repository
            .GetDictionaryItem(obj.MetaData.ObjectName, obj.Code);
        if (refreshed is not null)
            _setObject(refreshed);

        _onObjectChanged?.Invoke();
        Refresh();
    }

    [RelayCommand(CanExecute = nameof(CanShowEventLog))]
    private async Task ShowEventLog()
    {
        var obj = _getObject();
        if (obj?.MetaData is null) return;

        if (_windows is null)
        {
            // Without a tab manager, only an informational message is shown and no log is opened.
            await _dialogs.ShowInfoAsync(L.Get("#Dictionary/List/EventLog"));
            return;
        }

        _windows.Show(new EventLogDocumentViewModel(
            _dialogs,
            obj.Code.ToString(System.Globalization.CultureInfo.InvariantCulture),
            obj.MetaData.TableName));
        // Awaited only because this path has no other await.
        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanShowAttachments))]
    private async Task ShowAttachments()
    {
        var obj = _getObject();
        if (obj is null || !CanShowAttachments || _owner is null) return;

        // CanShowAttachments lets new records through, so this is the point where unsaved records
        // get the "save first" message.
        if (obj.IsNew)
        {
            await _dialogs.ShowInfoAsync(L.Get("#Dictionary/NeedToSaveOwner"));
            return;
        }

        await AttachmentsWindow.ShowAsync(_owner, obj, _readOnly, _dialogs).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task CopyPropertyName(string? fieldName)
    {
        if (string.IsNullOrEmpty(fieldName))
            return;

        // The clipboard comes from the card's top level when SetVisual was called, and from the
        // owner window otherwise. If neither yields a clipboard, the copy is skipped.
        var clipboardTop = _visual is null ? _owner : TopLevel.GetTopLevel(_visual);
        if (clipboardTop?.Clipboard is null)
            return;

        await global::Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(clipboardTop.Clipboard, fieldName)
            .ConfigureAwait(true);
    }

    private void BuildPropertyFieldNames()
    {
        // Uses the same develop-mode and administrator gate as ShowPropertiesButton, so the list
        // is empty whenever the button is hidden.
        if (!Utils.IsDevelop || !(KApp.Context?.Users?.CurrentUser?.IsAdmin() ?? false))
        {
            PropertyFieldNames = [];
            return;
        }

        var obj = _getObject();
        if (obj?.MetaData is null)
        {
            PropertyFieldNames = [];
            return;
        }

        // Non-obsolete field names come first, then service field names. Union keeps first-seen
        // order and drops repeats. Example: Fields [Code, Name (obsolete), Title] and
        // ServiceFields [Code, Deleted] give [Code, Title, Deleted].
        PropertyFieldNames = obj.MetaData.Fields
            .Where(f => !f.IsObsolete)
            .Select(f => f.FieldName)
            .Union(obj.MetaData.ServiceFields.Select(f => f.FieldName))
            .ToArray();
    }
}
