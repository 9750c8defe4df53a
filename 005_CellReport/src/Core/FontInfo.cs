using System;
using System.Xml.Linq;
using System.Globalization;

namespace CellReport.Core
{
	/// <summary>
	/// Информация о шрифте.
	/// </summary>
	[Serializable]
	public class FontInfo
	{
		/// <summary>
		/// Возвращает Arial 10.
		/// </summary>
		public static readonly FontInfo Default = new FontInfo("Arial", 10f);

		/// <summary>
		/// Получает имя семейства шрифта.
		/// </summary>
		public string Family { get; private set; }

		/// <summary>
		/// Получает размер шрифта.
		/// </summary>
		public float Size { get; private set; }

		/// <summary>
		/// Получает стиль шрифта.
		/// </summary>
		public FontStyle Style { get; private set; }

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="family">Имя семейства шрифта.</param>
		/// <param name="size">Размер шрифта.</param>
		public FontInfo(string family, float size)
			: this(family, size, FontStyle.Regular)
		{
		}

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="family">Имя семейства шрифта.</param>
		/// <param name="size">Размер шрифта.</param>
		/// <param name="style">Стиль шрифта.</param>
		public FontInfo(string family, float size, FontStyle style)
		{
			// Equality and the hash code use Family, so a null family would break both.
			if (family == null)
				throw new ArgumentNullException("family");

			Family = family;
			Size = size;
			Style = style;
		}

		/// <summary>
		/// Сравнивает два шрифта.
		/// </summary>
		/// <param name="obj">Второй шрифт с которым происходит сравнение.</param>
		/// <returns>Возвращает true, если объекты равны, иначе false.</returns>
		public override bool Equals(object obj)
		{
			// Reference equality gives a quick match before the fields are compared.
			if (base.Equals(obj))
				return true;

			FontInfo font = obj as FontInfo;
			if (font != null)
				return Family == font.Family && Size == font.Size && Style == font.Style;
			return false;
		}

		/// <summary>
		/// Возвращает хэш код шрифта.
		/// </summary>
		/// <returns>Возвращает хэш код.</returns>
		public override int GetHashCode()
		{
			// Equal fonts give equal sums, so this agrees with Equals.
			return Family.GetHashCode() + Size.GetHashCode() + Style.GetHashCode();
		}

		#region IO

		/// <summary>
		/// A missing element, an empty family or a size of 0 or less gives Default; unknown style
		/// words are ignored.
		/// </summary>
		internal static FontInfo Parse(XElement element)
		{
			FontInfo value = FontInfo.Default;
			if (element != null)
			{
				string family = null;
				if (element.Attribute("Family") != null)
					family = element.Attribute("Family").Value;

				float size = 0;
				if (element.Attribute("Size") != null)
					size = float.Parse(element.Attribute("Size").Value, CultureInfo.InvariantCulture);

				FontStyle style = FontStyle.Regular;
				if (element.Attribute("Style") != null)
				{
					// Styles may be split by spaces, commas or semicolons, so the enum text that
					// Serialize writes, for example "Bold, Italic", reads back.
					foreach (string item in element.Attribute("Style").Value.Split(new [] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
					{
						switch (item)
						{
							case "Bold":
								style = style | FontStyle.Bold;
								break;
							case "Italic":
								style = style | FontStyle.Italic;
								break;
							case "Strikeout":
								style = style | FontStyle.Strikeout;
								break;
							case "Underline":
								style = style | FontStyle.Underline;
								break;
						}
					}
				}

				if (!string.IsNullOrEmpty(family) && size > 0)
				{
					value = new FontInfo(family, size, style);
				}
			}
			return value;
		}

		/// <summary>
		/// Style is written with the enum's ToString, which Parse splits back into flags.
		/// </summary>
		internal XElement Serialize()
		{
			return new XElement("Font", 
					new XAttribute("Family", Family),
					new XAttribute("Size", Size.ToString(CultureInfo.InvariantCulture)),
					new XAttribute("Style", this.Style));
		}

		#endregion
	}
}
