/*
 * Code-behind for a journal user control whose layout and bindings are defined entirely in XAML.
 * The constructor only loads that markup, and no DataContext is set here, so bindings resolve
 * against one assigned or inherited from outside.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Prisanix.UI.Avalonia.Journals;

public partial class JournalView : UserControl
{
    public JournalView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// These attributes silence the trimming and AOT warnings that come from loading XAML at
    /// runtime.
    /// </summary>
    [SuppressMessage("Trimming", "IL2026:Call to '[Avalonia]Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(Object)' can break functionality when trimming application code. If the object being loaded has a DataType defined it's used to bind source generated compiled bindings. Use ILLink descriptors to preserve types used in types described in DataType defined in the object to prevent trimming from breaking the functionality.", Justification = "<Pending>")]
    [SuppressMessage("AOT", "IL3050:Using member 'Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(Object)' which has 'RequiresDynamicCodeAttribute' can break functionality when AOT compiling.", Justification = "<Pending>")]
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
