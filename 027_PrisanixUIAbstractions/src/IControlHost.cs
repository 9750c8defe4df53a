namespace Prisanix.UI.Abstractions;

/// <summary>
/// Host facade letting controls reach back into their UI host.
/// </summary>
public interface IControlHost
{
    /// <summary>
    /// owner is optional and untyped, so hosts without a console source can pass null.
    /// </summary>
    void WriteToConsole(Console.ConsoleMessage message, object? owner = null);
}
