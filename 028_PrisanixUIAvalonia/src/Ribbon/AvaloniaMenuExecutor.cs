using System;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Ribbon;

public static class AvaloniaMenuExecutor
{
    public static string Describe(InterfaceMenuItem? item)
    {
        if (item is null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrEmpty(item.Link?.Trim()))
        {
            return item.Link.Trim();
        }

        var objectName = item.Object;
        var formName = item.Form;
        switch (objectName)
        {
            case "Constants":
            case "UsersList":
            case "ProcessingList":
            case "ModulesManager":
            case "ReportList":
            case "NamedLists":
            case "JournalList":
            case "EventLog":
            case "OptionsAndService":
            case "Dictionaries":
                return $"prisanix://{objectName}";
            case "Processing":
            case "Report":
            case "Journal":
                return $"prisanix://{objectName}/{formName}";
        }

        var parts = objectName?.Split('.');
        if (parts is { Length: 2 })
        {
            switch (parts[0])
            {
                case "Dictionary":
                case "Справочник":
                    return $"prisanix://Dictionary/{parts[1]}/List";
                case "Document":
                case "Документ":
                    return $"prisanix://Document/{parts[1]}/New";
            }
        }

        // The fallback is display text, not a URI, so every parser and predicate here returns
        // false for it unless the text equals a bare object name.
        return L.Text(item.Name);
    }

    public static bool IsUsersList(string? target)
    {
        return IsPrisanixHost(target, "userslist", "UsersList");
    }

    public static bool IsModulesManager(string? target)
    {
        return IsPrisanixHost(target, "modulesmanager", "ModulesManager");
    }

    public static bool IsOptionsAndService(string? target)
    {
        return IsPrisanixHost(target, "optionsandservice", "OptionsAndService");
    }

    public static bool IsOrgStruct(string? target)
    {
        return IsPrisanixHost(target, "orgstruct", "OrgStruct");
    }

    public static bool IsRolesAndInterfaces(string? target)
    {
        return IsPrisanixHost(target, "rolesandinterfaces", "RolesAndInterfaces");
    }

    public static bool IsEventLog(string? target)
    {
        return IsPrisanixHost(target, "eventlog", "EventLog");
    }

    public static bool IsDictionaries(string? target)
    {
        return IsPrisanixHost(target, "dictionaries", "Dictionaries");
    }

    public static bool IsConstants(string? target)
    {
        return IsPrisanixHost(target, "constants", "Constants");
    }

    public static bool IsJournalList(string? target)
    {
        return IsPrisanixHost(target, "journallist", "JournalList");
    }

    /// <summary>
    /// Two hosts, and two bare names, count as the processing list, matching the two hosts that
    /// TryParseProcessing accepts.
    /// </summary>
    public static bool IsProcessingList(string? target)
    {
        return IsPrisanixHost(target, "processinglist", "ProcessingList") ||
            IsPrisanixHost(target, "serviceslist", "ServicesList");
    }

    public static bool IsReportList(string? target)
    {
        return IsPrisanixHost(target, "reportlist", "ReportList");
    }

    public static bool TryParseProcessing(string? target, out string? formName)
    {
        formName = null;
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        if (!Uri.TryCreate(target.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "prisanix", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(uri.Host, "processing", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Host, "service", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var parts = uri.AbsolutePath.Trim('/').Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 1)
        {
            return false;
        }

        formName = Uri.UnescapeDataString(parts[0]);
        return !string.IsNullOrEmpty(formName);
    }

    /// <summary>
    /// Follows the same steps as TryParseProcessing but accepts only the "report" host.
    /// </summary>
    public static bool TryParseReport(string? target, out string? formName)
    {
        formName = null;
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        if (!Uri.TryCreate(target.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "prisanix", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, "report", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var parts = uri.AbsolutePath.Trim('/').Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 1)
        {
            return false;
        }

        formName = Uri.UnescapeDataString(parts[0]);
        return !string.IsNullOrEmpty(formName);
    }

    public static bool TryParseDocumentNew(string? target, out string? documentName)
    {
        documentName = null;
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        if (!Uri.TryCreate(target.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "prisanix", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, "document", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var parts = uri.AbsolutePath.Trim('/').Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !string.Equals(parts[1], "New", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        documentName = Uri.UnescapeDataString(parts[0]);
        return !string.IsNullOrEmpty(documentName);
    }

    public static bool TryParseDocumentOpen(string? target, out Guid code)
    {
        code = Guid.Empty;
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        if (!Uri.TryCreate(target.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "prisanix", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, "document", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var parts = uri.AbsolutePath.Trim('/').Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        // A single segment must itself be a Guid. Guid.TryParse leaves code as Guid.Empty when
        // parsing fails.
        if (parts.Length == 1)
        {
            return Guid.TryParse(Uri.UnescapeDataString(parts[0]), out code);
        }

        // Segments beyond the second are ignored, so "open/{guid}/x" still parses the Guid.
        if (parts.Length >= 2 &&
            string.Equals(parts[0], "open", StringComparison.OrdinalIgnoreCase))
        {
            return Guid.TryParse(Uri.UnescapeDataString(parts[1]), out code);
        }

        return false;
    }

    /// <summary>
    /// Follows the same steps as TryParseReport but accepts the "journal" host.
    /// </summary>
    public static bool TryParseJournal(string? target, out string? formName)
    {
        formName = null;
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        if (!Uri.TryCreate(target.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "prisanix", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, "journal", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var parts = uri.AbsolutePath.Trim('/').Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 1)
        {
            return false;
        }

        formName = Uri.UnescapeDataString(parts[0]);
        return !string.IsNullOrEmpty(formName);
    }

    public static bool TryParseDictionaryList(string? target, out string? dictionaryName, out string? formName)
    {
        dictionaryName = null;
        formName = null;
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        if (!Uri.TryCreate(target.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "prisanix", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, "dictionary", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var parts = uri.AbsolutePath.Trim('/').Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !string.Equals(parts[1], "List", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        dictionaryName = Uri.UnescapeDataString(parts[0]);
        formName = parts.Length >= 3 ? Uri.UnescapeDataString(parts[2]) : null;
        return !string.IsNullOrEmpty(dictionaryName);
    }

    /// <summary>
    /// Checks whether a target names the given built-in screen. It accepts either a prisanix URI
    /// with that host or the plain object name, ignoring case and surrounding whitespace.
    /// </summary>
    private static bool IsPrisanixHost(string? target, string host, string objectName)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        if (Uri.TryCreate(target.Trim(), UriKind.Absolute, out var uri) &&
            string.Equals(uri.Scheme, "prisanix", StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase);
        }

        // A bare object name such as "UsersList" also matches. A prisanix URI with a different
        // host returns false above and never reaches this comparison.
        return string.Equals(target.Trim(), objectName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The message inserts a newline and the Describe result into the localized
    /// "#Avalonia/Main/MenuNotPorted" text. A null item gives an empty target.
    /// </summary>
    public static string NotPortedMessage(InterfaceMenuItem? item)
    {
        var target = Describe(item);
        return L.Format("#Avalonia/Main/MenuNotPorted", Environment.NewLine, target);
    }
}
