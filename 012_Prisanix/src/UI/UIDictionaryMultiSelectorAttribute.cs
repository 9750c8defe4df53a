using System;

namespace Prisanix.UI
{
	/// <summary>
	/// Атрибут для множественного селектора словарей
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
	public class UIDictionaryMultiSelectorAttribute : UIDictionarySingleSelectorAttribute
	{
		/// <summary>
		/// Конструктор атрибута множественного селектора справочников
		/// </summary>
		/// <param name="order">Порядок в UISchema</param>
		public UIDictionaryMultiSelectorAttribute(int order)
			: base(order)
		{
			// Height is reset from the inherited 24 to 0, which GetParam cannot tell apart from an
			// unset height.
			this.Height = 0;
			// Overrides the single-selector control type set by the base constructor, which runs
			// first.
			this.ControlType = typeof(DictionaryMultiSelectorMetadata);
		}
	}
}
