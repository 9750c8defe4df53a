/*
 * Base for view models that ask their view to close, passing an optional dialog result.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Prisanix.UI.Avalonia.ViewModels
{
    public abstract class ViewModelBase : ObservableObject
    {
        public event EventHandler<bool?>? CloseRequested;

        protected void RequestClose(bool? dialogResult = null)
        {
            CloseRequested?.Invoke(this, dialogResult);
        }
    }
}
