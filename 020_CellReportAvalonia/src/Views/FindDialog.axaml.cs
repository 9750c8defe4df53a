/*
 * A find dialog window that loads its markup when constructed and, when given a display presenter,
 * uses a view model built from that presenter as its binding source; the close handler dismisses
 * it.
 */
#pragma warning disable CS0028
#pragma warning disable CS0105
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using CellReport.Avalonia.ViewModels;
using CellReport.Avalonia.Views;
using CellReport.Presenters;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
namespace CellReport.Avalonia.Views
{
    public partial class FindDialog : global::Avalonia.Controls.Window
    {
        public FindDialog()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Chaining to the parameterless constructor loads the markup first, so the view model is
        /// assigned only after the controls exist.
        /// </summary>
        public FindDialog(BaseDisplayPresenter presenter) : this()
        {
            DataContext = new FindDialogViewModel(presenter);
        }
        /// <summary>
        /// AvaloniaXamlLoader builds this window's controls from its companion markup.
        /// </summary>
        private void InitializeComponent()
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        /// <summary>
        /// Close is called without a result argument, so the dialog returns no value to a caller
        /// awaiting it.
        /// </summary>
        private void OnCloseClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close();
        }
    }
}
