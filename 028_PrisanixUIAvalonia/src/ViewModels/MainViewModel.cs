/*
 * Acts as the main window's view model, linking the ribbon, the document window manager and the
 * console, and turning menu and link targets into open documents. Every ribbon command and every
 * navigated link reaches OpenTargetAsync, which tests the target string against the
 * AvaloniaMenuExecutor checks in a fixed order and opens a document, a picker, a form or, when
 * nothing matches, a stub document. All methods read and change the shared Prisanix.KApp.Context
 * (users, metadata, services, locks). Changing user closes the open windows, shows login, locks
 * the new user and then rebuilds the ribbon and runs the startup wizards again. OnClosed saves the
 * ribbon state, stops the scanner, closes windows, releases the user lock and disposes the
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Prisanix.Users;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.Metadata;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Journals;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Modules;
using Prisanix.UI.Avalonia.Options;
using Prisanix.UI.Avalonia.OrgStruct;
using Prisanix.UI.Avalonia.Roles;
using Prisanix.UI.Avalonia.Users;
using Prisanix.UI.Avalonia.ServiceForms;
using Prisanix.UI.Avalonia.Ribbon;
using Prisanix.UI.Avalonia.Shell;
using Prisanix.UI.Avalonia.Wizards;
using Prisanix.UI.Abstractions.Settings;
using Prisanix.Metadata;
using Prisanix.UI.Avalonia.EventLog;
using Prisanix.UI.Avalonia.Constants;
using Prisanix.UI.Avalonia.Forms;
using Prisanix.Services;
using Prisanix.UI.Avalonia.Devices;
using Prisanix.UI.Avalonia.Documents;
using Prisanix.UI.Avalonia.Services;

namespace Prisanix.UI.Avalonia.ViewModels;

/// <summary>Корень приложения: окна документов, консоль, лента.</summary>
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Dialog service behind every prompt and error box; its Owner is the parent window for modal
    /// dialogs and forms. The constructor rejects null.
    /// </summary>
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Configuration name shown in the window title and the subtitle; when null or empty, both
    /// leave it out.
    /// </summary>
    private readonly string _configName;
    /// <summary>
    /// Guard against running ChangeUserAsync twice, for example when a ribbon request arrives while
    /// the login dialog is open. Set inside the method and cleared in its finally block.
    /// </summary>
    private bool _changeUserBusy;

    /// <summary>
    /// Generated observable properties; RefreshChrome is the only place that assigns them.
    /// </summary>
    [ObservableProperty] private string _windowTitle;
    [ObservableProperty] private string _userSubtitle;

    /// <summary>
    /// Builds the ribbon and window manager and subscribes to ribbon events. It then aligns the
    /// ribbon menus with the current layout and theme and routes global link navigation into this
    /// instance.
    /// </summary>
    public MainViewModel(IDialogService dialogs, string configName)
    {
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _configName = configName;
        // Runs before the other components exist because it needs only the context user and
        // _configName.
        RefreshChrome();

        Windows = new AvaloniaWindowsManager();
        Console = new AvaloniaConsoleViewModel();
        Ribbon = new RibbonViewModel();
        Ribbon.MenuItemExecuted += OnRibbonMenuItemExecuted;
        Ribbon.ExitRequested += (_, __) => ExitRequested?.Invoke(this, EventArgs.Empty);
        // The async lambda awaits ChangeUserAsync, which catches its own exceptions and shows
        // them.
        Ribbon.ChangeUserRequested += async (_, __) => await ChangeUserAsync();
        // Toggles the windows orientation first, then updates the ribbon's layout menu from the
        // new IsHorizontal value so the menu state matches the real layout.
        Ribbon.WindowManagerLayoutToggleRequested += (_, __) =>
        {
            Windows.ToggleOrientation();
            Ribbon.SyncWindowManagerLayoutMenu(Windows.IsHorizontal);
        };
        Ribbon.AboutRequested += (_, __) => AboutRequested?.Invoke(this, EventArgs.Empty);
        // Same Rebuild-then-sync sequence that ChangeUserAsync repeats after a user switch.
        Ribbon.Rebuild();
        Ribbon.SyncWindowManagerLayoutMenu(Windows.IsHorizontal);
        Ribbon.SyncThemeMenu();
        // Links opened anywhere through AvaloniaLinkHelper now take the same routing as ribbon
        // items, with a null title that falls back to the target text.
        AvaloniaLinkHelper.NavigateAsync = OpenTargetAsync;
    }

    public RibbonViewModel Ribbon { get; }

    public AvaloniaWindowsManager Windows { get; }

    public AvaloniaConsoleViewModel Console { get; }

    public event EventHandler ExitRequested;
    public event EventHandler AboutRequested;

    /// <summary>
    /// Shows, one after another, each wizard that the wizard service reports as actual and that has
    /// metadata. Returns without doing anything when services, wizard metadata or the id list is
    /// missing or empty. Ids with no matching metadata are skipped. Any exception stops the
    /// remaining wizards and goes to the console and an error dialog.
    /// </summary>
    public async Task RunStartupWizardsAsync(Window owner)
    {
        try
        {
            if (Prisanix.KApp.Context?.Services == null || Prisanix.KApp.Context.Metadata?.Wizards == null)
            {
                return;
            }

            // Null when the service is not registered; the next check handles that the same way as
            // an empty list.
            var wizardIds = Prisanix.KApp.Context.Services.GetService<IWizardService>()?.GetActualWizards();
            if (wizardIds == null || wizardIds.Length == 0)
            {
                return;
            }

            foreach (var wizardId in wizardIds)
            {
                var metadata = Prisanix.KApp.Context.Metadata.Wizards.FirstOrDefault(w => w.Id == wizardId);
                if (metadata == null)
                {
                    continue;
                }

                // Each wizard is awaited before the next opens. ConfigureAwait(true) keeps the
                // continuation on the UI thread, where the next window is created.
                await WizardWindow.ShowWizardAsync(owner, metadata, _dialogs, Windows, Console).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            Console.WriteError(ex.Message, ex.ToString());
            await _dialogs.ShowErrorAsync(ex.Message).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// The RelayCommand attribute generates a bindable command for this method.
    /// </summary>
    [RelayCommand]
    private async Task ChangeUserAsync()
    {
        // Does nothing while a switch is already running or when nobody is logged in, because the
        // old user's code is needed later.
        if (_changeUserBusy || Prisanix.KApp.Context?.Users?.CurrentUser == null)
        {
            return;
        }

        _changeUserBusy = true;
        try
        {
            if (Windows.HasWindows)
            {
                // If the user declines to close all documents, the switch is cancelled.
                if (!await _dialogs.ConfirmAsync(L.Get("#Utils/CloseAllBeforeChangeUser")).ConfigureAwait(true))
                {
                    return;
                }

                await Windows.CloseAll().ConfigureAwait(true);
                // CloseAll can leave windows open, for example when a document refuses to close.
                // The switch is then abandoned rather than run with documents still open.
                if (Windows.HasWindows)
                {
                    return;
                }
            }

            // Read before login because the login window replaces CurrentUser.
            var oldUserCode = Prisanix.KApp.Context.Users.CurrentUser.Code;
            var owner = _dialogs.Owner;
            if (owner == null)
            {
                return;
            }

            // Ordinary login, with both forElevation and lockSession off.
            var login = new Forms.LoginWindow(forElevation: false, lockSession: false);
            var loginResult = await login.ShowDialog<bool>(owner).ConfigureAwait(true);
            if (!loginResult)
            {
                return;
            }

            // After a successful login the current user is already the new one. Its code is saved
            // and the old user is restored, so a failed lock below leaves the old user in place.
            var userCode = Prisanix.KApp.Context.Users.CurrentUser.Code;
            Prisanix.KApp.Context.Users.SetCurrentUser(oldUserCode);
            // Only when the new user's lock succeeds does the switch go on. Otherwise the method
            // returns with the old user still current.
            if (!await Services.UserAuthentication.TryLockUserAsync(owner, userCode, true).ConfigureAwait(true))
            {
                return;
            }

            Prisanix.KApp.Context.Users.SetCurrentUser(userCode);
            // The old user's locks are cleared only after the new user is installed, passing 0 as
            // the second argument.
            Prisanix.KApp.Context.Lock.ClearLocks(oldUserCode, 0);
            // Title, ribbon contents and menu state are rebuilt for the new user, and that user's
            // startup wizards then run.
            RefreshChrome();
            Ribbon.Rebuild();
            Ribbon.SyncWindowManagerLayoutMenu(Windows.IsHorizontal);
            Ribbon.SyncThemeMenu();
            await RunStartupWizardsAsync(owner).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Console.WriteError(ex.Message, ex.ToString());
            await _dialogs.ShowErrorAsync(ex.Message).ConfigureAwait(true);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so a later change of user is
            // not blocked.
            _changeUserBusy = false;
        }
    }

    /// <summary>
    /// Example: with config "Main" and user "Ivanov", the title is "Prisanix — Main". The subtitle
    /// is the current-user label plus "Ivanov", a line break, then the connection label plus
    /// "Main". With no user the name shows as "—".
    /// </summary>
    private void RefreshChrome()
    {
        var userName = Prisanix.KApp.Context?.Users?.CurrentUser?.Name ?? "—";
        WindowTitle = string.IsNullOrEmpty(_configName) ? "Prisanix" : "Prisanix — " + _configName;
        UserSubtitle = L.Get("#About/CurrentUser") + userName
                     + (string.IsNullOrEmpty(_configName) ? string.Empty : "\n" + L.Get("#About/Connection") + _configName);
    }

    /// <summary>
    /// Ribbon item handler: the localized item name becomes the document title, and
    /// AvaloniaMenuExecutor.Describe turns the item into a target string for the shared router.
    /// </summary>
    private async void OnRibbonMenuItemExecuted(object sender, InterfaceMenuItem item)
    {
        var title = L.Text(item?.Name);
        var target = AvaloniaMenuExecutor.Describe(item);
        await OpenTargetAsync(target, title).ConfigureAwait(true);
    }

    /// <summary>
    /// Single-argument form that matches AvaloniaLinkHelper.NavigateAsync.
    /// </summary>
    private Task OpenTargetAsync(string target) => OpenTargetAsync(target, null);

    /// <summary>
    /// Checks run in order and the first match wins. External links come first, then the admin
    /// pages, then the list-level pickers before their parsed variants, so IsDictionaries is tested
    /// before TryParseDictionaryList and the processing and report lists before TryParseProcessing
    /// and TryParseReport.
    /// </summary>
    private async Task OpenTargetAsync(string target, string title)
    {
        // With no title, as for links, the raw target string serves as the title.
        title ??= target;

        if (AvaloniaLinkHelper.TryProcessExternalLink(target, _dialogs))
        {
            return;
        }

        if (AvaloniaMenuExecutor.IsUsersList(target))
        {
            await OpenUsersListAsync(title);
            return;
        }

        if (AvaloniaMenuExecutor.IsModulesManager(target))
        {
            await OpenModulesManagerAsync(title);
            return;
        }

        if (AvaloniaMenuExecutor.IsOptionsAndService(target))
        {
            await OpenOptionsAndServiceAsync(title);
            return;
        }

        if (AvaloniaMenuExecutor.IsOrgStruct(target))
        {
            await OpenOrgStructAsync(title);
            return;
        }

        if (AvaloniaMenuExecutor.IsRolesAndInterfaces(target))
        {
            await OpenRolesAndInterfacesAsync(title);
            return;
        }

        if (AvaloniaMenuExecutor.IsConstants(target))
        {
            // The constants editor is a modal window, so the title is not used.
            await OpenConstantsAsync();
            return;
        }

        if (AvaloniaMenuExecutor.IsEventLog(target))
        {
            OpenEventLog(title);
            return;
        }

        if (AvaloniaMenuExecutor.IsDictionaries(target))
        {
            await OpenDictionariesPickerAsync();
            return;
        }

        if (AvaloniaMenuExecutor.TryParseDictionaryList(target, out var dictionaryName, out var formName))
        {
            await OpenDictionaryListAsync(dictionaryName, formName);
            return;
        }

        if (AvaloniaMenuExecutor.IsJournalList(target))
        {
            await OpenJournalsPickerAsync();
            return;
        }

        if (AvaloniaMenuExecutor.TryParseJournal(target, out var journalFormName))
        {
            await OpenJournalAsync(journalFormName);
            return;
        }

        if (AvaloniaMenuExecutor.IsProcessingList(target))
        {
            await OpenProcessingPickerAsync();
            return;
        }

        if (AvaloniaMenuExecutor.IsReportList(target))
        {
            await OpenReportPickerAsync();
            return;
        }

        if (AvaloniaMenuExecutor.TryParseProcessing(target, out var processingFormName))
        {
            await OpenServiceFormAsync(processingFormName);
            return;
        }

        if (AvaloniaMenuExecutor.TryParseReport(target, out var reportFormName))
        {
            await OpenReportFormAsync(reportFormName);
            return;
        }

        if (AvaloniaMenuExecutor.TryParseDocumentNew(target, out var newDocFormName))
        {
            // Creates a new document of the parsed form. The next branch opens an existing
            // document by its parsed code.
            await AvaloniaDocumentUtils.EnterAsync(newDocFormName, Windows, _dialogs, Console);
            return;
        }

        if (AvaloniaMenuExecutor.TryParseDocumentOpen(target, out var openDocCode))
        {
            await AvaloniaDocumentUtils.OpenAsync(openDocCode, Windows, _dialogs, Console);
            return;
        }

        // Fallback for any unrecognised target: a placeholder document that shows the title and
        // the raw target.
        var stub = new StubDocumentViewModel(title, target);
        Windows.Show(stub);
    }

    /// <summary>
    /// Lists the dictionary list forms whose dictionary the current role may read and which exist
    /// in the dictionary metadata, sorted by form name. A dictionary with several list forms gets
    /// one row per form. Returns quietly when metadata or the user's role is missing.
    /// </summary>
    private async Task OpenDictionariesPickerAsync()
    {
        if (Prisanix.KApp.Context?.Metadata == null || Prisanix.KApp.Context.Users?.CurrentUser?.Role == null)
        {
            return;
        }

        // Built once as a list, then checked with Contains for each form in the loop.
        var dictionaryNames = Prisanix.KApp.Context.Users.CurrentUser.Role
            .GetDictionariesWhichCanBe(Prisanix.KApp.Context, DictionaryPermission.PermissionType.Read)
            .ToList();

        var rows = new List<DictionaryListPickerRow>();
        foreach (var form in Prisanix.KApp.Context.Metadata.Forms
                     .OfType<DictionaryListFormMetadata>()
                     .OrderBy(f => f.Name))
        {
            if (!dictionaryNames.Contains(form.DictionaryName))
            {
                continue;
            }

            var dict = Prisanix.KApp.Context.Metadata.Dictionaries
                .FirstOrDefault(d => d.ObjectName == form.DictionaryName);
            if (dict == null)
            {
                continue;
            }

            // Uses the localized dictionary name, or ObjectName when localization returns null.
            var dictTitle = L.Text(dict.LocalName) ?? dict.ObjectName;
            // A form whose title equals the dictionary's object name has no title of its own, so
            // the row shows the dictionary title in that column instead.
            var formTitle = form.GetFormTitle() == dict.ObjectName ? dictTitle : L.Text(form.GetFormTitle());
            rows.Add(new DictionaryListPickerRow
            {
                ObjectName = dict.ObjectName,
                DictTitle = dictTitle,
                Form = formTitle,
                FormName = form.Name
            });
        }

        if (rows.Count == 0)
        {
            await _dialogs.ShowInfoAsync(L.Get("#Avalonia/DictionaryList/NoReadableDictionaries"));
            return;
        }

        var columns = new[]
        {
            new SelectFromTableColumn(nameof(DictionaryListPickerRow.DictTitle), L.Get("#Dictionary"), 260),
            new SelectFromTableColumn(nameof(DictionaryListPickerRow.Form), L.Get("#Form"), 260)
        };

        // Returns the chosen row index. Anything outside 0..Count-1, such as a negative result, is
        // treated as no choice.
        var selected = await _dialogs.SelectFromTableAsync(L.Get("#Dictionaries"), columns, rows.Cast<object>().ToList());
        if (selected < 0 || selected >= rows.Count)
        {
            return;
        }

        var chosen = rows[selected];
        // The selection goes through OpenDictionaryListAsync, which checks read access again
        // before opening.
        await OpenDictionaryListAsync(chosen.ObjectName, chosen.FormName);
    }

    /// <summary>
    /// Opens the list form for one dictionary after a read-access check. Callers in this class
    /// never pass isModal, so the form opens as a non-modal document.
    /// </summary>
    private async Task OpenDictionaryListAsync(string dictionaryName, string formName, bool isModal = false)
    {
        if (!AvaloniaDictionaryUtils.CanReadDictionary(dictionaryName))
        {
            await _dialogs.ShowErrorAsync(L.Get("#Avalonia/DictionaryList/NoAccess"));
            return;
        }

        try
        {
            var document = await AvaloniaDictionaryUtils.ShowDictionaryListFormAsync(
                Windows,
                _dialogs.Owner,
                dictionaryName,
                formName,
                isModal,
                _dialogs,
                Console);

            // A null document means the form could not be resolved, and the user gets the
            // form-not-found message with the dictionary name.
            if (document == null)
            {
                await _dialogs.ShowErrorAsync(L.Format("#Avalonia/DictionaryList/FormNotFound", dictionaryName));
            }
        }
        catch (Exception ex)
        {
            // Shows the inner exception's message when there is one, because the outer exception
            // can be a wrapper; the full exception text goes to the console.
            var msg = ex.InnerException?.Message ?? ex.Message;
            Console.WriteError(msg, ex.ToString());
            await _dialogs.ShowErrorAsync(msg);
        }
    }

    /// <summary>
    /// Journal picker: keeps the journal forms that pass CanReadJournal and sorts them by localized
    /// title, or by form name when localization returns null. The row shows that same text.
    /// </summary>
    private async Task OpenJournalsPickerAsync()
    {
        if (Prisanix.KApp.Context?.Metadata?.Forms == null)
        {
            return;
        }

        var rows = Prisanix.KApp.Context.Metadata.Forms
            .OfType<JournalFormMetadata>()
            .Where(AvaloniaJournalUtils.CanReadJournal)
            .OrderBy(f => L.Text(f.GetFormTitle()) ?? f.Name)
            .Select(f => new JournalPickerRow
            {
                FormName = f.Name,
                Title = L.Text(f.GetFormTitle()) ?? f.Name
            })
            .ToList();

        if (rows.Count == 0)
        {
            // With no readable journals, an info box shows only the localized journals caption.
            await _dialogs.ShowInfoAsync(L.Get("#Journals"));
            return;
        }

        var columns = new[]
        {
            new SelectFromTableColumn(nameof(JournalPickerRow.Title), L.Get("#Form"), 360)
        };

        var selected = await _dialogs.SelectFromTableAsync(
            L.Get("#Journals"),
            columns,
            rows.Cast<object>().ToList());

        if (selected < 0 || selected >= rows.Count)
        {
            return;
        }

        await OpenJournalAsync(rows[selected].FormName);
    }

    /// <summary>
    /// Same flow as the dictionary opener, without an access pre-check. It reuses the
    /// dictionary-list form-not-found message with the journal form name.
    /// </summary>
    private async Task OpenJournalAsync(string formName, bool isModal = false)
    {
        try
        {
            var document = await AvaloniaJournalUtils.ShowJournalFormAsync(
                Windows,
                _dialogs.Owner,
                formName,
                isModal,
                _dialogs,
                Console);

            if (document == null)
            {
                await _dialogs.ShowErrorAsync(L.Format("#Avalonia/DictionaryList/FormNotFound", formName));
            }
        }
        catch (Exception ex)
        {
            var msg = ex.InnerException?.Message ?? ex.Message;
            Console.WriteError(msg, ex.ToString());
            await _dialogs.ShowErrorAsync(msg);
        }
    }

    /// <summary>
    /// Processing picker: lists the service forms not flagged NotForMenu, sorted by localized
    /// title, and opens the chosen one as a service form.
    /// </summary>
    private async Task OpenProcessingPickerAsync()
    {
        if (Prisanix.KApp.Context?.Metadata?.Forms == null)
        {
            return;
        }

        var rows = Prisanix.KApp.Context.Metadata.Forms
            .OfType<ServiceFormMetadata>()
            .Where(f => !f.NotForMenu)
            .OrderBy(f => L.Text(f.GetFormTitle()) ?? f.Name)
            .Select(f => new FormPickerRow
            {
                FormName = f.Name,
                Title = L.Text(f.GetFormTitle()) ?? f.Name
            })
            .ToList();

        if (rows.Count == 0)
        {
            await _dialogs.ShowInfoAsync(L.Get("#Processings"));
            return;
        }

        var columns = new[]
        {
            new SelectFromTableColumn(nameof(FormPickerRow.Title), L.Get("#Form"), 360)
        };

        var selected = await _dialogs.SelectFromTableAsync(
            L.Get("#Processings"),
            columns,
            rows.Cast<object>().ToList());

        if (selected < 0 || selected >= rows.Count)
        {
            return;
        }

        await OpenServiceFormAsync(rows[selected].FormName);
    }

    /// <summary>
    /// Report picker, built the same way as the processing picker but over report forms.
    /// </summary>
    private async Task OpenReportPickerAsync()
    {
        if (Prisanix.KApp.Context?.Metadata?.Forms == null)
        {
            return;
        }

        var rows = Prisanix.KApp.Context.Metadata.Forms
            .OfType<ReportFormMetadata>()
            .Where(f => !f.NotForMenu)
            .OrderBy(f => L.Text(f.GetFormTitle()) ?? f.Name)
            .Select(f => new FormPickerRow
            {
                FormName = f.Name,
                Title = L.Text(f.GetFormTitle()) ?? f.Name
            })
            .ToList();

        if (rows.Count == 0)
        {
            await _dialogs.ShowInfoAsync(L.Get("#Reports"));
            return;
        }

        var columns = new[]
        {
            new SelectFromTableColumn(nameof(FormPickerRow.Title), L.Get("#Form"), 360)
        };

        var selected = await _dialogs.SelectFromTableAsync(
            L.Get("#Reports"),
            columns,
            rows.Cast<object>().ToList());

        if (selected < 0 || selected >= rows.Count)
        {
            return;
        }

        await OpenReportFormAsync(rows[selected].FormName);
    }

    /// <summary>
    /// Opens a service form as a non-modal document, passing null and false as the two positional
    /// arguments between the form name and the dialog service.
    /// </summary>
    private async Task OpenServiceFormAsync(string formName)
    {
        try
        {
            var document = await AvaloniaMetadataFormUtils.ShowServiceFormAsync(
                Windows,
                _dialogs.Owner,
                formName,
                null,
                false,
                _dialogs,
                Console);

            if (document == null)
            {
                await _dialogs.ShowErrorAsync(L.Format("#Avalonia/DictionaryList/FormNotFound", formName));
            }
        }
        catch (Exception ex)
        {
            var msg = ex.InnerException?.Message ?? ex.Message;
            Console.WriteError(msg, ex.ToString());
            await _dialogs.ShowErrorAsync(msg);
        }
    }

    private async Task OpenReportFormAsync(string formName)
    {
        try
        {
            var document = await AvaloniaMetadataFormUtils.ShowReportFormAsync(
                Windows,
                _dialogs.Owner,
                formName,
                null,
                false,
                _dialogs,
                Console);

            if (document == null)
            {
                await _dialogs.ShowErrorAsync(L.Format("#Avalonia/DictionaryList/FormNotFound", formName));
            }
        }
        catch (Exception ex)
        {
            var msg = ex.InnerException?.Message ?? ex.Message;
            Console.WriteError(msg, ex.ToString());
            await _dialogs.ShowErrorAsync(msg);
        }
    }

    /// <summary>
    /// The constants editor needs an owner window. Without one it returns silently, and it does not
    /// involve the window manager.
    /// </summary>
    private async Task OpenConstantsAsync()
    {
        try
        {
            var owner = _dialogs.Owner;
            if (owner == null)
            {
                return;
            }

            await ConstantsEditWindow.ShowAsync(owner);
        }
        catch (Exception ex)
        {
            var msg = ex.InnerException?.Message ?? ex.Message;
            Console.WriteError(msg, ex.ToString());
            await _dialogs.ShowErrorAsync(msg);
        }
    }

    /// <summary>
    /// Admin-only page: non-admins get an error dialog plus a console warning. The users list is
    /// kept as a single instance, so an existing one is refreshed and brought forward instead of a
    /// second one being created.
    /// </summary>
    private async Task OpenUsersListAsync(string title)
    {
        if (Prisanix.KApp.Context?.Users?.CurrentUser?.IsAdmin() != true)
        {
            await _dialogs.ShowErrorAsync(L.Get("#ForAdminFunction"));
            Console.WriteWarning(L.Get("#ForAdminFunction"));
            return;
        }

        var existing = Windows.Windows.OfType<UsersListDocumentViewModel>().FirstOrDefault();
        if (existing != null)
        {
            existing.RefreshUsers();
            Windows.SwitchTo(existing);
            return;
        }

        var document = new UsersListDocumentViewModel(_dialogs);
        if (!string.IsNullOrEmpty(title))
        {
            document.Title = title;
        }

        Windows.Show(document);
    }

    /// <summary>
    /// Same single-instance admin pattern; an existing manager is refreshed asynchronously before
    /// the switch.
    /// </summary>
    private async Task OpenModulesManagerAsync(string title)
    {
        if (Prisanix.KApp.Context?.Users?.CurrentUser?.IsAdmin() != true)
        {
            await _dialogs.ShowErrorAsync(L.Get("#ForAdminFunction"));
            Console.WriteWarning(L.Get("#ForAdminFunction"));
            return;
        }

        var existing = Windows.Windows.OfType<ModulesManagerDocumentViewModel>().FirstOrDefault();
        if (existing != null)
        {
            await existing.RefreshAsync().ConfigureAwait(true);
            Windows.SwitchTo(existing);
            return;
        }

        var document = new ModulesManagerDocumentViewModel(_dialogs);
        if (!string.IsNullOrEmpty(title))
        {
            document.Title = title;
        }

        Windows.Show(document);
    }

    /// <summary>
    /// Same single-instance admin pattern, but an existing page is only brought forward without
    /// refresh. This document also receives the window manager.
    /// </summary>
    private async Task OpenOptionsAndServiceAsync(string title)
    {
        if (Prisanix.KApp.Context?.Users?.CurrentUser?.IsAdmin() != true)
        {
            await _dialogs.ShowErrorAsync(L.Get("#ForAdminFunction"));
            Console.WriteWarning(L.Get("#ForAdminFunction"));
            return;
        }

        var existing = Windows.Windows.OfType<OptionsAndServiceDocumentViewModel>().FirstOrDefault();
        if (existing != null)
        {
            Windows.SwitchTo(existing);
            return;
        }

        var document = new OptionsAndServiceDocumentViewModel(_dialogs, Windows);
        if (!string.IsNullOrEmpty(title))
        {
            document.Title = title;
        }

        Windows.Show(document);
    }

    /// <summary>
    /// Same pattern; an existing org-structure page is initialized again before the switch.
    /// </summary>
    private async Task OpenOrgStructAsync(string title)
    {
        if (Prisanix.KApp.Context?.Users?.CurrentUser?.IsAdmin() != true)
        {
            await _dialogs.ShowErrorAsync(L.Get("#ForAdminFunction"));
            Console.WriteWarning(L.Get("#ForAdminFunction"));
            return;
        }

        var existing = Windows.Windows.OfType<OrgStructDocumentViewModel>().FirstOrDefault();
        if (existing != null)
        {
            existing.Initialize();
            Windows.SwitchTo(existing);
            return;
        }

        var document = new OrgStructDocumentViewModel(_dialogs);
        if (!string.IsNullOrEmpty(title))
        {
            document.Title = title;
        }

        Windows.Show(document);
    }

    /// <summary>
    /// Same pattern for roles and interfaces, with the existing page initialized again.
    /// </summary>
    private async Task OpenRolesAndInterfacesAsync(string title)
    {
        if (Prisanix.KApp.Context?.Users?.CurrentUser?.IsAdmin() != true)
        {
            await _dialogs.ShowErrorAsync(L.Get("#ForAdminFunction"));
            Console.WriteWarning(L.Get("#ForAdminFunction"));
            return;
        }

        var existing = Windows.Windows.OfType<RolesAndInterfacesDocumentViewModel>().FirstOrDefault();
        if (existing != null)
        {
            existing.Initialize();
            Windows.SwitchTo(existing);
            return;
        }

        var document = new RolesAndInterfacesDocumentViewModel(_dialogs);
        if (!string.IsNullOrEmpty(title))
        {
            document.Title = title;
        }

        Windows.Show(document);
    }

    /// <summary>
    /// Reuses an open event log only for an unfiltered request. A request filtered by object code
    /// or table always opens a new document. The call in OpenTargetAsync passes only a title, so it
    /// takes the reuse path when a log is open.
    /// </summary>
    private void OpenEventLog(string title, string objectCode = null, string objectTable = null)
    {
        var existing = Windows.Windows.OfType<EventLogDocumentViewModel>().FirstOrDefault();
        if (existing != null && objectCode == null && objectTable == null)
        {
            Windows.SwitchTo(existing);
            return;
        }

        var document = new EventLogDocumentViewModel(_dialogs, objectCode, objectTable);
        if (!string.IsNullOrEmpty(title))
        {
            document.Title = title;
        }

        Windows.Show(document);
    }

    /// <summary>Подтверждение закрытия приложения (диалог владельца).</summary>
    public Task<bool> ConfirmCloseAsync() =>
        _dialogs.ConfirmAsync(L.Get("#Utils/EndOfWorkQuestion"), L.Get("#Utils/EndOfWork"));

    /// <summary>Сохранение состояния перед закрытием главного окна.</summary>
    public async void OnClosed()
    {
        // The minimized state is saved only while the ribbon is visible.
        if (Ribbon.IsVisible)
        {
            LocalUserParameter.Instance.RibbonMinimized = Ribbon.IsMinimized;
            LocalUserParameter.Instance.Save();
        }

        // The scanner stops before the documents close.
        AvaloniaScanerService.Stop();
        try
        {
            // A failure while closing documents is only logged, so the user lock release and
            // context disposal below still run.
            await Windows.CloseAll().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Console.WriteError(ex.Message, ex.ToString());
        }

        // The user lock is released before the context is disposed. Exceptions from Dispose are
        // swallowed so shutdown finishes.
        UserAuthentication.ReleaseUserLock();
        try
        {
            Prisanix.KApp.Context?.Dispose();
        }
        catch
        {
        }
    }
}
