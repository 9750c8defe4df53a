/*
 * Headless UI tests that drive the client as a user would: clicks and typed keys on property
 * grids, a dictionary selector, a form picker, the calculator and the masked decimal box, plus one
 * view-model check of the period. The shared helpers build on each other. ShownAsync polls until a
 * grid shows a given text, RowShowing finds the row with that text, TypeIntoCellAsync
 * double-clicks a cell and types into it, PressAsync finds and clicks the button bound to a
 * command, and Click sends a mouse down and up at a control's centre. Most waits poll up to 100
 * times, 50 ms apart, pumping the dispatcher with RunJobs so queued UI work runs between checks.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Prisanix.UI.Avalonia.Controls.Calculator;
using Prisanix.UI.Avalonia.Controls.Period;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.ServiceForms;
using Prisanix.UI.Avalonia.Shell;
using Prisanix.UI.Avalonia.ViewModels;
using Xunit;

namespace Prisanix.Avalonia.Tests;

/// <summary>The client's jobs driven as the user does: pointer and keys on the grids, then the buttons.</summary>
public partial class ClientStartTests
{
    [Fact]
    public void DictionaryItemValuesTypedIntoThePropertyGridAreSaved()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Typist", "secret");
            var main = await LogInAsync("Typist");
            var windows = ((MainViewModel)main.DataContext!).Windows;
            var document = await AvaloniaDictionaryUtils.ShowDictionaryListFormAsync(
                windows, main, "Goods", null, dialogs: new AvaloniaDialogService(main));
            await ShownAsync(main);
            await PressAsync(main, document!.ListControl.AddCommand);
            // Opening the edit form is asynchronous, so this loop polls for about 5 s until an
            // edit document appears; the Single below fails if none appeared or if more than one
            // did.
            for (var i = 0; i < 100 && !windows.Windows.OfType<DefaultDictionaryEditDocumentViewModel>().Any(); i++)
                await Task.Delay(50);
            var edit = windows.Windows.OfType<DefaultDictionaryEditDocumentViewModel>().Single().Edit;

            // The value cells: double-click, type, Enter; the price left open, then OK.
            var grid = await ShownAsync(main, "Наименование");
            await TypeIntoCellAsync(main, grid, "Наименование", "Apples");
            // The assertion on Price below checks that a value typed but not confirmed with Enter
            // still reaches the saved item.
            await TypeIntoCellAsync(main, grid, "Price", "12.50", enter: false);
            await PressAsync(main, edit.SaveAndCloseCommand);
            // The item is read back only once Accepted is set, because saving and closing may
            // finish after the click returns.
            for (var i = 0; i < 100 && !edit.Accepted; i++)
                await Task.Delay(50);
            var saved = KApp.Context.Repository.GetDictionaryItem("Goods", edit.Object.Code);
            Assert.Equal("Apples", saved.Name);
            Assert.Equal(12.50m, Convert.ToDecimal(saved["Price"].GetValue()));
            main.Close();
        });
    }

    [Fact]
    public void DictionarySelectorReturnsTheRowClicked()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Picker", "secret");
            var main = await LogInAsync("Picker");
            // ToList runs the Select at once, so both goods are saved before the income is opened;
            // goods[1] is the Walnuts code checked at the end.
            var goods = new[] { "Almonds", "Walnuts" }.Select(name =>
            {
                var good = KApp.Context.Repository.CreateDictionaryItem("Goods");
                good.Name = name;
                KApp.Context.Repository.SaveChanges(good);
                return good.Code;
            }).ToList();
            var (form, part) = await NewIncomeAsync(main);

            // The Add button: the second good clicked in its list, Select, the quantity's OK.
            await ShownAsync(main);
            await PressAsync(main, part.AddDefaultCommand);
            var listWindow = await OwnedAsync<DictionaryListFormWindow>(main);
            var list = ((DictionaryListDocumentViewModel)listWindow.DataContext!).ListControl;
            // The list scrolled to Walnuts, as it may be below the rows the window has room for.
            var goodsGrid = (await ShownAsync(listWindow, "Almonds")).GetVisualDescendants().OfType<DataGrid>().First();
            // The grid's rows are dictionaries of strings. RowShowing searches only rows in the
            // visual tree, so the Walnuts row is scrolled into view and laid out before it is
            // looked up.
            goodsGrid.ScrollIntoView(goodsGrid.ItemsSource.Cast<IDictionary<string, string>>().First(r => r.Values.Contains("Walnuts")), null);
            listWindow.UpdateLayout();
            Click(listWindow, RowShowing(goodsGrid, "Walnuts"));
            await PressAsync(listWindow, list.SelectElementCommand);
            // After Select, the quantity window opens, owned by main; its IsDefault button is the
            // one that confirms it.
            var digit = await OwnedAsync<Window>(main);
            await PressAsync(digit, digit.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault).Command!);
            // The line is added asynchronously. The document is then saved, and IsNew is polled
            // until the save has landed, before the lines are reloaded from the repository.
            for (var i = 0; i < 100 && form.Document.Tables[0].Count == 0; i++)
                await Task.Delay(50);
            await PressAsync(main, form.SaveCommand);
            for (var i = 0; i < 100 && form.Document.IsNew; i++)
                await Task.Delay(50);
            var lines = KApp.Context.Repository.GetDocument(form.Document.Code).Tables[0];
            Assert.Equal(1, lines.Count);
            lines.SelectedIndex = 0;
            Assert.Equal(goods[1], Convert.ToInt32(lines["Good"].GetValue()));
            main.Close();
        });
    }

    [Fact]
    public void FormPickerOpensTheRowClicked()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Processor", "secret");
            var main = await LogInAsync("Processor");
            var windows = ((MainViewModel)main.DataContext!).Windows;

            // The processing picker: "Markup" clicked, OK.
            var picking = AvaloniaLinkHelper.ProcessLinkAsync("prisanix://ProcessingList");
            var picker = await OwnedAsync<SelectFromTableWindow>(main);
            Click(picker, RowShowing(await ShownAsync(picker, "Markup"), "Markup"));
            await PressAsync(picker, ((SelectFromTableViewModel)picker.DataContext!).OkCommand);
            await picking;
            // Single also asserts that exactly one metadata form was opened.
            Assert.Equal("Markup", windows.Windows.OfType<MetadataFormDocumentViewModel>().Single().FormMetadata.Name);
            main.Close();
        });
    }

    [Fact]
    public void CalculatorOperatorPressedAgainReplacesTheFirst()
    {
        // 5, +, - (the operator changed), 3.
        TestApp.Run(() => { Assert.Equal(2m, CalculatorValueAfterTyping("5+-3")); return Task.CompletedTask; });
    }

    [Fact]
    public void CalculatorProductPastTheDecimalRangeKeepsTheFirstNumber()
    {
        TestApp.Run(() =>
        {
            // 999999999999999 squared is about 1e30, past the decimal maximum of about 7.9e28, so
            // the expected value is the first operand left unchanged.
            Assert.Equal(999999999999999m, CalculatorValueAfterTyping("999999999999999*999999999999999"));
            return Task.CompletedTask;
        });
    }

    /// <summary>Opens a calculator by its button, types <paramref name="keys"/> (digits and + - *), then Enter to
    /// evaluate and Enter to write; gives the control's value.</summary>
    private static decimal CalculatorValueAfterTyping(string keys)
    {
        var calculator = new CalculatorControl();
        var window = new Window { Content = calculator };
        window.Show();
        // The last visible button of the control is clicked to open it, and RunJobs lets it open
        // before any keys are sent.
        Click(window, calculator.GetVisualDescendants().OfType<Button>().Last(b => b.IsVisible));
        Dispatcher.UIThread.RunJobs();
        foreach (var c in keys)
        {
            // Digits map by offset from the first key: '7' gives Key.D0 + 7 and PhysicalKey.Digit0
            // + 7, which relies on consecutive enum values. Any character that is not a digit, '+'
            // or '-' is sent as multiply.
            if (char.IsDigit(c))
                window.KeyPress(Key.D0 + (c - '0'), RawInputModifiers.None, PhysicalKey.Digit0 + (c - '0'), c.ToString());
            else if (c == '+')
                window.KeyPress(Key.Add, RawInputModifiers.None, PhysicalKey.NumPadAdd, "+");
            else if (c == '-')
                window.KeyPress(Key.Subtract, RawInputModifiers.None, PhysicalKey.NumPadSubtract, "-");
            else
                window.KeyPress(Key.Multiply, RawInputModifiers.None, PhysicalKey.NumPadMultiply, "*");
        }
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        Dispatcher.UIThread.RunJobs();
        var value = calculator.Value;
        window.Close();
        return value;
    }

    [Fact]
    public void DecimalMaskedTextBoxWritesTheTypedValueToItsSource()
    {
        TestApp.Run(() =>
        {
            var amount = new Amount();
            var box = new DecimalMaskedTextBox();
            // Amount has no change notification, so this test checks only the flow from the box to
            // the source.
            box.Bind(DecimalMaskedTextBox.ValueProperty, new Binding(nameof(Amount.Value)) { Source = amount });
            var window = new Window { Content = box };
            window.Show();
            // The box is focused so that the text input goes to it.
            box.Focus();
            window.KeyTextInput("7");
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(7m, amount.Value);
            window.Close();
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void DecimalMaskedTextBoxShowsItsValue()
    {
        TestApp.Run(() =>
        {
            var box = new DecimalMaskedTextBox { Value = 12.5m };
            var window = new Window { Content = box };
            window.Show();
            // A visible TextPresenter must show the same text as box.Text, which proves the value
            // is rendered and not just stored.
            Assert.Contains(box.GetVisualDescendants().OfType<TextPresenter>(), p => p.Text == box.Text && p.IsVisible);
            window.Close();
            return Task.CompletedTask;
        });
    }

    private sealed class Amount
    {
        public decimal Value { get; set; }
    }

    [Fact]
    public void PeriodResetToTodayBringsAShiftedDayBack()
    {
        // No window is involved here, so the test runs outside TestApp.Run. PreviousCommand moves
        // the period back, and ResetToToday must bring StartDateTime back to today.
        var period = new PeriodViewModel();
        period.PreviousCommand.Execute(null);
        period.ResetToToday();
        Assert.Equal(DateTime.Today, period.StartDateTime);
    }

    /// <summary>Waits until the window shows a grid row with the text (any grid when null); returns that grid.</summary>
    private static async Task<AvaloniaGridView> ShownAsync(Window window, string? text = null)
    {
        for (var i = 0; i < 100; i++)
        {
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            // With a null text, the first grid in the window is returned, whatever it shows.
            var grid = window.GetVisualDescendants().OfType<AvaloniaGridView>()
                .FirstOrDefault(g => text == null || g.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));
            if (grid != null)
                return grid;
            await Task.Delay(50);
        }
        // Reached after about 5 s with no match.
        throw new Exception("No grid shows " + text);
    }

    /// <summary>The grid row that shows the text.</summary>
    private static DataGridRow RowShowing(Control grid, string text) =>
        grid.GetVisualDescendants().OfType<DataGridRow>()
            .First(r => r.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>Double-clicks the cell showing the value (the value cell, the second, when none is given) of the row labelled so, waits for its editor, types the text key by key, presses Enter unless told not to.</summary>
    private static async Task TypeIntoCellAsync(Window window, AvaloniaGridView grid, string label, string text, bool enter = true, string? value = null)
    {
        var cells = RowShowing(grid, label).GetVisualDescendants().OfType<DataGridCell>();
        // With no value, the second cell is chosen (index 1), which is the value cell of a
        // property row. Otherwise the cell showing the value is chosen; for example, "2.000" picks
        // the quantity cell of the Хлеб line.
        var cell = value == null ? cells.ElementAt(1) : cells.First(c => c.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == value));
        // Scrolled into the window first, as the user scrolls a long form down to its table.
        cell.BringIntoView();
        // The layout is redone after scrolling, so that the bounds and the point Click translates
        // match the cell's new position.
        window.UpdateLayout();
        // Two separate clicks make up the double-click. The loop then waits up to about 5 s for
        // the grid to report an open editor before typing.
        Click(window, cell);
        Click(window, cell);
        for (var i = 0; i < 100 && !grid.IsInEdit(); i++)
            await Task.Delay(50);
        Dispatcher.UIThread.RunJobs();
        foreach (var key in text)
            window.KeyTextInput(key.ToString());
        if (enter)
        {
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
            window.KeyRelease(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        }
        // Jobs are pumped so the edit, or its commit after Enter, is processed before the caller
        // goes on.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Waits until the window shows an enabled button of the command, then clicks it.</summary>
    private static async Task PressAsync(Window window, ICommand command)
    {
        Button? button = null;
        for (var i = 0; i < 100; i++)
        {
            window.UpdateLayout();
            // The button is matched by the identity of its command. Hidden buttons, or buttons
            // disabled for example by a command that cannot execute, are skipped until they become
            // usable.
            button = window.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(b => b.Command == command && b.IsEffectivelyVisible && b.IsEffectivelyEnabled);
            if (button != null)
                break;
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        // Fails the test after about 5 s without a usable button.
        Assert.NotNull(button);
        Click(window, button!);
    }

    /// <summary>A left click with the pointer at the middle of the control.</summary>
    private static void Click(Window window, Control control)
    {
        // The control's centre is converted into window coordinates. The null-forgiving Value
        // throws if the control is not in this window's visual tree.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        // Jobs are pumped so the click's handlers run before the helper returns.
        Dispatcher.UIThread.RunJobs();
    }
}
