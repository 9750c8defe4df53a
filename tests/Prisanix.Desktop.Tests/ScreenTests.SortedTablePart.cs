using System;
using System.Linq;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Forms;
using Xunit;
using Grid = Prisanix.UI.WinForms.GridView.GridView;

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// A document's table part sorted by a column header: the edited line is the one that its
    /// service recalculates.
    /// </summary>
    public partial class ScreenTests
    {
        [Fact]
        public void SortedIncomeLineEditedInTheGridRecalculatesThatLine() => RunJob(nameof(SortedIncomeEndEditJob), true);

        private static void SortedIncomeEndEditJob(DesktopDriver driver, MainForm mainForm)
        {
            Guid code = driver.Read(mainForm, () => AddGoodsDocument("Приход товаров", Tuple.Create("Хлеб", 2m, 50m), Tuple.Create("Молоко", 3m, 10m)));
            Link(driver, mainForm, "prisanix://Document/Приход товаров/Open/" + code);
            var docForm = driver.WaitForm<DocumentForm>();
            var grid = driver.Read(docForm, () => Find<Grid>(Find<DocTablePart>(docForm.Content)));
            // Sorted by Цена (№, Товар, Количество, Цена), the first shown line is Молоко, the table's second.
            driver.Post(grid, () =>
            {
                grid.SelectedColumn = 3;
                grid.TryToSortSelectedColumn();
            });
            driver.Post(grid, () => grid.StartEdit(0, 2));
            driver.Post(grid, () =>
            {
                Find<Calculator>(grid).Value = 4m;
                grid.EndEdit();
            });
            var amounts = new Func<decimal[]>(() => driver.Read(docForm, () => docForm.Object.Tables[0].CreateIterator().AsEnumerable().Select(r => (decimal)r["Сумма"]).ToArray()));
            WaitShowingMessages(driver, () => amounts()[1] == 40m, "the edited line's amount was not recalculated");
            Assert.Equal(100m, amounts()[0]);
        }
    }
}
