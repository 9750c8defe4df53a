using System;

namespace Prisanix.UI
{
	/// <summary>
	/// Атрибут группбокса
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
	public class UIGroupAttribute : UIAttribute
	{
		/// <summary>
		/// Конструктор атрибута группбокса
		/// </summary>
		/// <param name="order">Порядок сортировки атрибута</param>
		public UIGroupAttribute(int order)
			: base(order)
		{
			// Only the control type is set; no height default is given.
			this.ControlType = typeof(GroupBoxMetadata);
		}
	}
}
