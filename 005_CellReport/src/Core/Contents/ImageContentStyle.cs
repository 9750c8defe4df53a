using System;
using System.Xml.Linq;

namespace CellReport.Core.Contents
{
	/// <summary>
	/// Represents style for <see cref="ImageContent" />.
	/// </summary>
	[Serializable]
	public class ImageContentStyle : BaseStyle
	{
		/// <summary>
		/// Initializes a new instance of <see cref="ImageContentStyle" />.
		/// </summary>
		public ImageContentStyle()
		{
		}

		/// <summary>
		/// Equality is whatever BaseStyle decides. This style adds no fields.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (base.Equals(obj))
				return true;

			return false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// The element is ignored. Every parsed image style is identical.
		/// </summary>
		internal new static ImageContentStyle Parse(XElement element)
		{
			return new ImageContentStyle();
		}

		protected override XElement OnSerialize(string styleName)
		{
			return base.OnSerialize(styleName ?? "ImageContentStyle");
		}
	}
}
