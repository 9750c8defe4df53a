using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Documents;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.ViewModels;
using Xunit;

namespace Prisanix.Avalonia.Tests;

/// <summary>The list grid's own keys and clicks: header sort, type-ahead search, Delete on a table part, a table part's cell edited.</summary>
public partial class ClientStartTests
{
    [Fact]
    public void GoodsListIsSortedByAHeaderClickBothWays()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Sorter", "secret");
            var main = await LogInAsync("Sorter");
            var names = new[] { "Quince", "Figs", "Kiwi" };
            var grid = await GoodsListAsync(main, names);
            // The grid's columns are built anew after a sort: the header is looked up for each click.
            Control Header() => grid.GetVisualDescendants().OfType<DataGridColumnHeader>()
                .First(h => h.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Наименование"));

            Click(main, Header());
            Assert.Equal(new[] { "Figs", "Kiwi", "Quince" }, RowsOrder(main, grid, names));
            Click(main, Header());
            Assert.Equal(new[] { "Quince", "Kiwi", "Figs" }, RowsOrder(main, grid, names));
            main.Close();
        });
    }

    [Fact]
    public void GoodsListSelectsTheRowOfTheTypedLetters()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Finder", "secret");
            var main = await LogInAsync("Finder");
            var grid = await GoodsListAsync(main, "Lemons", "Limes");

            // The name cell of Lemons clicked, then "limes" typed.
            Click(main, RowShowing(grid, "Lemons").GetVisualDescendants().OfType<DataGridCell>()
                .First(c => c.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Lemons")));
            foreach (var key in "limes")
                main.KeyTextInput(key.ToString());
            Dispatcher.UIThread.RunJobs();
            // The row found is the one selected; the searched column's header shows the letters, painted unlike the others.
            var selected = grid.GetVisualDescendants().OfType<DataGridRow>().Single(r => r.IsSelected);
            Assert.Contains("Limes", ((IDictionary<string, string>)selected.DataContext!).Values);
            main.UpdateLayout();
            var headers = grid.GetVisualDescendants().OfType<DataGridColumnHeader>().ToLookup(
                h => h.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "limes"));
            Assert.DoesNotContain(((ISolidColorBrush?)headers[true].Single().Background)?.Color,
                headers[false].Select(h => ((ISolidColorBrush?)h.Background)?.Color));
            main.Close();
        });
    }

    [Fact]
    public void GoodsListSavesAColumnWidthDragged()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Sizer", "secret");
            var main = await LogInAsync("Sizer");
            var grid = await GoodsListAsync(main, "Pears");

            // The code column's right border dragged 80 pixels to the right.
            var header = grid.GetVisualDescendants().OfType<DataGridColumnHeader>()
                .First(h => h.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Код"));
            var width = header.Bounds.Width;
            var border = header.TranslatePoint(new Point(header.Bounds.Width - 1, header.Bounds.Height / 2), main)!.Value;
            main.MouseMove(border);
            main.MouseDown(border, MouseButton.Left);
            main.MouseMove(border + new Point(80, 0));
            main.MouseUp(border + new Point(80, 0), MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
            var state = (Prisanix.Params.GridStateMetadata)KApp.Context.Repository.GetParam(
                grid.ParamForState, KApp.Context.Users.CurrentUser.Code, grid.StateFormName);
            Assert.True(state.Columns.Single(c => c.FieldName == "Code").Width > width + 40);
            main.Close();
        });
    }

    [Fact]
    public void IncomeTablePartLineIsRemovedByTheDeleteKey()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Remover", "secret");
            var main = await LogInAsync("Remover");
            var (form, grid) = await IncomeOpenAsync(main, "Plums", "Dates");

            // The Dates line is clicked, then Delete.
            await DeleteLineAsync(main, form, grid, "Dates", "Plums");
            main.Close();
        });
    }

    [Fact]
    public void SortedIncomeTablePartRemovesTheLineClicked()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Shuffler", "secret");
            var main = await LogInAsync("Shuffler");
            var (form, grid) = await IncomeOpenAsync(main, "Melons", "Limes");

            // Sorted by the Good header, the Melons line (the table's first) is shown second; it is clicked, then Delete.
            Click(main, grid.GetVisualDescendants().OfType<DataGridColumnHeader>()
                .First(h => h.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Good")));
            Assert.Equal(new[] { "Limes", "Melons" }, RowsOrder(main, grid, new[] { "Melons", "Limes" }));
            await DeleteLineAsync(main, form, grid, "Melons", "Limes");
            main.Close();
        });
    }

    [Fact]
    public void IncomeTablePartIsFilteredByTheNameOfAGood()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Sifter", "secret");
            var main = await LogInAsync("Sifter");
            var (_, grid) = await IncomeOpenAsync(main, "Kiwi", "Figs");

            // The Good cell of the Kiwi line clicked, Ctrl+F, "kiwi" typed into the filter box, Enter.
            Click(main, RowShowing(grid, "Kiwi").GetVisualDescendants().OfType<DataGridCell>()
                .First(c => c.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Kiwi")));
            main.KeyPress(Key.F, RawInputModifiers.Control, PhysicalKey.F, "f");
            main.KeyRelease(Key.F, RawInputModifiers.Control, PhysicalKey.F, "f");
            Dispatcher.UIThread.RunJobs();
            foreach (var key in "kiwi")
                main.KeyTextInput(key.ToString());
            main.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
            main.KeyRelease(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
            Assert.Equal(new[] { "Kiwi" }, RowsOrder(main, grid, new[] { "Kiwi", "Figs" }));
            main.Close();
        });
    }

    [Fact]
    public void GoodsIncomeLineEditedPastItsBeforeRowEditIsRecalculated()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Receiver", "secret");
            var main = await LogInAsync("Receiver");
            // A Приход товаров of the module (its form's BeforeRowEdit runs CanEditTable on the host): Хлеб 2 × 25.
            var form = await GoodsIncomeOpenAsync(main);

            // The quantity cell double-clicked, 4 typed, Enter: the host's TableEndEdit recalculates the line.
            await TypeIntoCellAsync(main, await ShownAsync(main, "Хлеб"), "Хлеб", "4", value: "2.000");
            for (var i = 0; i < 100 && Convert.ToDecimal(form.Document.Tables[0]["Сумма"].GetValue()) != 100m; i++)
                await Task.Delay(50);
            Assert.Equal(100m, Convert.ToDecimal(form.Document.Tables[0]["Сумма"].GetValue()));
            main.Close();
        });
    }

    /// <summary>The line showing <paramref name="clicked"/> is clicked, then Delete: the one line left is <paramref name="remaining"/>'s.</summary>
    private static async Task DeleteLineAsync(Window main, DocumentFormViewModel form, AvaloniaGridView grid, string clicked, string remaining)
    {
        Click(main, RowShowing(grid, clicked));
        main.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        main.KeyRelease(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        for (var i = 0; i < 100 && form.Document.Tables[0].Count == 2; i++)
            await Task.Delay(50);
        Assert.Equal(1, form.Document.Tables[0].Count);
        form.Document.Tables[0].SelectedIndex = 0;
        Assert.Equal(remaining, KApp.Context.Repository.GetDictionaryItem("Goods", Convert.ToInt32(form.Document.Tables[0]["Good"].GetValue())).Name);
    }

    /// <summary>Saves an Income with a line of each good (new goods of the names), opens it and waits until the form has put the focus into its first box.</summary>
    private static async Task<(DocumentFormViewModel Form, AvaloniaGridView Lines)> IncomeOpenAsync(Window main, params string[] goods)
    {
        var doc = KApp.Context.Repository.CreateDocument("Income");
        foreach (var name in goods)
        {
            doc.Tables[0].Add();
            doc.Tables[0]["Good"] = AddGood(name);
            doc.Tables[0]["Quantity"] = 1m;
        }
        KApp.Context.Repository.SaveChanges(doc);
        var form = await OpenLoadedAsync(main, doc);
        return (form, await ShownAsync(main, goods[^1]));
    }

    /// <summary>Saves a Приход товаров of the module with a line of Хлеб 2 × 25 = 50, opens it and waits until it is loaded.</summary>
    private static async Task<DocumentFormViewModel> GoodsIncomeOpenAsync(Window main)
    {
        var doc = KApp.Context.Repository.CreateDocument("Приход товаров");
        doc.Tables[0].Add();
        doc.Tables[0]["Товар"] = AddModuleGood("Хлеб");
        doc.Tables[0]["Количество"] = 2m;
        doc.Tables[0]["Цена"] = 25m;
        doc.Tables[0]["Сумма"] = 50m;
        KApp.Context.Repository.SaveChanges(doc);
        return await OpenLoadedAsync(main, doc);
    }

    /// <summary>Opens the saved document and waits until its form has put the focus into its first box (the form has loaded).</summary>
    private static async Task<DocumentFormViewModel> OpenLoadedAsync(Window main, Prisanix.Objects.DocumentObject doc)
    {
        var windows = ((MainViewModel)main.DataContext!).Windows;
        await AvaloniaDocumentUtils.OpenAsync(doc.Code, windows, new AvaloniaDialogService(main));
        var form = windows.Windows.OfType<DocumentFormDocumentViewModel>().Single().Form;
        for (var i = 0; i < 40 && main.FocusManager!.GetFocusedElement() is not TextBox; i++)
            await Task.Delay(50);
        return form;
    }

    /// <summary>Test data: a good of the name, saved; returns its code.</summary>
    private static int AddGood(string name)
    {
        var good = KApp.Context.Repository.CreateDictionaryItem("Goods");
        good.Name = name;
        KApp.Context.Repository.SaveChanges(good);
        return good.Code;
    }

    /// <summary>Adds the goods, opens the Goods list and waits until its grid shows them.</summary>
    private static async Task<AvaloniaGridView> GoodsListAsync(Window main, params string[] names)
    {
        foreach (var name in names)
            AddGood(name);
        var windows = ((MainViewModel)main.DataContext!).Windows;
        await AvaloniaDictionaryUtils.ShowDictionaryListFormAsync(windows, main, "Goods", null, dialogs: new AvaloniaDialogService(main));
        var grid = await ShownAsync(main, names[0]);
        foreach (var name in names)
            await ShownAsync(main, name);
        return grid;
    }

    /// <summary>The names among those given, in the order of the rows that show them.</summary>
    private static List<string> RowsOrder(Window window, Control grid, string[] names)
    {
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        return grid.GetVisualDescendants().OfType<DataGridRow>().Where(r => r.IsVisible).OrderBy(r => r.Bounds.Y)
            .Select(r => r.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).FirstOrDefault(names.Contains))
            .Where(n => n != null).ToList()!;
    }
}
