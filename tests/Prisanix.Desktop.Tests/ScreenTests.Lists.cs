using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Forms;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// The Goods list: the search box of its tool bar and the event log of the good it shows.
    /// </summary>
    public partial class ScreenTests
    {
        private static DictionaryList OpenGoodsList(DesktopDriver driver, MainForm mainForm)
        {
            Link(driver, mainForm, "prisanix://Dictionary/Goods/List");
            var listForm = driver.WaitForm<DictionaryListForm>();
            return driver.Read(listForm, () => Find<DictionaryList>(listForm));
        }

        private static int CurrentCode(DesktopDriver driver, DictionaryList list) =>
            driver.Read(list, () => (int)DesktopDriver.Call(list, "GetCurrentCode"));

        /// <summary>
        /// Text typed into the list's search box offers the goods that hold it, and Enter moves
        /// the list to the first of them.
        /// </summary>
        [Fact]
        public void SearchBoxSelectsTheGoodTyped() => RunJob(nameof(SearchBoxJob));

        private static void SearchBoxJob(DesktopDriver driver, MainForm mainForm)
        {
            AddIncomeGood(driver, mainForm, "Nails");
            int saw = AddIncomeGood(driver, mainForm, "Saw");
            AddIncomeGood(driver, mainForm, "Screws");
            var list = OpenGoodsList(driver, mainForm);
            var selector = DesktopDriver.Field<DictionarySingleSelector>(list, "_searchSelector");
            var box = driver.Read(list, () => Find<CustomAutoCompleteTextBox>(selector));

            // Typed into the focused box.
            driver.Post(box, () => box.Focus());
            driver.Post(box, () => box.Text = "Saw");
            var dropDown = DesktopDriver.Field<ToolStripDropDown>(box, "_dropDown");
            WaitShowingMessages(driver, () => driver.Read(box, () => dropDown.Visible), "the search box offered nothing");
            // Enter, as the window hands a key to its controls.
            driver.Post(box, () => selector.GetType().GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(selector, new object[] { new Message(), Keys.Return }));
            WaitShowingMessages(driver, () => CurrentCode(driver, list) == saw, "the list did not move to the good typed");
        }

        /// <summary>
        /// The event log opened from the list for the good it shows holds that good's records:
        /// its edit, made in its form, and nothing of another good.
        /// </summary>
        [Fact]
        public void GoodsOwnEventLogShowsItsEdit() => RunJob(nameof(GoodsEventLogJob));

        private static void GoodsEventLogJob(DesktopDriver driver, MainForm mainForm)
        {
            int saw = AddIncomeGood(driver, mainForm, "Saw");
            AddIncomeGood(driver, mainForm, "Nails");
            var list = OpenGoodsList(driver, mainForm);
            driver.Post(list, () => list.Search("Saw"));
            WaitShowingMessages(driver, () => CurrentCode(driver, list) == saw, "the good was not found");

            driver.Post(list, () => DesktopDriver.Call(list, "Edit"));
            var itemForm = driver.WaitForm<DefaultDictionaryForm>();
            driver.Post(itemForm, () =>
            {
                itemForm.Editors["Price"].Text = "30";
                DesktopDriver.Field<Button>(itemForm, "_okButton").PerformClick();
            });
            WaitUntil(() => itemForm.IsDisposed || !itemForm.Visible, "the edited good's form did not close");

            driver.Press(list, DesktopDriver.Field<ToolStripMenuItem>(list, "_showEventsLogToolMenu"));
            var log = driver.WaitForm<LogFilterForm>();
            var records = driver.Read(log, () => log.Records.ToArray());
            Assert.Contains(records, r => r.Message == "Изменение: Goods, " + saw);
            Assert.All(records, r => Assert.Equal(saw.ToString(), r.ObjectCode));
        }

        /// <summary>
        /// A form's expression adds two of its parameters, the one's name the start of the other's.
        /// </summary>
        [Fact]
        public void ExpressionReadsParametersWhoseNamesShareAStart() => RunJob(nameof(ExpressionJob));

        private static void ExpressionJob(DesktopDriver driver, MainForm mainForm)
        {
            object sum = driver.Read(mainForm, () =>
            {
                var context = new Prisanix.UI.FormContext(KApp.Context);
                context["Qty"] = 2;
                context["QtyTotal"] = 5;
                return new Prisanix.UI.WinForms.Controls.Builder.Adapters.CheckBoxAdapter(new Prisanix.UI.CheckBoxMetadata { Name = "Box" }, context, null).RunExpression("=@Qty + @QtyTotal");
            });
            Assert.Equal(7, Convert.ToInt32(sum));
        }

        /// <summary>
        /// A group box's caption shows the form's value that its placeholder names.
        /// </summary>
        [Fact]
        public void GroupBoxCaptionShowsTheValueOfItsPlaceholder() => RunJob(nameof(GroupBoxCaptionJob));

        private static void GroupBoxCaptionJob(DesktopDriver driver, MainForm mainForm)
        {
            string caption = driver.Read(mainForm, () =>
            {
                var context = new Prisanix.UI.FormContext(KApp.Context);
                context["Store"] = "Main";
                var box = new GroupBox();
                new Prisanix.UI.WinForms.Controls.Builder.LabelAsTextControlAdapter(new Prisanix.UI.GroupBoxMetadata { Label = "Store {{Store}}" }, box, context, null);
                return box.Text;
            });
            Assert.Equal("Store Main", caption);
        }

        /// <summary>
        /// A caption's placeholder with a format shows a Long value past the int range in full.
        /// </summary>
        [Fact]
        public void CaptionFormatsALongPastTheIntRange() => RunJob(nameof(LongCaptionJob));

        private static void LongCaptionJob(DesktopDriver driver, MainForm mainForm)
        {
            string caption = driver.Read(mainForm, () =>
            {
                var context = new Prisanix.UI.FormContext(KApp.Context);
                context.AddProperty(new Prisanix.Metadata.Fields.LongField("Total", "Total"));
                context["Total"].SetValue(5000000000L);
                var box = new GroupBox();
                new Prisanix.UI.WinForms.Controls.Builder.LabelAsTextControlAdapter(new Prisanix.UI.GroupBoxMetadata { Label = "Total {{Total:D}}" }, box, context, null);
                return box.Text;
            });
            Assert.Equal("Total 5000000000", caption);
        }

        /// <summary>A list that records the text each search hands it.</summary>
        private class SearchReceiver : Control, Prisanix.UI.ISearchActionReceiver
        {
            public string Searched;
            public void Search(string str) => Searched = str;
        }

        /// <summary>
        /// A search action whose parameter is written as the metadata writes parameters, "[Find]",
        /// hands the form's text of Find to the list.
        /// </summary>
        [Fact]
        public void SearchActionHandsTheFormsTextToTheList() => RunJob(nameof(SearchActionJob));

        private static void SearchActionJob(DesktopDriver driver, MainForm mainForm)
        {
            string searched = driver.Read(mainForm, () =>
            {
                var context = new Prisanix.UI.FormContext(KApp.Context);
                context["Find"] = "Saw";
                var receiver = new SearchReceiver();
                var adapter = new Prisanix.UI.WinForms.Controls.Builder.LabelAsTextControlAdapter(new Prisanix.UI.PanelMetadata { Name = "List" }, receiver, context, null);
                new Prisanix.UI.WinForms.Controls.Builder.Actions.SearchAction().Process(adapter, new Prisanix.UI.SearchActionMetadata { SearchParam = "[Find]" }, null, null);
                return receiver.Searched;
            });
            Assert.Equal("Saw", searched);
        }
    }
}
