using System;

using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Describes an additional form inserted into a container of a main form.
	/// </summary>
	[Serializable]
	public class FormPart: ParametrizedObject
	{
		/// <summary>
		/// Имя формы
		/// </summary>
		public string FormName // имя главной формы
		{
			get { return GetParameter<string>("FormName"); }
			set { SetParameter(value, "FormName"); }
		}

		/// <summary>
		/// Имя контейнера
		/// </summary>
		public string ContainerName
		{
			get { return GetParameter<string>("ContainerName"); }
			set { SetParameter(value, "ContainerName"); }
		}

		/// <summary>
		/// Порядковый номер дополнительной формы в контейнере
		/// </summary>
		public string Index
		{
			// Kept as a string although it holds a position, so any numeric parsing happens where
			// it is used.
			get { return GetParameter<string>("Index"); }
			set { SetParameter(value, "Index"); }
		}

		/// <summary>
		/// Заменять все существующие в контейнере доп.формы, или добавлять
		/// </summary>
		public bool Replace
		{
			// True replaces the additional forms already in the container, false adds this one;
			// unset reads as false.
			get { return GetParameter<bool>("Replace"); }
			set { SetParameter(value, "Replace"); }
		}

	}
}
