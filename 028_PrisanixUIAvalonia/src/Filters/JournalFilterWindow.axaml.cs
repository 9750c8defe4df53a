using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;

namespace Prisanix.UI.Avalonia.Filters;

/// <summary>
/// «Фильтр» журнала: доступные поля, условия, документы и имя шаблона.
/// Возвращает построенную модель только по «Применить» — «Отмена» её отбрасывает.
/// </summary>
public partial class JournalFilterWindow : Window
{
    /// <summary>
    /// This constructor leaves ViewModel null; the double-tap handlers check for that.
    /// </summary>
    public JournalFilterWindow()
    {
        InitializeComponent();
    }

    public JournalFilterWindow(JournalFilterViewModel viewModel) : this()
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        // The flag becomes the ShowDialog result; closing without it yields false, so only Apply
        // gives true.
        viewModel.CloseRequested += (_, accepted) => Close(accepted);
    }

    /// <summary>Модель окна — вызывающий код строит по ней фильтр журнала.</summary>
    public JournalFilterViewModel ViewModel { get; }

    /// <summary>
    /// Открывает окно фильтра над журналом и возвращает модель, если
    /// пользователь нажал «Применить», либо null при отказе.
    /// </summary>
    public static async Task<JournalFilterViewModel> ShowAsync(
        Window owner, JournalControl journal, JournalFilterTemplate currentTemplate)
    {
        // A missing owner or journal is treated like Cancel: no window opens and null is returned.
        if (owner == null || journal == null) return null;

        var vm = new JournalFilterViewModel(journal, currentTemplate);
        var accepted = await new JournalFilterWindow(vm).ShowDialog<bool>(owner);
        return accepted ? vm : null;
    }

    private void AvailableFields_OnDoubleTapped(object sender, TappedEventArgs e)
    {
        // Double-tap reuses the arrow button's command and its CanExecute, so it does nothing when
        // that button would be disabled.
        if (ViewModel?.AddFieldCommand.CanExecute(null) == true)
            ViewModel.AddFieldCommand.Execute(null);
    }

    private void AvailableDocuments_OnDoubleTapped(object sender, TappedEventArgs e)
    {
        if (ViewModel?.AddDocumentCommand.CanExecute(null) == true)
            ViewModel.AddDocumentCommand.Execute(null);
    }

    private void SelectedDocuments_OnDoubleTapped(object sender, TappedEventArgs e)
    {
        if (ViewModel?.RemoveDocumentCommand.CanExecute(null) == true)
            ViewModel.RemoveDocumentCommand.Execute(null);
    }
}
