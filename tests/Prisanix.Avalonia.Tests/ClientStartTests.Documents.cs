using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.UI.Avalonia.Controls.Calculator;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Documents;
using Prisanix.UI.Avalonia.EventLog;
using Prisanix.UI.Avalonia.ExcelImport;
using Prisanix.UI.Avalonia.Filters;
using Prisanix.UI.Avalonia.Forms;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Journals;
using Prisanix.UI.Avalonia.ServiceForms;
using Prisanix.UI.Avalonia.Shell;
using Prisanix.UI.Avalonia.ViewModels;
using Xunit;

namespace Prisanix.Avalonia.Tests;

/// <summary>The client's document jobs: journal, table part, report, processing form.</summary>
public partial class ClientStartTests
{
    [Fact]
    public void IncomeJournalShowsTheDocumentsOfItsPeriodAndFilter()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Reader", "secret");
            var main = await LogInAsync("Reader");
            var windows = ((MainViewModel)main.DataContext!).Windows;
            // The two documents differ only in their comment, and the filter below tells them
            // apart by it.
            var first = SaveIncome("Journal first");
            var second = SaveIncome("Journal second");

            // The journal opened by its link shows the documents of today.
            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://Journal/IncomeJournal");
            var journal = windows.Windows.OfType<JournalDocumentViewModel>().Single().JournalControl;
            Assert.Contains(first, JournalCodes(journal));
            Assert.Contains(second, JournalCodes(journal));

            // Filter: the comment contains "first".
            var filtering = journal.FilterCommand.ExecuteAsync(null);
            var filter = await OwnedAsync<JournalFilterWindow>(main);
            // The condition on Comment with the value "first" matches "Journal first" only.
            filter.ViewModel.SelectedAvailableField = filter.ViewModel.AvailableFields.Single(f => f.FieldName == "Comment");
            filter.ViewModel.AddFieldCommand.Execute(null);
            filter.ViewModel.SelectedCondition.Value = "first";
            filter.ViewModel.ApplyCommand.Execute(null);
            await filtering;
            Assert.Equal(new[] { first }, JournalCodes(journal));

