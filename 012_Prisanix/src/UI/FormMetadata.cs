/*
 * Base description of a form. Icon, default service name, help link and the menu flag are stored
 * parameters. Attributes, saved params, declared params and declared scripts are read from child
 * objects of each type. GetFormTitle picks the display title.
 */
using System;
using System.Collections.Generic;

using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Форма
	/// </summary>
	[Serializable]
	public class FormMetadata: ControlMetadata
	{
		/// <summary>
		/// Имя ресурса иконки для формы
		/// </summary>
		public string Icon
		{
			get { return GetParameter<string>("Icon"); }
			set { SetParameter(value, "Icon"); }
		}

		/// <summary>
		/// Имя сервиса, которого вызывает по умолчанию
		/// </summary>
		public string DefaultServiceName
		{
			get { return GetParameter<string>("DefaultServiceName"); }
			set { SetParameter(value, "DefaultServiceName"); }
		}

		/// <summary>
		/// Ссылка на Wiki
		/// </summary>
		public string HelpUrl
		{
			get { return GetParameter<string>("HelpUrl"); }
			set { SetParameter(value, "HelpUrl"); }
		}

		/// <summary>
		/// Не показывать в меню
		/// </summary>
		public bool NotForMenu
		{
			get { return GetParameter<bool>("NotForMenu"); }
			set { SetParameter(value, "NotForMenu"); }
		}

		/// <summary>
		/// Returns Label if it is neither null nor empty, else Text under the same test, else Name,
		/// which may itself be null or empty; e.g. an empty Label and Text "Orders" give "Orders".
		/// </summary>
		public string GetFormTitle()
		{
			if (!string.IsNullOrEmpty(Label))
				return Label;

			if (!string.IsNullOrEmpty(Text))
				return Text;

			return this.Name;
		}

		public IEnumerable<FormAttribute> Attributes
		{
			get { return GetChildren<FormAttribute>(); }
		}

		public IEnumerable<SaveParamMetadata> SaveParams
		{
			get { return GetChildren<SaveParamMetadata>(); }
		}

		public IEnumerable<DeclareParamMetadata> DeclareParams
		{
			get { return GetChildren<DeclareParamMetadata>(); }
		}

		public IEnumerable<DeclareScriptMetadata> DeclareScripts
		{
			get { return GetChildren<DeclareScriptMetadata>(); }
		}
    }
}
