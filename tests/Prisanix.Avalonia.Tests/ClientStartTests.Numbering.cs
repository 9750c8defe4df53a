using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Prisanix.UI.Avalonia.Documents;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Journals;
using Prisanix.UI.Avalonia.ViewModels;
using Xunit;

namespace Prisanix.Avalonia.Tests;

/// <summary>Document numbers that the client's screens give.</summary>
public partial class ClientStartTests
{
    [Fact]
    public void NewIncomeFromTheJournalIsSavedWithItsNumber()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Numberer", "secret");
            var main = await LogInAsync("Numberer");
            var windows = ((MainViewModel)main.DataContext!).Windows;

            // The journal's Add button enters a new Income; its form's Save button saves it.
            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://Journal/IncomeJournal");
            var journal = windows.Windows.OfType<JournalDocumentViewModel>().Single().JournalControl;
            await ClickShownButtonAsync(main, b => b.Command == journal.EnterDocCommand);
            for (var i = 0; i < 100 && !windows.Windows.OfType<DocumentFormDocumentViewModel>().Any(); i++)
                await Task.Delay(50);
            var form = windows.Windows.OfType<DocumentFormDocumentViewModel>().Single().Form;
            // The form puts the focus into its first field once shown; the user clicks after that.
            for (var i = 0; i < 100 && !(main.FocusManager?.GetFocusedElement() is Visual focused && form.FormContent.IsVisualAncestorOf(focused)); i++)
                await Task.Delay(50);
            await ClickShownButtonAsync(main, b => b.Command == form.SaveCommand);
            for (var i = 0; i < 100 && form.Document.IsNew; i++)
                await Task.Delay(50);

            // The saved document has the number of Income's pattern.
            Assert.Matches("^IN-[0-9]{6}$", KApp.Context.Repository.GetDocument(form.Document.Code).Number ?? "");
            main.Close();
        });
    }

    /// <summary>Waits until the window shows an enabled button that matches, then clicks it.</summary>
    private static async Task ClickShownButtonAsync(Window window, Func<Button, bool> match)
    {
        Button button = null;
        for (var i = 0; i < 100 && (button = window.GetVisualDescendants().OfType<Button>()
                 .FirstOrDefault(b => match(b) && b.IsEffectivelyVisible && b.IsEffectivelyEnabled)) == null; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.NotNull(button);
        Click(window, button);
    }
}
