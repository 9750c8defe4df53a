using System;

namespace Prisanix.UI
{
	/// <summary>
	/// Base class for dictionary selectors
	/// </summary>
	public abstract class UIDictionarySelectorAttribute : UIAttribute
	{
		/// <summary>
		/// Abstract: only the concrete selectors set ControlType.
		/// </summary>
		protected UIDictionarySelectorAttribute(int order)
			: base(order)
		{
		}

		/// <summary>
		/// Текущее значение
		/// </summary>
		public string Value
		{
			get { return GetParam<string>("Value"); }
			set { SetParam("Value", value); }
		}
		/// <summary>
		/// Имя справочника
		/// </summary>
		public string DictionaryName
		{
			get { return GetParam<string>("DictionaryName"); }
			set { SetParam("DictionaryName", value); }
		}
		/// <summary>
		/// Имя формы справочника
		/// </summary>
		public string DictionaryFormName
		{
			get { return GetParam<string>("DictionaryFormName"); }
			set { SetParam("DictionaryFormName", value); }
		}
		/// <summary>
		/// Статус отображаемых записей справочника
		/// </summary>
		public DictionaryStatusFilter DictionaryStatus
		{
			// Read as the enum; unset gives the enum's default value.
			get { return GetParam<DictionaryStatusFilter>("DictionaryStatus"); }
			set { SetParam("DictionaryStatus", value); }
		}
		/// <summary>
		/// Тип отображаемых записей справочника
		/// </summary>
		public DictionaryTypeFilter DictionaryType
		{
			get { return GetParam<DictionaryTypeFilter>("DictionaryType"); }
			set { SetParam("DictionaryType", value); }
        }
    }

	/// <summary>
	/// Атрибут для одиночного селектора словарей
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
	public class UIDictionarySingleSelectorAttribute : UIDictionarySelectorAttribute
	{
		/// <summary>
		/// Конструктор атрибута одиночного селектора справочников
		/// </summary>
		/// <param name="order">Порядок в интерфейсе</param>
		public UIDictionarySingleSelectorAttribute(int order)
			: base(order)
		{
			// Defaults: height 24, open button hidden, clear and select buttons shown; the caller
			// can change them after construction.
			this.ControlType = typeof(DictionarySingleSelectorMetadata);
			this.Height = 24;
			this.ShowOpenButton = false;
			this.ShowClearButton = true;
			this.ShowSelectButton = true;
		}

		/// <summary>
		/// Отображать кнопку открытия записи
		/// </summary>
		public bool ShowOpenButton
		{
			get { return GetParam<bool>("ShowOpenButton"); }
			set { SetParam("ShowOpenButton", value); }
		}
		/// <summary>
		/// Отображать кнопку очистки
		/// </summary>
		public bool ShowClearButton
		{
			get { return GetParam<bool>("ShowClearButton"); }
			set { SetParam("ShowClearButton", value); }
		}
		/// <summary>
		/// Отображать кнопку выбора записи
		/// </summary>
		public bool ShowSelectButton
		{
			get { return GetParam<bool>("ShowSelectButton"); }
			set { SetParam("ShowSelectButton", value); }
		}
	}

}
