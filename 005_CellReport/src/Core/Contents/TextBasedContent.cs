/*
 * The base for contents that render as text. Subclasses supply GetText, and this class adds
 * render-length truncation, color lookup and text search. GetActualStyle starts from the assigned
 * style and applies each "Style.*" parameter that holds a usable value. Overrides that are null or
 * cannot be converted keep the style's own value. Typed subclasses call it first and then add
 * their own format-related overrides.
 */
using System;

namespace CellReport.Core.Contents
{
	[Serializable]
	public abstract class TextBasedContent : BaseContent
	{
		#region Static fields and constants

		public static readonly TextContentStyle DefaultStyle = 
			new TextContentStyle(HorizontalAlignment.Center, VerticalAlignment.Middle,
				FontInfo.Default, "Black");

		/// <summary>
		/// Texts longer than this are cut so that the result is exactly this long, ellipsis
		/// included.
		/// </summary>
		private const int MaxTextLengthForRender = 4096;

		#endregion

		public abstract string GetText();

		public TextBasedContent(CellManager manager) :
			base(manager)
		{
		}

		public virtual string GetTextForRender()
		{
			string text = GetText();
			// A 5000-character text becomes its first 4093 characters plus "...", which is 4096 in
			// total. A text of exactly 4096 characters is left unchanged.
			text = text.Length > MaxTextLengthForRender ? text.Substring(0, MaxTextLengthForRender - 3) + "..." : text;
			return text;
		}

		/// <summary>
		/// Returns the default for null or for any value Convert cannot turn into a float.
		/// </summary>
		private float ConvertToSingle(object value, float defaultValue)
		{
			if (value == null)
				return defaultValue;

			try
			{
				return Convert.ToSingle(value);
			}
			catch
			{
				return defaultValue;
			}
		}

		private int ConvertToInt(object value, int defaultValue)
		{
			if (value == null)
				return defaultValue;

			try
			{
				return Convert.ToInt32(value);
			}
			catch
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Strings are parsed by enum member name (Enum.Parse also accepts numeric text), and
		/// numbers are converted directly. For example, "Bold" gives the int value of
		/// FontStyle.Bold.
		/// </summary>
		private int ConvertToEnum(Type enumType, object value, int defaultValue)
		{
			if (value == null)
				return defaultValue;

			try
			{
				if (value is string)
					value = Enum.Parse(enumType, (string)value);
				return Convert.ToInt32(value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public override BaseStyle GetActualStyle()
		{
			// GetStyle is virtual, so subclass styles arrive here; they all derive from
			// TextContentStyle, so the cast holds.
			TextContentStyle style = (TextContentStyle)GetStyle();
			try
			{
				// Color and font family overrides count only when the parameter value is a string.
				string color = GetParamValueByTarget("Style.Color") as string ?? style.Color;
				string family = GetParamValueByTarget("Style.Font.Family") as string ?? style.Font.Family;

				object obj = GetParamValueByTarget("Style.Font.Size");
				float size = ConvertToSingle(obj, style.Font.Size);

				obj = GetParamValueByTarget("Style.Font.Style");
				FontStyle fStyle = (FontStyle)ConvertToEnum(typeof(FontStyle), obj, (int)style.Font.Style);

				obj = GetParamValueByTarget("Style.HAlignment");
				int hAlignment = ConvertToEnum(typeof(HorizontalAlignment), obj, (int)style.HAlignment);

				obj = GetParamValueByTarget("Style.VAlignment");
				VerticalAlignment vAlignment = (VerticalAlignment)ConvertToEnum(typeof(VerticalAlignment), obj, (int)style.VAlignment);

				obj = GetParamValueByTarget("Style.Direction");
				Direction direction = (Direction)ConvertToEnum(typeof(Direction), obj, (int)style.Direction);

				obj = GetParamValueByTarget("Style.Angle");
				float angle = ConvertToSingle(obj, style.Angle);

				FontInfo cFont = new FontInfo(family, size, fStyle);
				// The result is a plain TextContentStyle. Subclasses wrap its fields into their
				// own style type.
				TextContentStyle cStyle = new TextContentStyle((HorizontalAlignment)hAlignment, vAlignment, cFont,
					color, angle, direction);
				return cStyle;
			}
			catch 
			{
				// Any exception while building the style drops every override, not only the
				// failing one, and returns the unmodified style.
				return style;
			}
		}

		/// <summary>
		/// DecimalContent overrides this to pick a color by sign.
		/// </summary>
		internal virtual string GetColor()
		{
			return ((TextContentStyle)GetActualStyle()).Color;
		}
		
		public virtual bool FindText(string text, bool caseSensetive)
		{
			// The case-insensitive path upper-cases both strings in the current culture.
			if (caseSensetive) return GetText().Contains(text);
			return GetText().ToUpper().Contains(text.ToUpper());
		}
	}
}
