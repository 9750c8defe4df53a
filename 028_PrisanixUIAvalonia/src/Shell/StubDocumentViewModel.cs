/*
 * Concrete tab that adds a fixed Target string, turning null into empty.
 */
namespace Prisanix.UI.Avalonia.Shell;

public sealed class StubDocumentViewModel : ShellDocumentViewModel
{
    public StubDocumentViewModel(string title, string target) : base(title)
    {
        Target = target ?? string.Empty;
    }

    public string Target { get; }
}
