/*
 * Shows what one document did in the accounting registers. The user picks a register by name, and
 * the view model builds read-only columns from that register's metadata. It then loads the rows
 * whose document field equals this document's code. Choosing a register runs SetRegister, which
 * replaces Columns and DataSource together and then raises GridLayoutChanged so the view can
 * rebuild its grid. The ShowCodes toggle switches the non-image columns and the document caption
 * between raw codes and display text. Printing goes through a delegate the view supplies, and
 * PrintFromGrid turns a grid into a report and opens it in a viewer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Reports;
using Prisanix.UI.Avalonia.ServiceForms;
using Prisanix.UI.Avalonia.Shell;
using Material.Icons;
using System.Collections.ObjectModel;

namespace Prisanix.UI.Avalonia.Documents
{
    public partial class DocumentActionsDocumentViewModel : ShellDocumentViewModel
    {
        private readonly AvaloniaWindowsManager _windows;
        private readonly Guid _documentCode;
        /// <summary>
        /// Loaded on the first register switch and reused after that; while it is still null,
        /// UpdateDocumentText shows an empty caption.
        /// </summary>
        private DocumentHeaderObject _doc;

        public DocumentActionsDocumentViewModel(Guid documentCode, IReadOnlyList<string> registerNames, AvaloniaWindowsManager windows)
            : base(L.Get("#DocumentActions/Actions"))
        {
            _documentCode = documentCode;
            _windows = windows ?? throw new ArgumentNullException(nameof(windows));
            // A null list of names counts as empty, which leaves no register selected and the grid
            // with no columns or data.
            RegisterNames = new ObservableCollection<string>(registerNames ?? Array.Empty<string>());
            Columns = new List<AvaloniaGridColumn>();

            // Assigning the first name raises OnSelectedRegisterChanged, so the first register is
            // queried while the constructor runs.
            if (RegisterNames.Count > 0)
                SelectedRegister = RegisterNames[0];
        }

        public ObservableCollection<string> RegisterNames { get; }

        public IList<AvaloniaGridColumn> Columns { get; private set; }

        // Возникает после смены набора колонок и источника данных
        public event EventHandler GridLayoutChanged;

        [ObservableProperty]
        private string _selectedRegister;

        [ObservableProperty]
        private string _documentText = string.Empty;

        [ObservableProperty]
        private bool _showCodes;

        [ObservableProperty]
        private object _dataSource;

        /// <summary>
        /// Set by the view. ShowCodes changes call it so cells redraw with the new ShowRawData
        /// flags, and while it is null nothing is redrawn.
        /// </summary>
        public Action RefreshGrid { get; set; }

        public Action PrintRequested { get; set; }

        [RelayCommand]
        private void ToggleShowCodes()
        {
            ShowCodes = !ShowCodes;
        }

        [RelayCommand]
        private void PrintList()
        {
            PrintRequested?.Invoke();
        }

        // Формирует отчёт по таблице через GridViewReportExporter и открывает его просмотр.
        public void PrintFromGrid(AvaloniaGridView grid)
        {
            if (grid == null)
                return;

            // The report gets one description line with the caption as it is shown now, so with
            // ShowCodes on it prints the document code.
            var description = new[] { L.Get("#Document") + ": " + DocumentText };

            var report = GridViewReportExporter.ExportToReport(grid, Title, description);
            _windows.Show(new ReportViewDocumentViewModel(report));
        }

        partial void OnSelectedRegisterChanged(string value)
        {
            if (!string.IsNullOrEmpty(value))
                SetRegister(value);
        }

        partial void OnShowCodesChanged(bool value)
        {
            foreach (var column in Columns)
            {
                // Image columns keep their icon rendering, and only the other columns switch
                // between raw value and display text.
                if (column is not AvaloniaImageColumn)
                    column.ShowRawData = value;
            }

            UpdateDocumentText();
            RefreshGrid?.Invoke();
        }

        private void SetRegister(string regName)
        {
            // The header is fetched only once per view model, and each later register switch
            // reuses it.
            _doc ??= KApp.Context.Repository.GetDocumentHeader(_documentCode);

            Title = L.Get("#DocumentActions/Actions") + " \"" + regName + "\"";

            UpdateDocumentText();

            var columns = new List<AvaloniaGridColumn>();
            object dataSource = null;

            // If no register has this name, no query runs and the grid gets an empty column list
            // and a null data source.
            var meta = KApp.Context.Metadata.Registers.FirstOrDefault(r => r.ObjectName == regName);

            if (meta != null)
            {
                var q = new Query.QueryCriteria(regName);

                foreach (Field field in meta.Fields)
                {
                    // Every field is selected, including the document and date fields that get no
                    // column and fields whose type CreateColumn does not map.
                    q.Select(field.FieldName);

                    if (field.DbFieldName == meta.ActionField)
                    {
                        // The action field is drawn with this icon pair instead of its value, and
                        // OnShowCodesChanged leaves it alone.
                        columns.Add(new AvaloniaImageColumn
                        {
                            FieldName = field.FieldName,
                            Icons = new[] { MaterialIconKind.PlusCircle, MaterialIconKind.MinusCircle }
                        });
                    }
                    else if (field.DbFieldName != meta.DocumentField && field.DbFieldName != meta.DateTimeField)
                    {
                        var col = CreateColumn(field);

                        if (col is not null)
                        {
                            // New columns take the current ShowCodes state, so switching registers
                            // keeps the chosen display mode.
                            col.ShowRawData = ShowCodes;
                            columns.Add(col);
                        }
                    }
                }

                // Rows are limited to this document, and its code is passed as the @DocCode
                // parameter.
                q.Where(meta.DocumentField + " = @DocCode", _documentCode);
                dataSource = KApp.Context.Repository.ExecuteQuery(q);
            }

            // Columns is set before DataSource, and the event fires only after both are set, so a
            // listener never sees new data with old columns.
            Columns = columns;
            DataSource = dataSource;

            GridLayoutChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateDocumentText()
        {
            if (_doc == null)
            {
                DocumentText = string.Empty;
                return;
            }

            // With codes on, the caption shows the document's Code; otherwise it shows the
            // header's own text form.
            DocumentText = ShowCodes ? _doc.Code.ToString() : _doc.ToString();
        }

        private static AvaloniaGridColumn CreateColumn(Field field)
        {
            switch (field.TypeId)
            {
                case FieldTypeId.Int32:
                case FieldTypeId.Decimal:
                    // Scale stays 0 unless the field is a DecimalField. So Int32 columns are 60
                    // wide, and a decimal with scale 2 gets 60 + 2 * 5 = 70.
                    int scale = 0;
                    if (field is DecimalField df)
                        scale = df.Scale;

                    int width = 60 + scale * 5;
                    return new AvaloniaDecimalColumn
                    {
                        FieldName = field.FieldName,
                        HeaderText = field.FieldName,
                        DecimalScale = scale,
                        CanSort = true,
                        Width = width,
                        CustomWidth = true,
                        ActualWidth = width,
                        ReadOnly = true,
                    };

                case FieldTypeId.DateTime:
                    return new AvaloniaDateTimeColumn
                    {
                        FieldName = field.FieldName,
                        HeaderText = field.FieldName,
                        CanSort = true,
                        Width = 130,
                        CustomWidth = true,
                        ActualWidth = 130,
                        ReadOnly = true,
                    };

                case FieldTypeId.Boolean:
                    return new AvaloniaCheckBoxColumn
                    {
                        FieldName = field.FieldName,
                        HeaderText = field.FieldName,
                        CanSort = true,
                        Width = 35,
                        CustomWidth = true,
                        ActualWidth = 35,
                        ReadOnly = true,
                    };

                case FieldTypeId.String:
                    return new AvaloniaTextColumn
                    {
                        FieldName = field.FieldName,
                        HeaderText = field.FieldName,
                        CanSort = true,
                        ReadOnly = true,
                    };
                case FieldTypeId.LinkToDictionary:
                    return new AvaloniaLinkToDictionaryColumn
                    {
                        FieldName = field.FieldName,
                        HeaderText = field.FieldName,
                        DictionaryName = ((DictionaryField)field).DictionaryName,
                        CanSort = true,
                        ReadOnly = true,
                        ShowSelectButton = false,
                        ShowClearButton = false,
                    };
                case FieldTypeId.Domain:
                    return new AvaloniaComboBoxColumn
                    {
                        FieldName = field.FieldName,
                        HeaderText = field.FieldName,
                        DomainName = ((DomainField)field).DomainName,
                        CanSort = true,
                        ReadOnly = true,
                    };
                case FieldTypeId.LinkToDocument:
                case FieldTypeId.LinkToAnyDocument:
                    return new AvaloniaLinkToDocumentColumn
                    {
                        FieldName = field.FieldName,
                        HeaderText = field.FieldName,
                        CanSort = true,
                    };
            }

            // Other field types get no column, and SetRegister skips them, but they stay in the
            // query.
            return null;
        }
    }
}
