/*
 * Read-only display copy of a console message for the log list, with the row icon chosen from its
 * type.
 */
using System;
using Material.Icons;

namespace Prisanix.UI.Avalonia.Shell;

/// <summary>
/// Item shown in the console list.
/// </summary>
public sealed class ConsoleMessageItem
{
    public DateTime MessageDateTime { get; init; }
    public Console.MessageType Type { get; init; }
    public string Message { get; init; }
    public string Details { get; init; }

    /// <summary>Leading icon for the log row (error / warning / info).</summary>
    public MaterialIconKind IconKind => Type switch
    {
        Console.MessageType.Error => MaterialIconKind.AlertCircle,
        Console.MessageType.Warning => MaterialIconKind.Alert,
        _ => MaterialIconKind.Information,
    };

    /// <summary>
    /// Null Message and Details become empty strings, so bindings never see null. The message
    /// itself must not be null; Write drops null before this is reached.
    /// </summary>
    public static ConsoleMessageItem From(Console.ConsoleMessage message)
    {
        return new ConsoleMessageItem
        {
            MessageDateTime = message.MessageDateTime,
            Type = message.Type,
            Message = message.Message ?? string.Empty,
            Details = message.Details ?? string.Empty,
        };
    }
}
