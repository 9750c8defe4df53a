/*
 * Reads and writes a list of BaseConfig objects as an XML document with a Configs root. Load and
 * Save resolve the file location for a config type and pass it to LoadFromFile and SaveToFile,
 * which also accept an explicit path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Prisanix;
using Prisanix.UI.WinForms.Controls;

namespace Prisanix.UI.Avalonia.Services
{
    /// <summary>
    /// Loads and saves client/server settings XML.
    /// </summary>
    public static class ConfigSettingsStore
    {
        /// <summary>
        /// Lookup order: the settingPath argument, then the settings file next to the executable,
        /// then the file in the application data folder. That folder is named from applicationName,
        /// the "name" argument, or "Prisanix".
        /// </summary>
        public static string ResolveSettingsPath(Type configType, string applicationName = null)
        {
            // A settingPath argument is returned as given, even if no file exists there.
            var pathParam = Core.Utils.GetCommandLineArgument("settingPath");
            if (!string.IsNullOrEmpty(pathParam))
                return pathParam;

            // ServerConfig and any subclass use the server file name. Every other type uses the
            // client file name.
            var localFile = typeof(ServerConfig).IsAssignableFrom(configType)
                ? "Server.setting"
                : "Client.setting";

            var entry = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            // GetDirectoryName returns null for a root path, and the current directory is used in
            // that case.
            var exeDir = Path.GetDirectoryName(entry.Location) ?? ".";
            var localPath = Path.Combine(exeDir, localFile);
            if (File.Exists(localPath))
                return localPath;

            var appName = applicationName
                          ?? Core.Utils.GetCommandLineArgument("name")
                          ?? "Prisanix";
            // This path is returned whether or not the file exists. Loading from it then gives an
            // empty list, and saving creates it.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                appName,
                localFile);
        }

        public static IReadOnlyList<BaseConfig> Load(Type configType, string applicationName = null)
        {
            var path = ResolveSettingsPath(configType, applicationName);
            return LoadFromFile(path);
        }

        public static IReadOnlyList<BaseConfig> LoadFromFile(string path)
        {
            var doc = new XmlDocument();
            // Starting from an empty root means a null or empty path, a missing file or an
            // unreadable file all produce an empty list instead of an exception.
            doc.LoadXml("<Configs />");
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try
                {
                    doc.Load(path);
                }
                catch
                {
                    // After a failed load, the empty root is loaded again so the parse below works
                    // on a known document.
                    doc.LoadXml("<Configs />");
                }
            }

            return Core.ParametrizedObject.ParseDoc<BaseConfig>(doc).ToList();
        }

        public static void Save(IEnumerable<BaseConfig> configs, Type configType, string applicationName = null)
        {
            var path = ResolveSettingsPath(configType, applicationName);
            SaveToFile(configs, path);
        }

        public static void SaveToFile(IEnumerable<BaseConfig> configs, string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            var dir = Path.GetDirectoryName(path);
            // Creates any missing folders, for example the application-data folder on the first
            // save.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var doc = new XmlDocument();
            doc.LoadXml("<Configs />");
            foreach (var config in configs)
                Core.ParametrizedObject.WriteTree(config, doc.DocumentElement);

            // File.Create truncates an existing file, so the whole file is rewritten and any
            // config not passed in is dropped.
            using var file = File.Create(path);
            doc.Save(file);
        }
    }
}
