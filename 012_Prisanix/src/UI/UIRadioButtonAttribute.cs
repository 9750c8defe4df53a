using System;

namespace Prisanix.UI
{
	/// <summary>
	/// Атрибут для радиобаттона
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
	public class UIRadioButtonAttribute : UIAttribute
	{
        /// <summary>
        /// Конструктор атрибута радиобаттона
        /// </summary>
        /// <param name="order">Порядок в UISchema</param>
        public UIRadioButtonAttribute(int order) : base(order)
        {
			// Same defaults as the checkbox attribute, only with a radio button control.
			this.Height = 24;
			this.ControlType = typeof(RadioButtonMetadata);
		}

		/// <summary>
		/// Текущее значение
		/// </summary>
		public string Checked
		{
			// String-typed like the checkbox Checked value.
			get { return GetParam<string>("Checked"); }
			set { SetParam("Checked", value); }
		}
	}
}
