using System;

namespace CellReport.Core
{
	/// <summary>
	/// Внешний стиль.
	/// </summary>
	[Serializable]
	public class ExternalStyle
	{
		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="uri">Адрес стиля.</param>
		public ExternalStyle(string uri)
		{
			Uri = uri;
		}

		/// <summary>
		/// Возвращает адрес стиля.
		/// </summary>
		public string Uri { get; private set; }
	}
}
