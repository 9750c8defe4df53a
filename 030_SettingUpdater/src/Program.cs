/*
 * Adds, updates or removes one child element of an XML file's root, matched on its Provider and
 * Name attributes, as directed by command-line switches. Main reads each switch through
 * GetCommandLineArgument, which scans the process command line. The file is written back only when
 * an element is changed, added or removed.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;

namespace SettingUpdater {
    class Program {
        static void Main(string[] args) {
            // The args parameter is only checked for being empty, because switch values come from
            // Environment.GetCommandLineArgs.
            if (args.Length == 0) {
                return;
            }
            string action = GetCommandLineArgument("-action", "AddOrUpdate");
            string filePath = GetCommandLineArgument("-file", "");
            string provider = GetCommandLineArgument("-provider", "");
            string name = GetCommandLineArgument("-name", "");
            string filename = GetCommandLineArgument("-path", "");
            string sqlserver = GetCommandLineArgument("-server", "");
            string database = GetCommandLineArgument("-database", "");

            // A missing -file switch or a path that does not exist ends the run without creating a
            // file.
            if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath)) {
                return;
            }

            XDocument doc = XDocument.Load(filePath);

            if (action == "AddOrUpdate") {
                // The first match needs both Provider and Name to equal the given values, compared
                // case-sensitively, so an omitted switch ("") matches an empty attribute.
                var existingServer = doc.Root.Elements().FirstOrDefault(e =>
                e.Attributes().Any(a => a.Name == "Provider" && a.Value == provider) &&
                e.Attributes().Any(a => a.Name == "Name" && a.Value == name));
                // An existing entry gets the given path, server and database.
                if (existingServer != null) {
                    existingServer.SetAttributeValue("FileName", filename);
                    existingServer.SetAttributeValue("SqlServer", sqlserver);
                    existingServer.SetAttributeValue("Database", database);
                    doc.Save(filePath);
                } else {
                    // A new entry takes its Provider, Name, FileName, SqlServer and Database
                    // values from the switches, and fixed values for the other attributes.
                    doc.Root.Add(
                        new XElement("ServerConfig",
            new XAttribute("UseLogDatabase", "False"),
            new XAttribute("Provider", provider),
            new XAttribute("Name", name),
            new XAttribute("FileName", filename),
            new XAttribute("SqlServer", sqlserver),
            new XAttribute("Database", database),
            new XAttribute("User", ""),
            new XAttribute("Password", "rGtZDjjSh+nzws+S+GaArQ=="))
            );
                    doc.Save(filePath);
                }

                return;
            } else {
                // Any action other than exactly "AddOrUpdate", such as "Remove" or "addorupdate",
                // deletes the first match.
                var existingServer = doc.Root.Elements().FirstOrDefault(e =>
                e.Attributes().Any(a => a.Name == "Provider" && a.Value == provider) &&
                e.Attributes().Any(a => a.Name == "Name" && a.Value == name));
                if (existingServer != null) {
                    existingServer.Remove();
                    doc.Save(filePath);
                }
            }

        }

        public static string GetCommandLineArgument(string argName, string defaultValue = "") {
            var args = Environment.GetCommandLineArgs();

            // Check if X exists in args
            if (args.Any(a => a.Equals(argName, StringComparison.OrdinalIgnoreCase))) {
                // Find the value of X
                var value = args.FirstOrDefault(a => a.Equals(argName, StringComparison.OrdinalIgnoreCase));
                var index = Array.IndexOf(args, value);
                // A switch given as the last token falls back to the default. For "app -file a.xml
                // -NAME x", "-name" matches at index 3 and "x" is returned.
                if (index >= 0 && index < args.Length - 1) {
                    return args[index + 1];
                }
            }
            // Return the default value if X or its value is not found
            return defaultValue;
        }
    }
}
