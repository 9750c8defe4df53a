using Avalonia;
using Avalonia.Controls;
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
            await PressAsync(main, journal.EnterDocCommand);
            for (var i = 0; i < 100 && !windows.Windows.OfType<DocumentFormDocumentViewModel>().Any(); i++)
                await Task.Delay(50);
            var form = windows.Windows.OfType<DocumentFormDocumentViewModel>().Single().Form;
            // The form puts the focus into its first field once shown; the user clicks after that.
            for (var i = 0; i < 100 && !(main.FocusManager?.GetFocusedElement() is Visual focused && form.FormContent.IsVisualAncestorOf(focused)); i++)
                await Task.Delay(50);
            await PressAsync(main, form.SaveCommand);
            for (var i = 0; i < 100 && form.Document.IsNew; i++)
                await Task.Delay(50);

            // The saved document has the number of Income's pattern.
            Assert.Matches("^IN-[0-9]{6}$", KApp.Context.Repository.GetDocument(form.Document.Code).Number ?? "");
            main.Close();
        });
    }
}
