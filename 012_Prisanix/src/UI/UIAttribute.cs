using System;
using System.Collections.Generic;

namespace Prisanix.UI
{
	/// <summary>
	/// Базовый класс для аттрибутов UISchema
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
	public class UIAttribute : Attribute
	{
		/// <summary>
		/// Parameters are stored in this dictionary rather than in fields, so every property set,
		/// including the defaults in constructors, appears in Params.
		/// </summary>
		private readonly Dictionary<string, object> _params = new Dictionary<string, object>();

		/// <summary>
		/// Упорядоченный список параметров атрибута
		/// </summary>
		public IDictionary<string, object> Params
		{
			// Exposed as a mutable dictionary; callers can change values through it without the
			// setters.
			get { return _params; }
		}

		/// <summary>
		/// Контсруктор базового класса UIAttribute
		/// </summary>
		/// <param name="order">Порядок следования атрибута</param>
		public UIAttribute(int order)
		{
			// Order and an empty Group are always present in Params; other keys appear only once
			// set.
			this.Order = order;
			this.Group = String.Empty;
		}

		/// <summary>
		/// Задает значение параметра
		/// </summary>
		/// <param name="name">Имя параметра</param>
		/// <param name="value">Значение параметра</param>
		protected void SetParam(string name, object value)
		{
			// Setting a name again overwrites its value, so the last assignment wins.
			this._params[name] = value;
		}

		/// <summary>
		/// Возвращает значение параметра
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="name">Имя параметра</param>
		/// <returns>Значение параметра</returns>
		protected T GetParam<T>(string name)
		{
			object result;
			if (this._params.TryGetValue(name, out result))
			{
				// Cast, not conversion: a stored value of another type throws
				// InvalidCastException, for example a long stored where int is read.
				return (T)result;
			}
			else
			{
				// A missing key gives default(T): 0 for Width and Height, null for strings, false
				// for bools.
				return default(T);
			}
		}

		/// <summary>
		/// Определяет сортировку аттрибута элемента
		/// </summary>
		public int Order
		{
			get { return GetParam<int>("Order"); }
			set { SetParam("Order", value); }
		}
		/// <summary>
		/// Метка элемента
		/// </summary>
		public string Label
		{
			get { return GetParam<string>("Label"); }
			set { SetParam("Label", value); }
		}
		/// <summary>
		/// Подсказка элемента
		/// </summary>
		public string ToolTip
		{
			get { return GetParam<string>("ToolTip"); }
			set { SetParam("ToolTip", value); }
		}
		/// <summary>
		/// Группа элемента
		/// </summary>
		public string Group
		{
			get { return GetParam<string>("Group"); }
			set { SetParam("Group", value); }
		}
		/// <summary>
		/// Доступность элемента
		/// </summary>
		public string Enabled
		{
			get { return GetParam<string>("Enabled"); }
			set { SetParam("Enabled", value); }
		}
		/// <summary>
		/// Видимость элемнта
		/// </summary>
		public string Visible
		{
			get { return GetParam<string>("Visible"); }
			set { SetParam("Visible", value); }
		}
		/// <summary>
		/// Ширина элемента
		/// </summary>
		public int Width
		{
			get { return GetParam<int>("Width"); }
			set { SetParam("Width", value); }
		}
		/// <summary>
		/// Высота элемента
		/// </summary>
		public int Height
		{
			get { return GetParam<int>("Height"); }
			set { SetParam("Height", value); }
        }

		/// <summary>
		/// Тип котрола, соответствующий аттрибуту
		/// </summary>
		public Type ControlType { get; protected set; }

	}
}
