/*
 * Connects an OrgStructDocumentViewModel to a modal editor: whenever the data context becomes such
 * a view model, it receives a callback that opens an OrgStructEditWindow preloaded with the item,
 * and when the view loads, the current view model is initialized.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Prisanix.UI.Avalonia.OrgStruct
{
    public partial class OrgStructView : UserControl
    {
        public OrgStructView()
        {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is OrgStructDocumentViewModel vm)
                vm.Initialize();
        }

        private void OnDataContextChanged(object sender, System.EventArgs e)
        {
            // Reassigning on every data context change gives each newly set view model the editor
            // callback.
            if (DataContext is OrgStructDocumentViewModel vm)
                vm.EditItemAsync = EditItemAsync;
        }

        private async Task<Prisanix.Objects.OrgStructObject> EditItemAsync(Prisanix.Objects.OrgStructObject item)
        {
            var parent = TopLevel.GetTopLevel(this) as Window;

            var editor = new OrgStructEditWindow();
            editor.Load(item);

            var result = await (parent != null ? editor.ShowDialog<bool>(parent) : editor.ShowDialog<bool>(null));

            // A false dialog result yields null; otherwise the editor's Result is returned.
            return result ? editor.Result : null;
        }
    }
}
