using System;
using System.Xml.Linq;
using System.Globalization;
using CellReport.Core.Contents;

namespace CellReport.Core
{
	/// <summary>
	/// Базовый класс стилей.
	/// </summary>
	[Serializable]
	public abstract class BaseStyle
    {
        /// <summary>
        /// Ид стиля.
        /// </summary>
        public string ID { get; set; }

		#region Статические методы

		/// <summary>
		/// Разбирает строковое описание цвета в (a, r, g, b) компоненты.
		/// </summary>
		/// <param name="color">Строковое описание цвета.</param>
		/// <param name="a">Компонента alpha.</param>
		/// <param name="r">Компонента red.</param>
		/// <param name="g">Компонента green.</param>
		/// <param name="b">Компонента blue.</param>
		public static void ParseColor(string color, out byte a, out byte r, out byte g, out byte b)
		{
			// Accepts "#RRGGBB", which is opaque, or "#AARRGGBB"; anything else is looked up by
			// name in ColorTable.
			if (color.StartsWith("#") && (color.Length == 7 || color.Length == 9))
			{
				if (color.Length == 7)
				{
					a = 255;
					r = byte.Parse(color.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
					g = byte.Parse(color.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
					b = byte.Parse(color.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
				}
				else
				{
					a = byte.Parse(color.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
					r = byte.Parse(color.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
					g = byte.Parse(color.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
					b = byte.Parse(color.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
				}
			}
			else
			{
				ColorTable.TryGetColor(color, out a, out r, out g, out b);
			}
		}

		#endregion

		#region Сериализация

		/// <summary>
		/// Разбирает XElement и создает соответствующий ему объект BaseStyle.
		/// </summary>
		/// <param name="element">XElement.</param>
		/// <returns>Возвращает BaseStyle.</returns>
		public static BaseStyle Parse(XElement element)
		{
			BaseStyle result = null;
			switch (element.Name.LocalName)
			{
				case "CellStyle": result = CellStyle.Parse(element); break;
				case "TextContentStyle": result = TextContentStyle.Parse(element); break;
				case "DecimalContentStyle": result = DecimalContentStyle.Parse(element); break;
				case "DateTimeContentStyle": result = DateTimeContentStyle.Parse(element); break;
				case "LineContentStyle": result = LineContentStyle.Parse(element); break;
			}
			if (element.Attribute("ID") == null && element.Name.LocalName != "ExternalStyle")
				throw new ApplicationException("Элемент стиля не содержит атрибут ID");
			if (result != null)
				result.ID = element.Attribute("ID").Value;
			return result;
		}

		/// <summary>
		/// Сериализует объект BaseStyle в XElement.
		/// </summary>
		/// <returns>Возвращает XElement.</returns>
		public XElement Serialize()
		{
			return OnSerialize(null);
		}

        /// <summary>
        /// Возвращает строковое описание стиля.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return ID;
        }

		/// <summary>
		/// Сериализация стиля.
		/// </summary>
		/// <param name="styleName">Имя сериализуемого стиля.</param>
		/// <returns>Возвращает сериализованный в XML объект стиля.</returns>
		protected virtual XElement OnSerialize(string styleName)
		{
			return new XElement(styleName ?? "BaseStyle",
                new XAttribute("ID", ID));
		}

		#endregion
	}
}
