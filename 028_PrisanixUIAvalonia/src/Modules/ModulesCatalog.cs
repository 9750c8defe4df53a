/*
 * Builds the list of modules that the modules UI displays. CreateInstalledSnapshot makes one
 * Installed entry per installed module. MergeRemoteInfo is then called with each remote ModuleInfo
 * and matches on Id: it either adds a new entry whose state depends on the app and platform
 * minimum versions, or refreshes an existing entry and flags an update. SortModules orders the
 * merged list for display. All version checks go through VersionCompare, which compares
 * dot-separated numeric parts.
 */
#nullable disable
using Prisanix.Modules;
using Prisanix.UI.Avalonia.Localization;
using System.Diagnostics;

namespace Prisanix.UI.Avalonia.Modules;

public sealed class ModuleListItem
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string[] Categories { get; set; }
    public string Description { get; set; }
    public string[] DescriptionLong { get; set; }
    public string Path { get; set; }
    public string Version { get; set; }
    public string VersionForUpdate { get; set; }
    public string MinVersion { get; set; }
    public string MinAppVersion { get; set; }
    public ModuleState State { get; set; }
    public string[] ChangeLog { get; set; }
    public Guid[] IncompatibleIds { get; set; }

    /// <summary>
    /// Any state not listed here, including None, gives an empty string, so modules that are
    /// available but not installed show no state label.
    /// </summary>
    public string StateText => State switch
    {
        ModuleState.Installed => L.Get("#Modules/Installed"),
        ModuleState.CanUpdated => L.Get("#Modules/UpdateAvailable"),
        ModuleState.CanNotUpdated => L.Get("#Modules/UpdateUnavailable"),
        ModuleState.CanNotInstalled => L.Get("#Modules/Unavailable"),
        _ => string.Empty
    };

    /// <summary>
    /// For example, Version "1.2" and VersionForUpdate "1.3" give "1.2 (1.3)". The snapshot sets
    /// both to the same value, so only one version shows until MergeRemoteInfo raises
    /// VersionForUpdate.
    /// </summary>
    public string VersionDisplay => (VersionForUpdate != null && VersionForUpdate != Version)
        ? $"{Version} ({VersionForUpdate})"
        : Version ?? string.Empty;

    public string CategoriesText => Categories is { Length: > 0 }
        ? string.Join(", ", Categories.OrderBy(c => c))
        : string.Empty;

    /// <summary>
    /// The long description parts are joined with no separator.
    /// </summary>
    public string DescriptionHtml => DescriptionLong is { Length: > 0 }
        ? string.Concat(DescriptionLong)
        : Description ?? string.Empty;

    public string ChangeLogText => ChangeLog is { Length: > 0 }
        ? string.Join(Environment.NewLine, ChangeLog)
        : string.Empty;
}

internal static class ModulesCatalog
{
    public static List<ModuleListItem> CreateInstalledSnapshot()
    {
        var list = new List<ModuleListItem>();
        // Returns an empty list rather than null when the context or its modules are missing.
        if (KApp.Context?.Modules?.InstalledModules == null) return list;

        // Categories, long description and changelog stay null here until MergeRemoteInfo fills
        // them from remote data.
        list.AddRange(KApp.Context.Modules.InstalledModules.Select(m => new ModuleListItem
        {
            Id = m.Id,
            State = ModuleState.Installed,
            Name = m.Name,
            Description = m.Description,
            Path = m.GetPath(),
            Version = m.Version,
            VersionForUpdate = m.Version
        }));
        return list;
    }

