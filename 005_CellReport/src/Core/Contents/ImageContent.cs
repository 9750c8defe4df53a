/*
 * References an image by URI and loads its bytes through the cell manager. ActualUri prefers a
 * parameter targeted at "Uri" over the stored Uri. GetImageData fetches on first use and then
 * returns the cached bytes. Parse and OnSerialize map Uri, ColSpan and RowSpan to XML attributes,
 * leaving out empty or zero values.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace CellReport.Core.Contents
{
	[Serializable]
	public class ImageContent : BaseContent
	{
		#region Static fields and constants

		public static readonly ImageContentStyle DefaultStyle = 
			new ImageContentStyle();
		/// <summary>
		/// Holds the bytes from the first successful fetch. Once it is set, later calls return it
		/// even if ActualUri has changed.
		/// </summary>
		private byte[] _cache;

		#endregion

		public ImageContent(CellManager manager) :
			base(manager)
		{
		}

		public override BaseStyle GetStyle()
		{
			return GetStyle<ImageContentStyle>() ?? DefaultStyle;
		}

		public string Uri { get; set; }

		public int ColSpan { get; set; }

		public int RowSpan { get; set; }

		/// <summary>
		/// The parameter value must be a string or null; null falls back to Uri.
		/// </summary>
		public string ActualUri => (string)GetParamValueByTarget("Uri") ?? Uri;

		public byte[] GetImageData()
		{
			string uri = ActualUri;
			// No fetch happens for an empty URI. If the manager returns null, the cache stays
			// empty and the next call tries again.
			if (!string.IsNullOrEmpty(uri) && _cache == null)
				_cache = _manager.GetDataByUri(uri);

			// Callers always get an array, possibly empty, never null.
			return _cache ?? new byte[0];
		}

		internal new static ImageContent Parse(CellManager manager, XElement element)
		{
			ImageContent content = new ImageContent(manager);

			if (element.Attribute("Uri") != null)
				content.Uri = element.Attribute("Uri").Value;

			// Spans are parsed in the invariant culture; non-numeric text throws FormatException.
			if (element.Attribute("ColSpan") != null)
				content.ColSpan = int.Parse(element.Attribute("ColSpan").Value, 
					NumberStyles.Number, CultureInfo.InvariantCulture);

			if (element.Attribute("RowSpan") != null)
				content.RowSpan = int.Parse(element.Attribute("RowSpan").Value,
					NumberStyles.Number, CultureInfo.InvariantCulture);

			return content;
		}

		protected override XElement OnSerialize(string contentName)
		{
			XElement element = base.OnSerialize(contentName ?? "ImageContent");

			if (!string.IsNullOrEmpty(Uri))
				element.Add(new XAttribute("Uri", Uri));

			// Zero spans are omitted, which matches the int default that Parse leaves when the
			// attribute is missing.
			if (ColSpan != 0)
				element.Add(new XAttribute("ColSpan", ColSpan.ToString(CultureInfo.InvariantCulture)));

			if (RowSpan != 0)
				element.Add(new XAttribute("RowSpan", RowSpan.ToString(CultureInfo.InvariantCulture)));

			return element;
		}

		public override string ToString()
		{
			string text = Uri ?? string.Empty;
			// Long URIs are cut for the label. For example, a 25-character URI shows its first 10
			// characters followed by "...".
			if (text.Length > 10)
				text = text.Substring(0, 10) + "...";

			return "Изображение (" + text + ")";
		}
	}
}
