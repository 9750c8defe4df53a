/*
 * Lists modules in three groups and installs, updates or removes them through the context's
 * modules manager. CheckModules builds the list by merging the installed modules with the
 * catalog's entries by Id. Each module gets a state that decides which buttons are enabled and
 * which version is shown. RefreshModules runs CheckModules on Load, on Refresh and after every
 * install or removal, and rebuilds the rows while keeping the selection by Id. InstallSelected
 * downloads a module's data by Id, while InstallFromFile reads the module's identity from the
 * zip's manifest. Both hand the bytes to InstallModule together with a new Guid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Prisanix.Modules;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Localization;
using RemoteModuleInfo = Prisanix.Modules.ModuleInfo;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Lists the installed modules with those the module catalog offers, and installs, updates or
    /// deletes them through the context's modules manager. A module can also be installed from a
    /// zip file that holds its "*.manifest.json".
    /// </summary>
    public class ModulesManagerForm : BaseForm
    {
        /// <summary>
        /// None means the catalog offers the module but it is not installed. Installed means there
        /// is nothing newer to apply. CanUpdated means a newer version that the application fits.
        /// CanNotUpdated means a newer version that needs a newer application.
        /// </summary>
        public enum ModuleState
        {
            None,
            Installed,
            CanUpdated,
            CanNotUpdated
        }

        /// <summary>
        /// The merged row data for one module. It is separate from the catalog's type, which is
        /// aliased here as RemoteModuleInfo.
        /// </summary>
        public class ModuleInfo
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Version { get; set; }
            /// <summary>The version the catalog offers, when it is newer than the installed one.</summary>
            public string VersionForUpdate { get; set; }
            public string MinAppVersion { get; set; }
            /// <summary>
            /// Ids of modules this one cannot be installed alongside. Only CheckModules fills this,
            /// from the catalog; installed-only modules leave it null.
            /// </summary>
            public Guid[] IncompatibleIds { get; set; }
            public ModuleState State { get; set; }
        }

        private readonly ListView _modulesList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private readonly TextBox _descriptionTextBox = new TextBox { Dock = DockStyle.Bottom, Height = 80, Multiline = true, ReadOnly = true };
        private readonly ToolStrip _toolBar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        private readonly ToolStripButton _installButton = new ToolStripButton();
        private readonly ToolStripButton _fromFileButton = new ToolStripButton();
        private readonly ToolStripButton _deleteButton = new ToolStripButton();
        private readonly ToolStripButton _refreshButton = new ToolStripButton();
        private List<ModuleInfo> _modules = new List<ModuleInfo>();

        public ModulesManagerForm()
        {
            Text = LocalHelper.GetLocalString("#Modules/Title");
            _installButton.Text = LocalHelper.GetLocalString("#Modules/Install");
            _fromFileButton.Text = LocalHelper.GetLocalString("#Modules/AddFromFile");
            _deleteButton.Text = LocalHelper.GetLocalString("#Delete");
            _refreshButton.Text = LocalHelper.GetLocalString("#Refresh");
            _installButton.Click += async (s, e) => await InstallSelected();
            _fromFileButton.Click += (s, e) => AddFromFile();
            _deleteButton.Click += (s, e) => DeleteSelected();
            _refreshButton.Click += async (s, e) => await RefreshModules();
            _toolBar.Items.AddRange(new ToolStripItem[] { _installButton, _fromFileButton, new ToolStripSeparator(), _deleteButton, new ToolStripSeparator(), _refreshButton });
            _modulesList.Columns.Add(LocalHelper.GetLocalString("#Name"), 300);
            _modulesList.Columns.Add(LocalHelper.GetLocalString("#Modules/Version"), 120);
            _modulesList.Columns.Add(LocalHelper.GetLocalString("#Modules/State"), 200);
            _modulesList.SelectedIndexChanged += (s, e) => UpdateSelection();
            Content.Controls.Add(_modulesList);
            Content.Controls.Add(_descriptionTextBox);
            Content.Controls.Add(_toolBar);
            Load += async (s, e) => await RefreshModules();
        }

        public KAppContext AppContext { get; set; }

        /// <summary>
        /// Context for the instance actions. The static CheckModules ignores this and always uses
        /// KApp.Context.
        /// </summary>
        private KAppContext EffectiveContext => AppContext ?? KApp.Context;

        /// <summary>The modules shown.</summary>
        public IReadOnlyList<ModuleInfo> Modules => _modules;

        /// <summary>
        /// The module comes from the row's Tag, which RefreshModules sets. MultiSelect is off, so
        /// at most one row is selected.
        /// </summary>
        private ModuleInfo SelectedModule => _modulesList.SelectedItems.Count == 0 ? null : (ModuleInfo)_modulesList.SelectedItems[0].Tag;

        /// <summary>
        /// The installed modules merged with the catalog's: a module the catalog offers in a newer
        /// version can be updated, unless the application is older than the module needs. A
        /// catalog that can't be reached leaves the installed modules as they are.
        /// </summary>
        public static async Task<List<ModuleInfo>> CheckModules()
        {
            var context = KApp.Context;
            // Each installed module starts with VersionForUpdate equal to Version. RefreshModules
            // relies on that equality to show that no update is pending.
            var modules = context.Modules.InstalledModules
                .Select(m => new ModuleInfo { Id = m.Id, Name = m.Name, Description = m.Description, Version = m.Version, VersionForUpdate = m.Version, State = ModuleState.Installed })
                .ToList();
            IEnumerable<RemoteModuleInfo> remote;
            try
            {
                // ConfigureAwait(false) lets the rest of this method continue off the UI thread;
                // the method touches no controls after this point.
                remote = await context.Modules.TryGetModules().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // When the catalog fails, the error is logged and the installed modules are
                // returned without the sorting applied below.
                context.Log?.WriteError(ex);
                return modules;
            }

            string appVersion = context.Metadata?.AppDescription?.Version;
            // A null catalog result counts as an empty one.
            foreach (var info in remote ?? Enumerable.Empty<RemoteModuleInfo>())
            {
                var module = modules.FirstOrDefault(m => m.Id == info.Id);
                // The application version is compared with the module's minimum version; a missing
                // value on either side counts as "0" in CompareVersions.
                bool appFits = CompareVersions(appVersion, info.MinAppVersion) >= 0;
                if (module == null)
                {
                    modules.Add(new ModuleInfo
                    {
                        Id = info.Id, Name = info.Name, Description = info.Description, Version = info.Version, VersionForUpdate = info.Version,
                        MinAppVersion = info.MinAppVersion, IncompatibleIds = info.IncompatibleIds, State = ModuleState.None
                    });
                    continue;
                }
                // Catalog data replaces the installed data, except that a null catalog description
                // keeps the installed one.
                module.Description = info.Description ?? module.Description;
                module.MinAppVersion = info.MinAppVersion;
                module.IncompatibleIds = info.IncompatibleIds;
                // Only a newer catalog version changes the state; an equal or older one leaves the
                // module Installed. Example: installed 1.2 against catalog 1.10 compares 2 with
                // 10, so the module becomes CanUpdated or CanNotUpdated.
                if (CompareVersions(module.Version, info.Version) < 0)
                {
                    module.VersionForUpdate = info.Version;
                    module.State = appFits ? ModuleState.CanUpdated : ModuleState.CanNotUpdated;
                }
            }
            // Updates first, then the installed modules, then those not installed; by name within.
            return modules.OrderBy(m => m.State == ModuleState.CanUpdated ? 0 : m.State == ModuleState.None ? 2 : 1).ThenBy(m => m.Name).ToList();
        }

        /// <summary>Compares dotted versions part by part; a missing version counts as "0".</summary>
        private static int CompareVersions(string one, string two)
        {
            // Parts that are not integers count as 0. When all shared parts are equal, the version
            // with more parts is the newer one. Examples: "1.2" against "1.10" compares 2 with 10
            // and gives -1; "1.2" against "1.2.0" gives -1 by length; "1.a" against "1.0" gives 0.
            var ones = (string.IsNullOrEmpty(one) ? "0" : one).Split('.');
            var twos = (string.IsNullOrEmpty(two) ? "0" : two).Split('.');
            for (int i = 0; i < Math.Min(ones.Length, twos.Length); i++)
            {
                int.TryParse(ones[i], out int first);
                int.TryParse(twos[i], out int second);
                if (first != second)
                    return first.CompareTo(second);
            }
            return ones.Length.CompareTo(twos.Length);
        }

        private async Task RefreshModules()
        {
            // The selected Id is saved before the list is replaced, so the same module can be
            // selected again afterwards.
            Guid? selected = SelectedModule?.Id;
            // Disabling the toolbar blocks install, delete and refresh while the query runs. The
            // finally block re-enables it even when CheckModules throws.
            _toolBar.Enabled = false;
            try
            {
                _modules = await CheckModules();
            }
            finally
            {
                _toolBar.Enabled = true;
            }

            _modulesList.BeginUpdate();
            _modulesList.Items.Clear();
            foreach (var module in _modules)
            {
                // A pending update shows both versions, for example "1.2 (1.3)". Otherwise only
                // the installed or offered version is shown.
                string version = module.VersionForUpdate != module.Version ? $"{module.Version} ({module.VersionForUpdate})" : module.Version;
                var item = new ListViewItem(new[] { module.Name, version, StateText(module.State) }) { Tag = module };
                _modulesList.Items.Add(item);
                item.Selected = module.Id == selected;
            }
            _modulesList.EndUpdate();
            // Brings the description and the button states in line with the restored selection, or
            // with no selection.
            UpdateSelection();
        }

        private static string StateText(ModuleState state)
        {
            switch (state)
            {
                case ModuleState.Installed: return LocalHelper.GetLocalString("#Modules/Installed");
                case ModuleState.CanUpdated: return LocalHelper.GetLocalString("#Modules/UpdateAvailable");
                case ModuleState.CanNotUpdated: return LocalHelper.GetLocalString("#Modules/UpdateUnavailable");
                default: return string.Empty;
            }
        }

        private void UpdateSelection()
        {
            var module = SelectedModule;
            _descriptionTextBox.Text = module?.Description ?? string.Empty;
            // Install also handles updates: it is enabled for modules that are not installed and
            // for both update states. Delete is enabled for any installed module.
            _installButton.Enabled = module != null && module.State != ModuleState.Installed;
            _deleteButton.Enabled = module != null && module.State != ModuleState.None;
        }

        private async Task InstallSelected()
        {
            var module = SelectedModule;
            if (module == null || module.State == ModuleState.Installed)
                return;
            // A module that needs a newer application is refused with a message before anything is
            // downloaded.
            if (module.State == ModuleState.CanNotUpdated)
            {
                UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#Modules/NeedToUpdateApplication"));
                return;
            }
            // An installed module that this one names as incompatible stops the install.
            var incompatible = _modules.Where(m => m.State != ModuleState.None && module.IncompatibleIds?.Contains(m.Id) == true).ToArray();
            if (incompatible.Length > 0)
            {
                UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#Modules/HaveIncompatibleModules") + string.Join(", ", incompatible.Select(m => m.Name)));
                return;
            }
            try
            {
                byte[] data = await EffectiveContext.Modules.TryGetModule(module.Id);
                // The module is installed under VersionForUpdate, which is the catalog's newer
                // version for an update and equals Version for a module that is not installed.
                EffectiveContext.Modules.InstallModule(new Module(module.Id, module.Name, module.Description, module.VersionForUpdate, Guid.NewGuid()), data);
            }
            catch (Exception ex)
            {
                // A failure is logged and shown to the user, and the list is not refreshed.
                EffectiveContext.Log?.WriteError(ex);
                UiServices.Current.Dialogs.ShowError(ex.Message);
                return;
            }
            // The list is reloaded before the completion message, so the new state is already
            // visible when the message appears.
            await RefreshModules();
            UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#Modules/InstallComplete"), LocalHelper.GetLocalString("#Modules/Title"));
        }

        private void AddFromFile()
        {
            // Only the chosen file name is passed on; cancelling the file dialog does nothing.
            using (var dialog = new OpenFileDialog { Filter = "Zip (*.zip)|*.zip" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    InstallFromFile(dialog.FileName);
            }
        }

        /// <summary>
        /// Installs the zip file as a module: the first "*.manifest.json" in it names the module,
        /// the whole file is what is installed.
        /// </summary>
        public async void InstallFromFile(string fileName)
        {
            try
            {
                // The whole file is read into memory once. The zip is opened over these bytes to
                // find the manifest, and the same bytes are what InstallModule receives.
                byte[] data = File.ReadAllBytes(fileName);
                RemoteModuleInfo info;
                using (var archive = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
                {
                    // Only the entry's file name is matched, so a manifest in any folder of the
                    // archive counts; the first match wins.
                    var manifest = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase));
                    if (manifest == null)
                        throw new ApplicationException(LocalHelper.GetLocalString("#Modules/ManifestNotFound"));
                    // The manifest is read as JSON of the catalog's module type. Its Id, Name,
                    // Description and Version describe the module to install.
                    using (var reader = new StreamReader(manifest.Open()))
                        info = JsonConvert.DeserializeObject<RemoteModuleInfo>(reader.ReadToEnd());
                }
                EffectiveContext.Modules.InstallModule(new Module(info.Id, info.Name, info.Description, info.Version, Guid.NewGuid()), data);
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing manifest, bad JSON or a failed install, is shown
                // to the user but not written to the log.
                UiServices.Current.Dialogs.ShowError(ex.Message);
                return;
            }
            await RefreshModules();
            UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#Modules/InstallComplete"), LocalHelper.GetLocalString("#Modules/Title"));
        }

        private async void DeleteSelected()
        {
            var module = SelectedModule;
            if (module == null || module.State == ModuleState.None)
                return;
            // Nothing is uninstalled unless the user confirms.
            if (!UiServices.Current.Dialogs.Confirm(LocalHelper.GetLocalString("#Modules/DeleteQuestion"), LocalHelper.GetLocalString("#Delete")))
                return;
            try
            {
                EffectiveContext.Modules.UnInstallModule(module.Id);
            }
            catch (Exception ex)
            {
                UiServices.Current.Dialogs.ShowError(ex.Message);
                return;
            }
            // The list is reloaded only after a successful uninstall.
            await RefreshModules();
        }
    }
}
