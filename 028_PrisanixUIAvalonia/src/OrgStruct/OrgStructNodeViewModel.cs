using System.Collections.ObjectModel;

namespace Prisanix.UI.Avalonia.OrgStruct;

/// <summary>
/// View-модель узла дерева структуры организации.
/// </summary>
/// <param name="code">Гуид структуры (null для виртуального корня)</param>
/// <param name="name">Название структуры</param>
/// <param name="isCurrent">Является ли структура текущей</param>
/// <param name="isRoot">Является ли узел виртуальным корнем</param>
public sealed class OrgStructNodeViewModel(Guid? code, string name, bool isCurrent, bool isRoot = false) {
	/// <summary>
	/// Null for the virtual root.
	/// </summary>
	public Guid? Code { get; } = code;
	/// <summary>
	/// Display text only: a current unit "Sales" becomes "* Sales", so don't treat it as the stored
	/// name.
	/// </summary>
	public string Name { get; } = isCurrent ? $"* {name}" : name;
	public bool IsCurrent { get; } = isCurrent;
	public bool IsRoot { get; } = isRoot;
	public ObservableCollection<OrgStructNodeViewModel> Children { get; } = [];
}