            // Period: yesterday holds none of them.
            await journal.ClearFilterCommand.ExecuteAsync(null);
            var choosing = journal.IntervalCommand.ExecuteAsync(null);
            var period = await OwnedAsync<JournalPeriodWindow>(main);
            // The period runs from yesterday's midnight to one second before today's midnight,
            // which excludes the documents saved today.
            period.ViewModel.Period.StartDateTime = DateTime.Today.AddDays(-1);
            period.ViewModel.Period.EndDateTime = DateTime.Today.AddSeconds(-1);
            period.ViewModel.OkCommand.Execute(null);
            await choosing;
            Assert.Empty(JournalCodes(journal));
            main.Close();
        });
    }

    [Fact]
    public void JournalEventLogOfASecondDocumentShowsThatDocument()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Logger", "secret");
            var main = await LogInAsync("Logger");
            var windows = ((MainViewModel)main.DataContext!).Windows;
            var first = SaveIncome("Log first");
            var second = SaveIncome("Log second");
            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://Journal/IncomeJournal");
            var journal = windows.Windows.OfType<JournalDocumentViewModel>().Single().JournalControl;

            // The event log of the first document, then of the second: the active log is the second's.
            foreach (var code in new[] { first, second })
            {
                // The row is picked by the code's index in the journal's current data. Each
                // ShowEventLogCommand opens a log window, and the one opened last must be the
                // active window.
                journal.SelectedIndex = JournalCodes(journal).IndexOf(code);
                await journal.ShowEventLogCommand.ExecuteAsync(null);
            }
            Assert.Equal(second.ToString(), ((EventLogDocumentViewModel)windows.ActiveWindow).ObjectCode);
            main.Close();
        });
    }

    [Fact]
    public void IncomeTablePartAddsALineThroughItsAddSequence()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Filler", "secret");
            var main = await LogInAsync("Filler");
            var good = KApp.Context.Repository.CreateDictionaryItem("Goods");
            good.Name = "Washers";
            KApp.Context.Repository.SaveChanges(good);
            var (form, part) = await NewIncomeAsync(main);

            // The Add button: the good is picked from its list, the quantity entered, the line added.
            var adding = part.AddDefaultCommand.ExecuteAsync(null);
            var list = ((DictionaryListDocumentViewModel)(await OwnedAsync<DictionaryListFormWindow>(main)).DataContext!).ListControl;
            await list.SetToElementAsync(good.Code);
            list.SelectElementCommand.Execute(null);
            var digit = await OwnedAsync<Window>(main);
            digit.GetLogicalDescendants().OfType<CalculatorControl>().Single().Value = 4m;
            await PressDefaultButtonAsync(main);
            await adding;
            var table = form.Document.Tables[0];
            Assert.Equal(1, table.Count);
            Assert.Equal(good.Code, Convert.ToInt32(table["Good"].GetValue()));
            Assert.Equal(4m, Convert.ToDecimal(table["Quantity"].GetValue()));
            main.Close();
        });
    }

    [Fact]
    public void GoodsIncomeSavedAfterALineWasAddedStoresTheTotalOfItsLines()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Totaller", "secret");
            var main = await LogInAsync("Totaller");
            // A Приход товаров of the module with a line of Хлеб 2 × 25, saved and opened.
            var form = await GoodsIncomeOpenAsync(main);
            var part = (DocTablePartViewModel)((Control)form.FormContent).GetLogicalDescendants().OfType<DocTablePartView>().Single().DataContext!;

            // The Add button: Чай picked from its list, the quantity 20 and the sum 600 entered, then Save.
            var adding = part.AddDefaultCommand.ExecuteAsync(null);
            var list = ((DictionaryListDocumentViewModel)(await OwnedAsync<DictionaryListFormWindow>(main)).DataContext!).ListControl;
            await list.SetToElementAsync(AddModuleGood("Чай"));
            list.SelectElementCommand.Execute(null);
            // Two calculator prompts come in turn, the quantity and then the sum. Each loop waits
            // up to 5 s for a calculator window, enters the value and presses OK. It then waits
            // for the owned windows to close, so that Single finds only the next prompt.
            foreach (var value in new[] { 20m, 600m })
            {
                for (var i = 0; i < 100 && !main.OwnedWindows.Any(w => w.GetLogicalDescendants().OfType<CalculatorControl>().Any()); i++)
                    await Task.Delay(50);
                main.OwnedWindows.Single().GetLogicalDescendants().OfType<CalculatorControl>().Single().Value = value;
                await PressDefaultButtonAsync(main);
                for (var i = 0; i < 100 && main.OwnedWindows.Count > 0; i++)
                    await Task.Delay(50);
            }
            await adding;
            // The line added by the opening helper plus the Чай line make 2.
            Assert.Equal(2, form.Document.Tables[0].Count);
            Assert.Null(await DialogOfAsync(main, form.SaveCommand.ExecuteAsync(null)));
            // The stored total is 2 × 25 for Хлеб plus the entered 600 for Чай, which is 650.
            Assert.Equal(650m, KApp.Context.Repository.GetDocument(form.Document.Code).Amount);
            main.Close();
        });
    }

    /// <summary>Test data: a good of the module's Товары in pieces, saved; returns its code.</summary>
    private static int AddModuleGood(string name)
    {
        // A new unit "шт" is created on each call, and the good refers to it by code.
        var unit = KApp.Context.Repository.CreateDictionaryItem("Единицы измерения");
        unit.Name = "шт";
        KApp.Context.Repository.SaveChanges(unit);
        var good = KApp.Context.Repository.CreateDictionaryItem("Товары");
        good.Name = name;
        good["Единица измерения"] = unit.Code;
        KApp.Context.Repository.SaveChanges(good);
        return good.Code;
    }

    [Fact]
    public void IncomeTablePartImportsItsLinesFromExcel()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Importer", "secret");
            var main = await LogInAsync("Importer");
            var good = KApp.Context.Repository.CreateDictionaryItem("Goods");
            good.Name = "Rivets";
            KApp.Context.Repository.SaveChanges(good);
            // A Guid names the temporary file, so runs and tests never share a path.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            using (var package = new OfficeOpenXml.ExcelPackage(new FileInfo(path)))
            {
                var sheet = package.Workbook.Worksheets.Add("Lines");
                // The header row is 1 and the data row is 2, with EPPlus's 1-based cells. Rivets
                // is given by name, so the import has to find the good by its name.
                sheet.Cells[1, 1].Value = "Good";
                sheet.Cells[1, 2].Value = "Quantity";
                sheet.Cells[2, 1].Value = "Rivets";
                sheet.Cells[2, 2].Value = 7;
                package.Save();
            }
            var (form, part) = await NewIncomeAsync(main);

            // From Excel: the file, its region with the header row, the columns matched by their headers.
            QueuedFiles.Enqueue(main, path);
            var importing = part.ProcessSequenceAsync(part.AddSequences.Single(s => s.FromExcel).Sequence);
            var region = await OwnedAsync<ExcelImportRegionWindow>(main);
            // The preview's cells are 0-based, so cell (1, 1) is the sheet's B2, which holds 7.
            var selection = region.GetLogicalDescendants().OfType<CellReport.Avalonia.PresentControl>().Single().Presenter;
            // The preview shows the quantity's number.
            Assert.Equal("7", ((CellReport.Core.Contents.TextBasedContent)selection.Manager.GetCell(1, 1).Content).GetText());
            // The selection covers rows 0 and 1 and columns 0 and 1: the header row and the one
            // data row.
            selection.StartSelection = new CellReport.Core.CellLocation { Row = 0, Column = 0 };
            selection.EndSelection = new CellReport.Core.CellLocation { Row = 1, Column = 1 };
            ((ExcelImportRegionViewModel)region.DataContext!).NextCommand.Execute(null);
            ((ExcelImportMappingViewModel)(await OwnedAsync<ExcelImportMappingWindow>(main)).DataContext!).NextCommand.Execute(null);
            (await OwnedAsync<ExcelImportSummaryWindow>(main)).Close();
            await importing;
            var table = form.Document.Tables[0];
            Assert.Equal(1, table.Count);
            Assert.Equal(good.Code, Convert.ToInt32(table["Good"].GetValue()));
            Assert.Equal(7m, Convert.ToDecimal(table["Quantity"].GetValue()));
            main.Close();
        });
    }

    [Fact]
    public void GoodsPricesReportRunsIntoTheViewerAndIsExported()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Analyst", "secret");
            var main = await LogInAsync("Analyst");
            var windows = ((MainViewModel)main.DataContext!).Windows;
            var good = KApp.Context.Repository.CreateDictionaryItem("Goods");
            good.Name = "Bearings";
            good["Price"] = 12.5m;
            KApp.Context.Repository.SaveChanges(good);

            // The report form opened by its link; its Run button fills the report into the viewer's tab.
            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://Report/GoodsPrices");
            var form = (Control)windows.Windows.OfType<MetadataFormDocumentViewModel>().Single().Form.FormContent;
            // The Run button is clicked by raising its Click routed event on the form's single
            // default button.
            form.GetLogicalDescendants().OfType<Button>().Single(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            for (var i = 0; i < 100 && !windows.Windows.OfType<ReportViewDocumentViewModel>().Any(); i++)
                await Task.Delay(50);
            // The viewer opens asynchronously after the click. The loop above waits up to 5 s for
            // it, and Single then requires exactly one.
            var viewer = windows.Windows.OfType<ReportViewDocumentViewModel>().Single();
            Assert.Contains("Name=Bearings", ReportTexts(viewer.Report.Manager));

            // Saved from the viewer (shown in its tab) as an Excel file.
            for (var i = 0; i < 100 && !main.GetVisualDescendants().OfType<CellReport.Avalonia.PresentControl>().Any(p => p.DataContext == viewer.Presenter); i++)
                await Task.Delay(50);
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            QueuedFiles.Enqueue(main, path);
            await viewer.Presenter.SaveCommand.ExecuteAsync(null);
            // With a using declaration the package stays open until the lambda ends, after the
            // cells have been checked.
            using var package = new OfficeOpenXml.ExcelPackage(new FileInfo(path));
            var cells = package.Workbook.Worksheets.First().Cells;
            Assert.Contains(cells, c => c.Text == "Name=Bearings");
            main.Close();
        });
    }

    /// <summary>The texts of the report's cells.</summary>
    private static List<string> ReportTexts(CellReport.Core.CellManager manager)
    {
        // Walks every cell row by row and keeps only text-based contents. Cells of other content
        // types add nothing, and an empty report gives an empty list.
        var texts = new List<string>();
        for (var row = 0; row < manager.RowsCount; row++)
            for (var column = 0; column < manager.ColumnsCount; column++)
                if (manager.GetCell(row, column).Content is CellReport.Core.Contents.TextBasedContent content)
                    texts.Add(content.GetText());
        return texts;
    }

    [Fact]
    public void MarkupProcessingFormScriptComputesTheSalePrice()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Calculator", "secret");
            var main = await LogInAsync("Calculator");
            var windows = ((MainViewModel)main.DataContext!).Windows;

            // The processing form opened by its link: price and markup entered, its button's script run.
            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://Processing/Markup");
            var form = windows.Windows.OfType<MetadataFormDocumentViewModel>().Single().Form;
            var content = (Control)form.FormContent;
            // The first input is the price and the second the markup in percent. The script's
            // Total is 80 × 1.25 = 100.
            var inputs = content.GetLogicalDescendants().OfType<NumericUpDown>().ToList();
            inputs[0].Value = 80m;
            inputs[1].Value = 25m;
            content.GetLogicalDescendants().OfType<Button>().Single(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The script runs after the click returns, so the test polls until Total has a value.
            for (var i = 0; i < 100 && form.Runtime.FormContext["Total"].IsNull(); i++)
                await Task.Delay(50);
            Assert.Equal(100m, Convert.ToDecimal(form.Runtime.FormContext["Total"].GetValue()));
            main.Close();
        });
    }

    [Fact]
    public void ServiceFormShowsItsHtmlTextAndTakesANumberPastTheIntRange()
    {
        TestApp.Run(async () =>
        {
            var main = await LogInAdministratorAsync("Noter");
            var windows = ((MainViewModel)main.DataContext!).Windows;
            // Count is declared as Int32 and bound to the NumericUpDown. The HtmlLabel's markup is
            // escaped inside the attribute, and the label receives it as HTML.
            var xml = "<ParametrizedData><ServiceForm Name=\"Note\" Text=\"Note\"><DeclareParam Name=\"Count\" Type=\"Int32\" />"
                + "<HtmlLabel Text=\"&lt;b&gt;Stock is low&lt;/b&gt;\" Row=\"0\" Column=\"0\" />"
                + "<NumericUpDown Value=\"[Count]\" Row=\"1\" Column=\"0\" Height=\"26\" /></ServiceForm></ParametrizedData>";
            var metadata = Prisanix.Core.ParametrizedObject.LoadFromStream<Prisanix.UI.ServiceFormMetadata>(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml))).Single();
            var form = (await AvaloniaMetadataFormUtils.ShowAsync(windows, main, metadata, dialogs: new AvaloniaDialogService(main)))!.Form;
            var content = (Control)form.FormContent;
            Assert.Contains("Stock is low", content.GetLogicalDescendants().OfType<TheArtOfDev.HtmlRenderer.Avalonia.HtmlLabel>().Single().Text);

            // A count typed past the int range is kept as the largest int.
            content.GetLogicalDescendants().OfType<NumericUpDown>().Single().Value = 5000000000m;
            // The decimal 5000000000 lies above int.MaxValue, 2147483647, which is the value Count
            // must hold.
            Assert.Equal(int.MaxValue, form.Runtime.FormContext["Count"].GetValue());
            main.Close();
        });
    }

    [Fact]
    public void ActionFormIsAcceptedByItsOkButton()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Asker", "secret");
            var main = await LogInAsync("Asker");
            // The action form that a form's CustomFormAction opens: OK accepts it.
            var showing = ActionFormWindow.ShowAsync(main, new Prisanix.UI.ActionFormMetadata { Name = "Ask" }, null);
            await PressDefaultButtonAsync(main);
            Assert.True(await showing);
            main.Close();
        });
    }

    /// <summary>Enters a new Income document; returns its form and its table part.</summary>
    private static async Task<(DocumentFormViewModel, DocTablePartViewModel)> NewIncomeAsync(MainWindow main)
    {
        // EnterAsync opens a new Income form among the windows. Single requires that it is the
        // only document form open.
        var windows = ((MainViewModel)main.DataContext!).Windows;
        await AvaloniaDocumentUtils.EnterAsync("Income", windows, new AvaloniaDialogService(main));
        // The table part is the single DocTablePartView inside the form's content, and its view
        // model comes from that view's DataContext.
        var form = windows.Windows.OfType<DocumentFormDocumentViewModel>().Single().Form;
        var view = ((Control)form.FormContent).GetLogicalDescendants().OfType<DocTablePartView>().Single();
        return (form, (DocTablePartViewModel)view.DataContext!);
    }

    /// <summary>Test data: an Income document with the comment, saved.</summary>
    private static Guid SaveIncome(string comment)
    {
        var doc = KApp.Context.Repository.CreateDocument("Income");
        doc["Comment"] = comment;
        KApp.Context.Repository.SaveChanges(doc);
        return doc.Code;
    }

    /// <summary>The document codes of the rows the journal shows.</summary>
    private static List<Guid> JournalCodes(JournalControlViewModel journal)
    {
        // Moves the result's Position through every row to read each DocCode. It leaves the result
        // on its last row and returns an empty list when there are no rows.
        var data = (QueryResult)journal.DataSource!;
        var codes = new List<Guid>();
        for (var i = 0; i < data.Count; i++)
        {
            data.Position = i;
            codes.Add((Guid)data["DocCode"]!);
        }
        return codes;
    }

    /// <summary>Waits for a window of the type that the owner opens.</summary>
    private static async Task<T> OwnedAsync<T>(Window owner) where T : Window
    {
        // The loop polls up to 100 times at 50 ms, about 5 s. Single then throws when no window of
        // T is owned, or when more than one is.
        for (var i = 0; i < 100 && !owner.OwnedWindows.OfType<T>().Any(); i++)
            await Task.Delay(50);
        return owner.OwnedWindows.OfType<T>().Single();
    }
}

