/*
 * WinUI view that, whenever its data context changes, stores that context in
 * WindowProfile.ViewModel and then acts on two dependency properties, both false by default. With
 * IsDetails it applies the refined filter to the details collection and selects the master item in
 * the display grid. With IsDiagram it recreates the layout object for the active layout type and
 * reloads the relational graph into the viewer. Validation errors from view model bindings are
 * logged.
 */
using System.IO.Packaging;

using Windows.ApplicationModel.Email;
using Windows.UI.Notifications;
using Windows.ApplicationModel.DataTransfer;

using CommunityToolkit.WinUI.UI.Controls.TextToolbarSymbols;

using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls.Primitives;

using Devanator;
using TheArtOfDev.HtmlRenderer.WinUI;

using Prisanix.UI.Views;

namespace Prisanix.UI.WinUI;

public sealed partial class DataView : UserControl
{
    public static readonly DependencyProperty IsDetailsProperty =
        DependencyProperty.Register(nameof(IsDetails), typeof(bool), typeof(DataView), new PropertyMetadata(default(bool)));

	public static readonly DependencyProperty IsDiagramProperty =
		DependencyProperty.Register(nameof(IsDiagram), typeof(bool), typeof(DataView), new PropertyMetadata(default(bool)));

	public DataView()
    {
        this.InitializeComponent();
        this.DataContextChanged += OnDataContextChanged;
        this.BindingViewModelError += OnBindingViewModelError;
    }

    public bool IsDetails
    {
        get => (bool)GetValue(IsDetailsProperty);
        set => SetValue(IsDetailsProperty, value);
    }

    public bool IsDiagram
    {
        get { return (bool)GetValue(IsDiagramProperty); }
        set { SetValue(IsDiagramProperty, value); }
    }

    private void OnDataContextChanged(DependencyObject? sender, DataContextChangedEventArgs args)
    {
        // A null data context leaves ViewModel null; a non-null one must be a WindowProfileCore,
        // or the cast throws.
        WindowProfile.ViewModel = (WindowProfileCore)this.DataContext!;
        if (this.IsDetails && WindowProfile.ViewModel!.IsDetailView && WindowProfile.ViewModel.IsFiltered)
        {
			WindowProfile.ViewModel.Details!.QueryFilter = WindowProfile.ViewModel.RefinedQueryFilter;
			WindowProfile.ViewModel!.Details!.NameCollectionView!.Refresh();
            if (WindowProfile.ViewModel!.Details!.MasterItem is not null)
				WindowProfile.ViewModel!.Details!.NameCollectionView.CurrentItem = WindowProfile.ViewModel!.Details!.MasterItem;
            // displayMember is used without a null check here, so it must already refer to the
            // grid when a details context arrives.
            this.displayMember.UnselectAll();
            this.displayMember.SelectedItem = WindowProfile.ViewModel!.Details.NameCollectionView.CurrentItem;
        }
        if(IsDiagram)
        {
            if (WindowProfile.ViewModel?.ViewerSource is not null)
            {
                // Nine layout types are handled, for example Radial2 replaces
                // RadialToScreenLayout; any other value keeps the current layout objects, and only
                // the graph is reloaded.
                switch (WindowProfile.ViewModel!.ActiveLayout)
                {
                    case LayoutTypes.Tree: WindowProfile.ViewModel!.TreeLayout = new(); break;
                    case LayoutTypes.Radial: WindowProfile.ViewModel!.RadialLayout = new(); break;
                    case LayoutTypes.Sugiyama: WindowProfile.ViewModel!.SugiyamaLayout = new(); break;
                    case LayoutTypes.MDS: WindowProfile.ViewModel!.MDSLayout = new(); break;
                    case LayoutTypes.EdgeBased: WindowProfile.ViewModel!.EdgeBasedLayout = new(); break;
                    case LayoutTypes.Layered: WindowProfile.ViewModel!.LayeredFixedLayout = new(); break;
                    case LayoutTypes.LinLog: WindowProfile.ViewModel!.LinLogLayout = new(); break;
                    case LayoutTypes.Radial2: WindowProfile.ViewModel!.RadialToScreenLayout = new(); break;
                    case LayoutTypes.Incremental: WindowProfile.ViewModel!.IncrementalLayout = new(); break;
                }
                WindowProfile.ViewModel!.ViewerSource.Graph = WindowProfile.ViewModel.RelationalDiagram!.GetGraph(); 
            }
        }
    }

	void OnBindingViewModelError(object? sender, ValidationErrorViewModelEventArgs e)
    {
        // Errors without an Error value are ignored; the rest are logged with the error itself as
        // the detail.
        if (e.Error != null)
        {
            NLogger.Error(LViews.Invalid_Input, e.Error);
        }
    }
}
