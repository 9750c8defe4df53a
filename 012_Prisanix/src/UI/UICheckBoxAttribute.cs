using System;

namespace Prisanix.UI
{
	/// <summary>
	/// Атрибут для чекбокса
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
	public class UICheckBoxAttribute : UIAttribute
	{
        /// <summary>
        /// Конструктор атрибута чекбокса
        /// </summary>
        /// <param name="order">Порядок в UISchema</param>
        public UICheckBoxAttribute(int order) : base(order)
        {
			// Fixed height 24, like the single selector.
			this.Height = 24;
			this.ControlType = typeof(CheckBoxMetadata);
		}

		/// <summary>
		/// Текущее значение
		/// </summary>
		public string Checked
		{
			// Kept as a string, not a bool, so it can hold a value that is evaluated later.
			get { return GetParam<string>("Checked"); }
			set { SetParam("Checked", value); }
		}
	}
}