    public static void MergeRemoteInfo(IList<ModuleListItem> modules, ModuleInfo moduleInfo)
    {
        if (modules == null || moduleInfo == null) return;

        var appVersion = KApp.Context?.Metadata?.AppDescription?.Version ?? string.Empty;
        var platformVersion = GetPlatformVersion();

        var module = modules.FirstOrDefault(m => m.Id == moduleInfo.Id);
        if (module == null)
        {
            // A missing minimum counts as "0", so a module without requirements is installable.
            // The module is marked CanNotInstalled unless both the app version and the platform
            // version meet their minimums.
            var state = VersionCompare.Compare(appVersion, moduleInfo.MinAppVersion ?? "0") >= 0
                        && VersionCompare.Compare(platformVersion, moduleInfo.MinVersion ?? "0") >= 0
                ? ModuleState.None
                : ModuleState.CanNotInstalled;

            modules.Add(new ModuleListItem
            {
                Id = moduleInfo.Id,
                Name = moduleInfo.Name,
                Categories = moduleInfo.Categories,
                Description = moduleInfo.Description,
                DescriptionLong = moduleInfo.DescriptionLong,
                State = state,
                Version = moduleInfo.Version,
                VersionForUpdate = moduleInfo.Version,
                MinAppVersion = moduleInfo.MinAppVersion,
                MinVersion = moduleInfo.MinVersion,
                ChangeLog = moduleInfo.ChangeLog,
                IncompatibleIds = moduleInfo.IncompatibleIds
            });
            return;
        }

        // An existing entry keeps its installed Name and Version. These remote fields overwrite it
        // even when they are null.
        module.MinAppVersion = moduleInfo.MinAppVersion;
        module.MinVersion = moduleInfo.MinVersion;
        module.Categories = moduleInfo.Categories;
        module.ChangeLog = moduleInfo.ChangeLog;
        module.IncompatibleIds = moduleInfo.IncompatibleIds;
        module.Description = moduleInfo.Description;
        module.DescriptionLong = moduleInfo.DescriptionLong;

        // The state changes only when the remote version is newer. An equal or older remote
        // version leaves the entry Installed with VersionForUpdate unchanged.
        if (VersionCompare.Compare(module.Version, moduleInfo.Version) < 0)
        {
            module.State = VersionCompare.Compare(appVersion, moduleInfo.MinAppVersion ?? "0") < 0
                        || VersionCompare.Compare(platformVersion, moduleInfo.MinVersion ?? "0") < 0
                ? ModuleState.CanNotUpdated
                : ModuleState.CanUpdated;

            module.VersionForUpdate = moduleInfo.Version;
        }
    }

    public static List<ModuleListItem> SortModules(IEnumerable<ModuleListItem> modules)
    {
        // The ranks are CanUpdated 0, Installed and any unlisted state 1, CanNotUpdated 2, None
        // 100 and CanNotInstalled 101. Updatable modules come first and uninstallable ones last,
        // with ties ordered by Name.
        return modules.OrderBy(m => m.State switch
            {
                ModuleState.None => 100,
                ModuleState.CanNotInstalled => 101,
                ModuleState.CanUpdated => 0,
                ModuleState.CanNotUpdated => 2,
                _ => 1
            })
            .ThenBy(m => m.Name)
            .ToList();
    }

    private static string GetPlatformVersion()
    {
        // When Location is empty, the assembly version is used instead of the file version.
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(ModulesCatalog).Assembly;
        var location = assembly.Location;
        if (string.IsNullOrEmpty(location))
        {
            return assembly.GetName().Version?.ToString() ?? string.Empty;
        }

        return FileVersionInfo.GetVersionInfo(location).FileVersion ?? string.Empty;
    }

    internal static class VersionCompare
    {
        /// <summary>
        /// Empty input counts as "0", and a part that does not parse counts as 0. For example,
        /// "1.10" vs "1.9" compares 10 with 9 and gives 1. If all shared parts are equal, the
        /// string with more parts is greater, so "1.2" vs "1.2.0" gives -1.
        /// </summary>
        public static int Compare(string one, string two)
        {
            if (string.IsNullOrEmpty(one)) one = "0";
            if (string.IsNullOrEmpty(two)) two = "0";

            var ones = one.Split('.');
            var twos = two.Split('.');

            for (var i = 0; i < Math.Min(ones.Length, twos.Length); i++)
            {
                if (!int.TryParse(ones[i], out var firstNumber)) firstNumber = 0;
                if (!int.TryParse(twos[i], out var secondNumber)) secondNumber = 0;
                if (firstNumber.CompareTo(secondNumber) != 0)
                {
                    return firstNumber.CompareTo(secondNumber);
                }
            }

            return ones.Length.CompareTo(twos.Length);
        }
    }
}
