/*
 * Avalonia view for a data page that, whenever its data context changes, stores that context in
 * the static WindowProfile.ViewModel and then acts on two styled flags, both false by default.
 * With IsDetails it applies the refined filter to the details collection and selects the master
 * item in the display grid. With IsDiagram it recreates the layout object for the active layout
 * type and reloads the relational graph into the viewer. The grid and panels are looked up by part
 * name in OnApplyTemplate, so the selection step reaches the grid only after a template with those
 * parts has been applied.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.IO.Packaging;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using AvalonDraw;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

using Prisanix.UI.Views;
using Prisanix.Data.Core.Actions;
using Prisanix.UI.Business;
using Prisanix.UI.Business.Services;

using AvaloniaDraw.Abstractions;
using Avalonia.Markup.Xaml.MarkupExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisanix.Data.Actions;
using Prisanix.UI.Views;
using Prisanix.Data.Core.Actions;
using Prisanix.UI.Business;
using Prisanix.UI.Business.Services;
using Prisanix.Data.Models;
using Prisanix.Engines;
using Prisanix.Mapping;
using Prisanix.UI.Views;

namespace Prisanix.UI.Avalonia;

public partial class DataView: UserControl
{
    public static readonly StyledProperty<bool> IsDetailsProperty = AvaloniaProperty.Register<DataView, bool>(nameof(IsDetails));
    public static readonly StyledProperty<bool> IsDiagramProperty = AvaloniaProperty.Register<DataView, bool>(nameof(IsDiagram), defaultValue: false);

    /// <summary>
    /// Assigned in OnApplyTemplate from the part named PART_DisplayCollection; it stays null until
    /// then, which the ?. calls in OnDataContextChanged allow for.
    /// </summary>
    private DataGrid? displayMember;
    private Panel? documentContent;
    private Panel? editMember;
    private Panel? diagramMember;
    private Panel? detailsMember;
    /// <summary>
    /// Items source of the cbGroupBy combo box, or null when that source is not an
    /// ObservableCollection of group descriptions.
    /// </summary>
    private ObservableCollection<DataGridGroupDescription>? grouping;
    public DataView()
	{
		InitializeComponent();
		// Subscribed in the constructor, so the handler also runs for the first data context set
		// after construction.
		this.DataContextChanged += OnDataContextChanged;
        this.BindingValidationError += OnBindingValidationError;
    }

    public bool IsDetails
    {
        get { return GetValue(IsDetailsProperty); }
        set { SetValue(IsDetailsProperty, value); }
    }

    public bool IsDiagram
    {
        get { return GetValue(IsDiagramProperty); }
        set { SetValue(IsDiagramProperty, value); }
    }

    private void OnDataContextChanged(object? sender,EventArgs args)
    {
        // The cast throws InvalidCastException when the context is not a WindowProfileCore; a null
        // context sets ViewModel to null, and the IsDetails branch then needs it non-null.
        WindowProfile.ViewModel = (WindowProfileCore)this.DataContext!;
        // All three must hold: the view is in details mode, and the view model reports both a
        // detail view and an active filter.
        if (this.IsDetails && WindowProfile.ViewModel!.IsDetailView && WindowProfile.ViewModel.IsFiltered)
        {
            WindowProfile.ViewModel.Details!.QueryFilter = WindowProfile.ViewModel.RefinedQueryFilter;
            // The refresh runs after the filter is copied so the view is re-evaluated with it, and
            // the master item is made current only afterwards, against the refreshed view.
            WindowProfile.ViewModel!.Details!.NameCollectionView!.Refresh();
            if (WindowProfile.ViewModel!.Details!.MasterItem is not null)
                WindowProfile.ViewModel!.Details!.NameCollectionView.CurrentItem = WindowProfile.ViewModel!.Details!.MasterItem;
            // Clearing first leaves only the current item selected; with no master item this
            // selects whatever the refreshed view has as its current item.
            this.displayMember?.UnselectAll();
            this.displayMember?.SelectedItem = WindowProfile.ViewModel!.Details.NameCollectionView.CurrentItem;
        }
        if(IsDiagram)
        {
            if (WindowProfile.ViewModel?.ViewerSource is not null)
            {
                // A new layout object is created only for the active layout type, for example
                // Radial replaces RadialLayout and leaves TreeLayout as it was; any value without
                // a case keeps all existing layout objects.
                switch (WindowProfile.ViewModel!.ActiveLayout)
                {
                    case LayoutTypes.Tree:
                        WindowProfile.ViewModel!.TreeLayout = new();
                        break;
                    case LayoutTypes.Radial:
                        WindowProfile.ViewModel!.RadialLayout = new();
                        break;
                    case LayoutTypes.Sugiyama:
                        WindowProfile.ViewModel!.SugiyamaLayout = new();
                        break;
                    case LayoutTypes.MDS:
                        WindowProfile.ViewModel!.MDSLayout = new();
                        break;
                    case LayoutTypes.EdgeBased:
                        WindowProfile.ViewModel!.EdgeBasedLayout = new();
                        break;
                }
                // The graph is reloaded after any layout choice, so RelationalDiagram must be
                // non-null whenever ViewerSource is set.
                WindowProfile.ViewModel!.ViewerSource.Graph = WindowProfile.ViewModel.RelationalDiagram!.GetGraph();
            }
        }
    }

    void OnBindingValidationError(object? sender, DataGridCellErrorEventArgs e)
    {
        // Only errors that carry an exception are logged, with the exception message; all others
        // are ignored.
        if (e.Exception != null)
        {
            NLogger.Error(LViews.Invalid_Input,e.Exception.Message);
        }
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // The first Panel in the logical tree is the scope for all part lookups; if none is found,
        // every part field stays null.
        documentContent = this.FindLogicalDescendantOfType<Panel>(true) as Panel;
        if (documentContent != null)
        {
            displayMember = documentContent.FindControl<DataGrid>("PART_DisplayCollection")!;
            editMember = documentContent.FindControl<Panel>("PART_EditPanel");
            diagramMember = documentContent.FindControl<Panel>("PART_DesignPanel")!;
            detailsMember = documentContent.FindControl<Panel>("PART_DetailsPanel")!;
            // Once the panel is found, a combo box named cbGroupBy must exist, otherwise reading
            // ItemsSource throws NullReferenceException.
            grouping = documentContent.FindControl<ComboBox>("cbGroupBy")!.ItemsSource as ObservableCollection<DataGridGroupDescription>;
        }
    }
    protected override void OnInitialized()
    {
        base.OnInitialized();
    }
}
