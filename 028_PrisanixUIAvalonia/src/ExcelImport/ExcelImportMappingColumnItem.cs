using CommunityToolkit.Mvvm.ComponentModel;

namespace Prisanix.UI.Avalonia.ExcelImport;

/// <summary>
///     Рядок зіставлення: колонка Excel і вибране для неї поле таблиці.
/// </summary>
public partial class ExcelImportMappingColumnItem : ObservableObject
{
    /// <summary>
    /// Set once at creation. Only the selected field raises change notifications.
    /// </summary>
    public int SourceColumnIndex { get; init; }
    public string SourceHeader { get; init; }
    [ObservableProperty] public partial string SelectedFieldName { get; set; }
}
