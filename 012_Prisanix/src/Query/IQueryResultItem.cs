namespace Prisanix.Query
{
	using Prisanix.Core;

	/// <summary>
	/// Предоставляет доступ к текущей записи в запросе
	/// </summary>
	public interface IQueryResultItem : IContextualPropertyObject
	{
		/// <summary>
		/// Returns the object at the current cursor position.
		/// </summary>
		BaseObject GetCurrent();
	}
}