/// <summary>
/// The file pickers for the headless platform, which has none: a picker returns the next file that the test
/// queued (the platform's own storage files); the provider's other members are the platform's.
/// </summary>
public class QueuedFiles : DispatchProxy, global::Avalonia.Controls.Platform.IStorageProviderFactory
{
    /// <summary>
    /// Paths and _platform are static and shared by every proxy and window. A path that no picker
    /// takes stays queued for the next picker.
    /// </summary>
    private static readonly Queue<string> Paths = new();
    private static IStorageProvider _platform;

    /// <summary>Queues the file that the next picker of the window returns.</summary>
    public static void Enqueue(Window window, string path)
    {
        // The platform's locator (each test session's own; its mutable side is not public) takes the factory.
        var locator = typeof(global::Avalonia.AvaloniaLocator).GetProperty("CurrentMutable", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(null)!;
        // Through reflection, calls Bind<IStorageProviderFactory>() on the mutable locator and
        // then ToConstant with a new QueuedFiles. Each call rebinds the factory before its path is
        // queued.
        var bind = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(global::Avalonia.Controls.Platform.IStorageProviderFactory)).Invoke(locator, null)!;
        bind.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(QueuedFiles)).Invoke(bind, [new QueuedFiles()]);
        Paths.Enqueue(path);
        // Reads the window's StorageProvider right after the rebinding and discards the value.
        _ = window.StorageProvider;
    }

    public IStorageProvider CreateProvider(TopLevel topLevel)
    {
        // The platform's NoopStorageProvider is created once by reflection from its type name.
        // Every call that is not intercepted is forwarded to it, and it also builds the returned
        // files.
        _platform ??= (IStorageProvider)Activator.CreateInstance(typeof(IStorageProvider).Assembly.GetType("Avalonia.Platform.Storage.NoopStorageProvider")!)!;
        // Each provider is a new DispatchProxy over IStorageProvider, and its calls arrive in
        // Invoke below.
        return DispatchProxy.Create<IStorageProvider, QueuedFiles>();
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        IStorageFile? Next()
        {
            // An empty queue gives null, which the open picker turns into an empty list and the
            // save picker returns as is.
            if (Paths.Count == 0)
                return null;
            var path = Paths.Dequeue();
            // A file to save is there once picked, as the platforms' pickers give it.
            if (!File.Exists(path))
                File.Create(path).Dispose();
            // Blocks on the platform's lookup to turn the path into an IStorageFile.
            return _platform.TryGetFileFromPathAsync(new Uri(path)).Result;
        }
        // Methods are matched by name: both Can properties report true, the two pickers take the
        // next queued file, and anything else goes to the platform provider with the same
        // arguments.
        return method!.Name switch
        {
            "get_CanOpen" or "get_CanSave" => true,
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Next() is { } file ? [file] : []),
            "SaveFilePickerAsync" => Task.FromResult(Next()),
            _ => method.Invoke(_platform, args)
        };
    }
}
