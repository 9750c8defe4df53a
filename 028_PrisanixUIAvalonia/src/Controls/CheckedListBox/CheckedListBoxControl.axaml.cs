/*
 * Implements a list of checkboxes in which a user control creates its own view model, and that
 * model keeps one item per string and raises one combined notification when the checked set
 * changes. Each item raises its own event when its flag flips, and the list forwards it. Bulk
 * operations set a suppress flag, change many items, clear the flag, then raise a single
 * notification themselves. Checked state is matched by text, so items with equal text are checked
 * or unchecked together by the bulk setters.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Prisanix.UI.Avalonia.Controls.CheckedListBox;

/// <summary>
/// Список с чекбоксами.
/// VM — <see cref="CheckedListBoxViewModel"/> (наследник <c>ObservableObject</c>).
/// </summary>
public partial class CheckedListBoxControl : UserControl
{
    public CheckedListBoxControl()
    {
        InitializeComponent();
        DataContext = new CheckedListBoxViewModel();
    }

    /// <summary>
    /// If DataContext is later replaced with another type, the cast yields null; the ! only
    /// silences the nullable warning.
    /// </summary>
    public CheckedListBoxViewModel ViewModel => (DataContext as CheckedListBoxViewModel)!;
}

/// <summary>
/// Элемент списка с признаком выбора. Наследует <see cref="ObservableObject"/>.
/// </summary>
public partial class CheckedListBoxItemViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isChecked;

    public CheckedListBoxItemViewModel(string text, bool isChecked = false)
    {
        Text = text ?? string.Empty;
        // Sets the backing field directly, so the generated OnIsCheckedChanged hook does not run
        // and construction raises no CheckedChanged.
        _isChecked = isChecked;
    }

    public string Text { get; }

    /// <summary>Событие о переключении выбора.</summary>
    public event EventHandler? CheckedChanged;

    /// <summary>
    /// The generated IsChecked setter calls this only when the new value differs from the old one.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        CheckedChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// ViewModel списка с чекбоксами. Хранит <see cref="AllValues"/> и <see cref="CheckedValues"/>
/// и публикует <see cref="CheckedItemsChanged"/> при смене состояния.
/// </summary>
public partial class CheckedListBoxViewModel : ObservableObject
{
    public event EventHandler? CheckedItemsChanged;

    /// <summary>Тихий режим: не публикуем события во время программного обновления.</summary>
    private bool _suppress;

    public ObservableCollection<CheckedListBoxItemViewModel> Items { get; } = new();

    /// <summary>Все значения списка.</summary>
    public IReadOnlyList<string> AllValues => Items.Select(i => i.Text).ToList();

    /// <summary>Отмеченные значения.</summary>
    public IReadOnlyList<string> CheckedValues => Items.Where(i => i.IsChecked).Select(i => i.Text).ToList();

    /// <summary>Устанавливает полный список; сохраняет выбор для совпадающих по тексту пунктов.</summary>
    public void SetItems(IEnumerable<string>? items)
    {
        // Snapshots the checked texts before clearing. Example: old A (checked) and B, new B, A, C
        // gives A checked, and B and C unchecked.
        HashSet<string> previous = new(CheckedValues);
        _suppress = true;
        try
        {
            Items.Clear();
            if (items == null)
            {
                // Returning here skips the notification below, so a null list empties the control
                // silently.
                return;
            }

            foreach (string text in items)
            {
                CheckedListBoxItemViewModel item = new(text, previous.Contains(text));
                // Subscribing lets user toggles from the UI reach OnItemCheckedChanged.
                item.CheckedChanged += OnItemCheckedChanged;
                Items.Add(item);
            }
        }
        finally
        {
            _suppress = false;
        }
        // Raised once after a rebuild, even when the checked set is unchanged.
        CheckedItemsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Отмечает только переданные значения.</summary>
    public void SetCheckedItems(IEnumerable<string>? values)
    {
        // A null argument unchecks everything. Texts absent from Items are ignored.
        HashSet<string> checkedSet = new(values ?? Enumerable.Empty<string>());
        bool anyChanged = false;
        _suppress = true;
        try
        {
            foreach (CheckedListBoxItemViewModel item in Items)
            {
                bool isChecked = checkedSet.Contains(item.Text);
                if (item.IsChecked != isChecked)
                {
                    item.IsChecked = isChecked;
                    anyChanged = true;
                }
            }
        }
        finally
        {
            _suppress = false;
        }
        // Notifies only when at least one flag actually flipped.
        if (anyChanged)
        {
            CheckedItemsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Отметить все.</summary>
    [RelayCommand]
    private void SelectAll()
    {
        _suppress = true;
        try
        {
            foreach (CheckedListBoxItemViewModel item in Items)
            {
                item.IsChecked = true;
            }
        }
        finally
        {
            _suppress = false;
        }
        // Raised even if every item was already checked.
        CheckedItemsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Снять отметки со всех.</summary>
    [RelayCommand]
    private void Clear()
    {
        _suppress = true;
        try
        {
            foreach (CheckedListBoxItemViewModel item in Items)
            {
                item.IsChecked = false;
            }
        }
        finally
        {
            _suppress = false;
        }
        CheckedItemsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnItemCheckedChanged(object? sender, EventArgs e)
    {
        // While a bulk loop runs, this skips per-item notifications so the loop can raise one
        // afterwards.
        if (!_suppress)
        {
            CheckedItemsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
