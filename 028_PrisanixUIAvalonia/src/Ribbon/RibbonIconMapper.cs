/*
 * Picks a Material icon kind for a menu item from its link, its object name and its image name.
 * Each is tried in turn, and a plain Rectangle is the last fallback.
 */
using System;
using Material.Icons;

namespace Prisanix.UI.Avalonia.Ribbon;

/// <summary>
/// Сопоставление InterfaceMenuItem → MaterialIconKind.
/// Приоритет:
/// 1) по типу окна, определённому из Link (host):
///    dictionaries → NoteMultiple, journallist → FileDocumentMultiple, serviceslist → Sync, reportlist → Report;
/// 2) по Object (например "Constants" → Tune, "ProcessingList" → Sync, "ReportList" → Report);
/// 3) если есть Image (имя ресурса) — Image;
/// 4) fallback — Rectangle.
/// </summary>
public static class RibbonIconMapper
{
    public static MaterialIconKind ForMenuItem(string? link, string? objectName, string? imageName)
    {
        if (!string.IsNullOrEmpty(link) && Uri.TryCreate(link, UriKind.Absolute, out var uri))
        {
            // The host is lower-cased so matching ignores case. An unknown host falls through to
            // the object-name switch instead of returning.
            switch (uri.Host.ToLowerInvariant())
            {
                case "dictionaries":
                case "dictionary":    return MaterialIconKind.NoteMultiple;
                case "journallist":
                case "journal":       return MaterialIconKind.FileDocumentMultiple;
                case "serviceslist":
                case "processing":
                case "processinglist": return MaterialIconKind.Sync;
                case "reportlist":
                case "report":        return MaterialIconKind.Report;
                case "eventlog":      return MaterialIconKind.MonitorEye;
                case "userslist":     return MaterialIconKind.AccountMultiple;
                case "modulesmanager":return MaterialIconKind.ApplicationBraces;
                case "optionsandservice": return MaterialIconKind.Cog;
                case "document":      return MaterialIconKind.FileDocument;
                case "service":       return MaterialIconKind.CashSync;
            }
        }

        // Object names are matched exactly and case-sensitively, and null matches no case.
        switch (objectName)
        {
            case "Constants":          return MaterialIconKind.Tune;
            case "ProcessingList":     return MaterialIconKind.Sync;
            case "ReportList":         return MaterialIconKind.Report;
            case "JournalList":        return MaterialIconKind.FileDocumentMultiple;
            case "EventLog":           return MaterialIconKind.MonitorEye;
            case "UsersList":          return MaterialIconKind.AccountMultiple;
            case "OptionsAndService":  return MaterialIconKind.Cog;
            case "ModulesManager":     return MaterialIconKind.ApplicationBraces;
            case "NamedLists":
            case "Dictionaries":       return MaterialIconKind.NoteMultiple;
        }

        // A non-empty image name only signals that a resource is named. Its content is not
        // inspected here.
        if (!string.IsNullOrEmpty(imageName))
            return MaterialIconKind.Image;

        // Reached when nothing matched, including when all three arguments are null or empty.
        return MaterialIconKind.Rectangle;
    }
}
