/*
 * Backs a module manager screen: it merges the locally installed module snapshot with the remote
 * catalog, builds a category list, filters and selects modules, and exposes theme-aware detail
 * text for the selection. Call InitializeAsync first; it attaches theme hooks and performs the
 * first load. Install, update, add-from-zip and delete all reload the whole list through
 * LoadModulesCoreAsync after changing modules. IsBusy gates every command that has a CanExecute
 * check, and the selection and busy change handlers re-raise those checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ICSharpCode.SharpZipLib.Zip;
using Prisanix;
using Prisanix.Core;
using Prisanix.Modules;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Themes;
using Newtonsoft.Json;

namespace Prisanix.UI.Avalonia.Modules;

public partial class ModulesManagerDocumentViewModel : Shell.ShellDocumentViewModel
{
    /// <summary>
    /// Used for every error, info and confirmation message shown by the commands.
    /// </summary>
    private readonly IDialogService _dialogs;

    /// <summary>
    /// Set before Application.Current is checked, so the app-level hook is tried at most once even
    /// if InitializeAsync runs again or no application exists yet.
    /// </summary>
    private bool _themeHooksAttached;
    private EventHandler? _actualThemeVariantChangedHandler;

    /// <summary>
    /// Full sorted list of all known modules; Modules holds only the subset for the current
    /// category.
    /// </summary>
    private List<ModuleListItem> _allModules = new();

    [ObservableProperty]
    private ObservableCollection<ModuleListItem> _modules = new();

    [ObservableProperty]
    private ObservableCollection<string> _categories = new();

    [ObservableProperty]
    private int _selectedCategoryIndex;

    [ObservableProperty]
    private ModuleListItem? _selectedModule;

    /// <summary>
    /// Kept in sync with SelectedModule by the two change handlers; -1 means nothing is selected.
    /// </summary>
    [ObservableProperty]
    private int _selectedIndex = -1;

    [ObservableProperty]
    private string _descriptionHtml = string.Empty;

    [ObservableProperty]
    private string _changeLogText = string.Empty;

    [ObservableProperty]
    private string _categoriesText = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Unthemed description of the selected module, kept so a theme change can rebuild
    /// DescriptionHtml without reselecting.
    /// </summary>
    private string _rawDescriptionHtml = string.Empty;

    /// <summary>
    /// Supplied by the view. If it is unset, or it returns null or empty, adding from a file does
    /// nothing.
    /// </summary>
    public Func<Task<string?>>? PickZipFileAsync { get; set; }

    public ModulesManagerDocumentViewModel(IDialogService dialogs)
        : base(L.Get("#Modules/Title"))
    {
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        // Together with the app's ActualThemeVariantChanged hook, this means either kind of theme
        // change re-renders the description.
        ThemeService.ModeChanged += OnThemeChanged;
    }

    public async Task InitializeAsync()
    {
        EnsureThemeHooks();
        // ConfigureAwait(true) keeps continuations on the captured context, because they set bound
        // properties.
        await RefreshAsync().ConfigureAwait(true);
    }

    private void EnsureThemeHooks()
    {
        if (_themeHooksAttached)
        {
            return;
        }

        _themeHooksAttached = true;
        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        _actualThemeVariantChangedHandler = (_, __) => OnThemeChanged(null, EventArgs.Empty);
        app.ActualThemeVariantChanged += _actualThemeVariantChangedHandler;
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        ApplyDescriptionHtml();
    }

    public async Task RefreshAsync()
    {
        // Without a modules service nothing is loaded and IsBusy is left untouched.
        if (KApp.Context?.Modules == null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await LoadModulesCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadModulesCoreAsync()
    {
        // Captured before anything else changes, so the same category can be re-selected in the
        // rebuilt list.
        int oldCategoryIndex = SelectedCategoryIndex;
        // The installed snapshot is the base list, so the installed modules still show if the
        // remote fetch fails.
        _allModules = ModulesCatalog.CreateInstalledSnapshot();

        IEnumerable<ModuleInfo>? remote = null;
        try
        {
            remote = await KApp.Context!.Modules!.TryGetModules().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failed fetch is logged and reported, then loading continues with installed modules
            // only.
            KApp.Context!.Log?.WriteError(ex);
            await _dialogs.ShowErrorAsync(L.Get("#Modules/DidntDownload")).ConfigureAwait(true);
        }

        if (remote != null)
        {
            foreach (ModuleInfo info in remote)
            {
                ModulesCatalog.MergeRemoteInfo(_allModules, info);
            }
        }

        _allModules = ModulesCatalog.SortModules(_allModules);

        // Setting SelectedCategoryIndex inside this call only triggers filtering when the value
        // actually changes. The explicit filter call that follows covers an unchanged index. An
        // out-of-range old index is clamped to 0 there and treated as "all" by the filter, so both
        // paths agree.
        RebuildCategories(oldCategoryIndex);
        ApplyCategoryFilter(oldCategoryIndex);
    }

    private void RebuildCategories(int oldCategoryIndex)
    {
        // Index 0 is always the "all" entry. For example, modules tagged {B, A} and {A} yield
        // [All, A, B].
        List<string> categories = new() { L.Get("#Modules/AllCategories") };
        categories.AddRange(_allModules
            .Where(m => m.Categories != null)
            .SelectMany(m => m.Categories!)
            .Distinct()
            .OrderBy(c => c));

        Categories = new ObservableCollection<string>(categories);
        SelectedCategoryIndex = oldCategoryIndex >= 0 && oldCategoryIndex < Categories.Count ? oldCategoryIndex : 0;
    }

    private void ApplyCategoryFilter(int categoryIndex)
    {
        // The selection is remembered by Id, because a reload creates new item instances.
        Guid? selectedCode = SelectedModule?.Id;

        // Index 0 or any out-of-range index shows every module; otherwise a module must list that
        // exact category string.
        List<ModuleListItem> filtered = categoryIndex <= 0 || categoryIndex >= Categories.Count
            ? _allModules
            : _allModules.Where(m => m.Categories?.Any(c => c == Categories[categoryIndex]) == true).ToList();

        Modules = new ObservableCollection<ModuleListItem>(filtered);

        // A previously selected module that is missing from the filtered set leaves the selection
        // null at -1. With no prior selection, the first item is picked.
        if (selectedCode.HasValue)
        {
            SelectedModule = Modules.FirstOrDefault(m => m.Id == selectedCode.Value);
            SelectedIndex = SelectedModule == null ? -1 : Modules.IndexOf(SelectedModule);
        }
        else
        {
            SelectedModule = Modules.Count > 0 ? Modules[0] : null;
            SelectedIndex = Modules.Count > 0 ? 0 : -1;
        }

        // Called directly because assigning the same SelectedModule reference raises no change
        // handler.
        UpdateDetails();
        NotifyCommandStates();
    }

    private void UpdateDetails()
    {
        if (SelectedModule == null)
        {
            _rawDescriptionHtml = string.Empty;
            DescriptionHtml = string.Empty;
            ChangeLogText = string.Empty;
            CategoriesText = string.Empty;
            return;
        }

        _rawDescriptionHtml = SelectedModule.DescriptionHtml;
        ApplyDescriptionHtml();
        ChangeLogText = SelectedModule.ChangeLogText;
        CategoriesText = SelectedModule.CategoriesText;
    }

    private void ApplyDescriptionHtml()
    {
        DescriptionHtml = HtmlThemeStyles.BuildThemedDescriptionHtml(_rawDescriptionHtml);
    }

    partial void OnSelectedCategoryIndexChanged(int value)
    {
        ApplyCategoryFilter(value);
    }

    partial void OnSelectedModuleChanged(ModuleListItem? value)
    {
        // Mirrors the selection into SelectedIndex; the reverse handler then reassigns the same
        // module, which stops the loop.
        SelectedIndex = value == null || Modules == null ? -1 : Modules.IndexOf(value);
        UpdateDetails();
        NotifyCommandStates();
    }

    partial void OnSelectedIndexChanged(int value)
    {
        // Out-of-range values, including -1, are ignored, so they never clear SelectedModule.
        if (value >= 0 && value < Modules.Count)
        {
            SelectedModule = Modules[value];
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        NotifyCommandStates();
    }

    /// <summary>
    /// CanExecute depends on IsBusy and SelectedModule, which the commands cannot observe on their
    /// own.
    /// </summary>
    private void NotifyCommandStates()
    {
        InstallCommand.NotifyCanExecuteChanged();
        UpdateCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        OpenModuleFolderCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private Task InstallAsync() => InstallOrUpdateAsync();

    [RelayCommand(CanExecute = nameof(CanUpdate))]
    private Task UpdateAsync() => InstallOrUpdateAsync();

    /// <summary>
    /// ModuleState.None marks a module that is not installed.
    /// </summary>
    private bool CanInstall() =>
        !IsBusy && SelectedModule?.State == ModuleState.None;

    /// <summary>
    /// CanNotUpdated is included so the user can trigger the command and be told the application
    /// itself needs updating.
    /// </summary>
    private bool CanUpdate() =>
        !IsBusy && SelectedModule != null && (SelectedModule.State == ModuleState.CanUpdated || SelectedModule.State == ModuleState.CanNotUpdated);

    private async Task InstallOrUpdateAsync()
    {
        // Rechecked because the method can run when the command's state is stale.
        if ((!CanInstall() && !CanUpdate()) || KApp.Context?.Modules == null || SelectedModule == null)
        {
            return;
        }

        // Copied to a local because the reload below replaces SelectedModule.
        ModuleListItem moduleInfo = SelectedModule;

        if (moduleInfo.State == ModuleState.CanNotUpdated)
        {
            await _dialogs.ShowInfoAsync(L.Get("#Modules/NeedToUpdateApplication")).ConfigureAwait(true);
            return;
        }

        // Only listed incompatible modules that are installed (state not None) block the action.
        // Any uninstalled ones are ignored.
        ModuleListItem[] incompatible = _allModules
            .Where(m => moduleInfo.IncompatibleIds?.Any(id => id == m.Id) == true && m.State != ModuleState.None)
            .ToArray();

        if (incompatible.Length > 0)
        {
            string message = L.Get("#Modules/HaveIncompatibleModules") + string.Join(", ", incompatible.Select(m => m.Name));
            await _dialogs.ShowInfoAsync(message).ConfigureAwait(true);
            return;
        }

        IsBusy = true;
        try
        {
            byte[] data = await KApp.Context.Modules.TryGetModule(moduleInfo.Id).ConfigureAwait(true);
            // The module is installed with the version offered for update and a freshly generated
            // Guid.
            var module = new Module(moduleInfo.Id, moduleInfo.Name, moduleInfo.Description,
                moduleInfo.VersionForUpdate, Guid.NewGuid());

            KApp.Context.Modules.InstallModule(module, data);
            await LoadModulesCoreAsync().ConfigureAwait(true);
            await _dialogs.ShowInfoAsync(L.Get("#Modules/InstallComplete"), L.Get("#Modules/Title")).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            KApp.Context.Log?.WriteError(ex);
            await _dialogs.ShowErrorAsync(ex.Message).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddFromFile))]
    private async Task AddFromFileAsync()
    {
        if (IsBusy || KApp.Context?.Modules == null || PickZipFileAsync == null)
        {
            return;
        }

        string? fileName = await PickZipFileAsync().ConfigureAwait(true);
        if (string.IsNullOrEmpty(fileName))
        {
            return;
        }

        // A unique folder name avoids clashes with other extractions.
        string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        IsBusy = true;
        try
        {
            FastZip zip = new();
            // The archive is extracted only to read its manifest; the bytes passed to
            // InstallModule are the original zip file.
            zip.ExtractZip(fileName, tempPath, null);

            // The first matching manifest found in any subfolder is used.
            string? manifestPath = Directory.GetFiles(tempPath, "*.manifest.json", SearchOption.AllDirectories).FirstOrDefault();
            if (manifestPath == null)
            {
                throw new ApplicationException(L.Get("#Modules/ManifestNotFound"));
            }

            ModuleInfo info = JsonConvert.DeserializeObject<ModuleInfo>(File.ReadAllText(manifestPath))!;

            var module = new Module(info.Id, info.Name, info.Description, info.Version, Guid.NewGuid());
            // FileShare.ReadWrite lets the zip be read while another process has it open.
            KApp.Context.Modules.InstallModule(module, FileUtils.ReadAllBytes(fileName, FileAccess.Read, FileShare.ReadWrite));

            await LoadModulesCoreAsync().ConfigureAwait(true);
            await _dialogs.ShowInfoAsync(L.Get("#Modules/InstallComplete"), L.Get("#Modules/Title")).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await _dialogs.ShowErrorAsync(ex.Message).ConfigureAwait(true);
        }
        finally
        {
            // Cleanup failures are swallowed, so IsBusy is still reset below.
            try
            {
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, true);
                }
            }
            catch
            {
                // Игнорируем
            }

            IsBusy = false;
        }
    }

    private bool CanAddFromFile() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        if (!CanDelete() || KApp.Context?.Modules == null || SelectedModule == null)
        {
            return;
        }

        // Declining the confirmation returns before IsBusy is set.
        if (!await _dialogs.ConfirmAsync(L.Get("#Modules/DeleteQuestion"), L.Get("#Delete")).ConfigureAwait(true))
        {
            return;
        }

        IsBusy = true;
        try
        {
            KApp.Context.Modules.UnInstallModule(SelectedModule.Id);
            await LoadModulesCoreAsync().ConfigureAwait(true);
            await _dialogs.ShowInfoAsync(L.Get("#Modules/DeleteComplete"), L.Get("#Modules/Title")).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await _dialogs.ShowErrorAsync(ex.Message).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanDelete() =>
        !IsBusy && SelectedModule != null && SelectedModule.State != ModuleState.None;

    [RelayCommand]
    private Task RefreshList() => RefreshAsync();

    [RelayCommand(CanExecute = nameof(CanOpenModuleFolder))]
    private void OpenModuleFolder()
    {
        if (!CanOpenModuleFolder())
        {
            return;
        }

        try
        {
            // Shell execution hands the folder path to the operating system to open.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = SelectedModule!.Path!,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // The error dialog is not awaited because this command method is synchronous.
            _ = _dialogs.ShowErrorAsync(ex.Message);
        }
    }

    /// <summary>
    /// The folder must exist when this check runs; it is re-evaluated only when NotifyCommandStates
    /// raises it.
    /// </summary>
    private bool CanOpenModuleFolder() =>
        !IsBusy && SelectedModule != null && SelectedModule.State != ModuleState.None &&
        !string.IsNullOrEmpty(SelectedModule.Path) && Directory.Exists(SelectedModule.Path);
}
