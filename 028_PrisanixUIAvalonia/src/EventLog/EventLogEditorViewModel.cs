/*
 * Wraps fields, metadata object types and log entry types as display items for event log choice
 * lists, with each item's text taken from the localization helper L. Field and object-type items
 * return that text from ToString, so a list control can show them without a template.
 */
using Prisanix.Log;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.EventLog;

public sealed class EventLogFieldItem
{
    public EventLogFieldItem(Field field)
    {
        Field = field;
        // A null field gives a null DisplayName instead of throwing.
        DisplayName = field?.FieldName;
    }

    public Field Field { get; }
    public string DisplayName { get; }

    public override string ToString() => DisplayName;
}

public sealed class EventLogObjectTypeItem
{
    /// <summary>
    /// Metadata stays null for the "All" entry.
    /// </summary>
    private EventLogObjectTypeItem()
    {
        DisplayName = L.Get("#EventLog/All");
    }

    private EventLogObjectTypeItem(BaseMetadata metadata)
    {
        Metadata = metadata;
        // Dictionaries and documents get a localized kind and a dot as a prefix; ObjectName is
        // used when L.Text returns null for LocalName.
        DisplayName = (metadata is DictionaryMetadata ? L.Get("#Dictionary") + "." :
                       metadata is DocumentMetadata   ? L.Get("#Document") + "." :
                       "") + (L.Text(metadata.LocalName) ?? metadata.ObjectName);
    }

    public BaseMetadata Metadata { get; }
    public string DisplayName { get; }

    public override string ToString() => DisplayName;

    public static EventLogObjectTypeItem CreateAll() => new();
    public static EventLogObjectTypeItem Create(BaseMetadata metadata) => new(metadata);
}

/// <summary>
/// Имена типов события для отображения в журнале.
/// </summary>
internal static class EventLogTypeNames
{
    /// <summary>
    /// A LogType with no arm here maps to an empty string.
    /// </summary>
    public static string Get(LogType type) => type switch
    {
        LogType.Message => L.Get("#EventLog/Message"),
        LogType.Warning => L.Get("#EventLog/Warning"),
        LogType.Error => L.Get("#Error"),
        LogType.Changes => L.Get("#EventLog/Change"),
        _ => string.Empty,
    };
}
