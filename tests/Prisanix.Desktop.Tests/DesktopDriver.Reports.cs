using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CellReport.Core.Contents;
using CellReport.Presenters.WinForms;

namespace Prisanix.Desktop.Tests
{
    internal sealed partial class DesktopDriver
    {
        /// <summary>The texts of the cells of the report that a viewer window shows, row by row.</summary>
        public static List<string> ReportTexts(Form viewer)
        {
            var manager = AllControls(viewer).OfType<PresentControl>().First().Presenter.Manager;
            var texts = new List<string>();
            for (int row = 0; row < manager.RowsCount; row++)
                for (int column = 0; column < manager.ColumnsCount; column++)
                    if (manager.GetCell(row, column)?.Content is TextBasedContent content)
                        texts.Add(content.GetText());
            return texts;
        }

        /// <summary>
        /// Waits for the save file dialog (Mono's dialog window), enters the path as the file name
        /// and presses its Save button.
        /// </summary>
        public void SaveInFileDialog(string path)
        {
            Form dialogForm = WaitForm("DialogForm");
            var dialog = Field<FileDialog>(dialogForm, "owner");
            Post(dialogForm, () =>
            {
                Field<ComboBox>(dialog, "fileNameComboBox").Text = path;
                Field<Button>(dialog, "openSaveButton").PerformClick();
            });
        }
    
        /// <summary>The texts of the messages that a console control lists.</summary>
        public static List<string> ConsoleMessages(Prisanix.UI.WinForms.Controls.ConsoleControl console) =>
            Field<List<Prisanix.UI.Console.ConsoleMessage>>(console, "_messages").Select(m => m.Message).ToList();
    }
}
