using CommunityToolkit.Mvvm.ComponentModel;

namespace Prisanix.UI.Avalonia.Ribbon;

/// <summary>Элемент группы ленты: простой пункт или стопка из N маленьких.</summary>
public abstract class RibbonGroupEntryViewModel : ObservableObject
{
}
