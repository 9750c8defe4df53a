/*
 * Settings row holding a work folder path and two boolean flags.
 */
namespace Prisanix.UI.Avalonia.ViewModels
{
    public sealed class WorkFolderItem
    {
        public bool Use { get; set; }

        public bool AfterModules { get; set; }

        public string Path { get; set; } = null!;
    }
}
