namespace Prisanix.Core
{
	/// <summary>
	/// Lets an object react after one of its properties changes.
	/// </summary>
	public interface IPropertyChangeNotifier
	{
		/// <summary>
		/// Вызывается после изменения свойства объекта
		/// </summary>
		/// <param name="property">Изменённое свойство</param>
		void NotifyPropertyChanged(Property property);
	}
}
