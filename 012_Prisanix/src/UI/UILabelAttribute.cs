using System;

namespace Prisanix.UI
{
	/// <summary>
	/// Атрибут для лэйбла
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
	public class UILabelAttribute : UIAttribute
	{
		/// <summary>
		/// Конструктор атрибута лэйбла
		/// </summary>
		/// <param name="order"></param>
		public UILabelAttribute(int order)
			: base(order)
		{
			// Only fixes the control type; all other parameters keep the base defaults.
			this.ControlType = typeof(LabelMetadata);
		}
	}
}
