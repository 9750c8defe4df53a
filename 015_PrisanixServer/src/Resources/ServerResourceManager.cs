using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prisanix.Core;
using Prisanix.Localization;
using Prisanix.Resources;

namespace Prisanix.Server.Resources {
    public class ServerResourceManager : ResourceManager {
        private KServerContext _context;

        private readonly Dictionary<string, string> _resourcesCache = new();
        private readonly List<string> _allFiles = new();

        public ServerResourceManager(KServerContext context) {
            _context = context;
        }

        public ServerResourceManager Clone(KServerContext context) {
            var result = (ServerResourceManager)MemberwiseClone();
            result._context = context;
            return result;
        }

        private void FillCache() {
            if (_resourcesCache.Count==0) {
                foreach (var dir in _context.WorkFolders) {
                    if (Directory.Exists(dir)) {
                        var files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
                        foreach (var file in files) {
                            var localPath = Path.GetFileName(file);
                            _allFiles.Add(localPath);
                            var parts = localPath?.Split('.') ?? [];
                            if (parts.Length>=3) {
#if NETFRAMEWORK
                                var culture = parts[parts.Length - 2];
#else
            #if NETFRAMEWORK
                    var culture = parts[parts.Length - 2];
#else
                    var culture = parts[^2];
#endif
#endif
                                if (LocalizationManager.DefaultCultures.Any(c => c.Culture.Equals(culture, StringComparison.OrdinalIgnoreCase))) {
                                    continue; // skip localized files in root cache, only add non-localized ones to cache
                                }
                            }
                            _resourcesCache[localPath.ToUpper()] = file;
                            if (localPath.ToUpper().EndsWith(".TCR")) {
                                _resourcesCache[localPath.ToUpper()+"P"] = file; // alias for print version of same resource
                            }
                            if (localPath.ToUpper().EndsWith(".TCRP")){
                                _resourcesCache[localPath.ToUpper().Replace(".TCRP",".TCR")] = file;
                            }
                        }
                    }
                }
            }
        }

        public override IEnumerable<string> GetAllResourceNames(string resourceNamePattern)
        {
            FillCache();

            var resultNames = new List<string>();
            foreach (var resourceName in _allFiles.Where(f=>SqlLikeStringUtilities.SqlLike(resourceNamePattern, f)))
            {
                var parts = resourceName?.Split('.') ?? [];
                if (parts.Length >= 3)
                {
#if NETFRAMEWORK
                    var culture = parts[parts.Length - 2];
#else
                    var culture = parts[^2];
#endif
                    if (LocalizationManager.DefaultCultures.Any(c => c.Culture.Equals(culture, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue; // skip localized files, only non-localized names are returned
                    }
                }

                resultNames.Add(resourceName);
            }

            return resultNames.Distinct().ToArray();
        }
        public override byte[] GetResourceAsBytes(string resourceName) {
            FillCache();
            if (!string.IsNullOrEmpty(resourceName) && _resourcesCache.TryGetValue(resourceName.ToUpper(), out var localPath)) {
                var extension = Path.GetExtension(localPath);
                var localPathWithoutExtension = Path.GetDirectoryName(localPath);
                var dynamicFileName = Path.GetFileNameWithoutExtension(localPath);
                var localFilePath = Path.Combine(localPathWithoutExtension, $"{dynamicFileName}.{_context.Users?.CurrentUser?.UICulture ?? System.Globalization.CultureInfo.CurrentCulture.Name}{extension}");
                if (extension.Equals(".tcrp", StringComparison.OrdinalIgnoreCase) || extension.Equals(".tcr", StringComparison.OrdinalIgnoreCase) || extension.Equals(".rt", StringComparison.OrdinalIgnoreCase)) {
                    localFilePath = Path.Combine(localPathWithoutExtension, $"{dynamicFileName}.{_context.Users?.CurrentUser?.PrintCulture ?? System.Globalization.CultureInfo.CurrentCulture.Name}{extension}");
                }

                return !Utils.HaveCommandLineArgument("noloc") && File.Exists(localFilePath) ? FileUtils.ReadAllBytes(localFilePath, FileAccess.Read, FileShare.ReadWrite) : FileUtils.ReadAllBytes(localPath, FileAccess.Read, FileShare.ReadWrite);
            }
            return new byte[0];
        }
    }
}
