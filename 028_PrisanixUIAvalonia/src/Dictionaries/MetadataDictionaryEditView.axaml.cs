/*
 * Once the view joins the visual tree, it queues two Loaded-priority dispatcher jobs: one asks the
 * view model's runtime to focus the first control, and the other resets the dirty baseline after a
 * short wait.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System.Threading.Tasks;

namespace Prisanix.UI.Avalonia.Dictionaries
{
    public partial class MetadataDictionaryEditView : UserControl
    {
        public MetadataDictionaryEditView()
        {
            InitializeComponent();
            AttachedToVisualTree += (_, _) =>
            {
                ScheduleDirtyBaselineReset();
                ScheduleInitialFocus();
            };
        }

        private void ScheduleInitialFocus()
        {
            // The view model is read at attach time, so a DataContext set later gets no initial
            // focus.
            if (DataContext is not MetadataDictionaryEditViewModel viewModel)
            {
                return;
            }

            Dispatcher.UIThread.Post(
                () => viewModel.Runtime.ScheduleActivateFirstControl(50),
                DispatcherPriority.Loaded);
        }

        private void ScheduleDirtyBaselineReset()
        {
            Dispatcher.UIThread.Post(async () =>
            {
                // The 250 ms wait comes before the type check, so a DataContext assigned during
                // the wait still gets its baseline reset.
                await Task.Delay(250);
                if (DataContext is MetadataDictionaryEditViewModel viewModel)
                {
                    viewModel.ResetDirtyBaseline();
                }
            }, DispatcherPriority.Loaded);
        }
    }
}
