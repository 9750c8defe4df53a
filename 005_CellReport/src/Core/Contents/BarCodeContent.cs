/*
 * Defines barcode cell content and its style type. The stored code, symbology and orientation are
 * persisted as XML, and Parse rebuilds an instance from the element that OnSerialize produces. At
 * run time, GetCode and GetBarCodeType let a parameter value found by target name override the
 * stored code or type.
 */
using System;
using System.Xml.Linq;

namespace CellReport.Core.Contents
{
    [Serializable]
    public class BarCodeContentStyle : BaseStyle
    {
        protected override XElement OnSerialize(string styleName)
        {
            // Ignores styleName, so the element is always named BarCodeContentStyle.
            return base.OnSerialize(nameof(BarCodeContentStyle));
        }
    }

    [Serializable]
    public class BarCodeContent : BaseContent
    {
        /// <summary>
        /// One shared instance that GetStyle returns for every barcode that has no
        /// BarCodeContentStyle of its own.
        /// </summary>
        public static readonly BarCodeContentStyle DefaultStyle = new BarCodeContentStyle();

        public BarCodeContent(CellManager manager, string code, BarCodeType type, Orientation orientation) : base(manager)
        {
            Code = code;
            Type = type;
            Orientation = orientation;
        }

        /// <summary>
        /// Leaves Code null and Orientation at its enum default.
        /// </summary>
        public BarCodeContent(CellManager manager, BarCodeType type)
            : base(manager)
        {
            Type = type;
        }

        public BarCodeType Type { get; private set; }

        public Orientation Orientation { get; private set; }

        public string Code { get; private set; }

        public string GetCode()
        {
            // A non-null parameter value for "Code" wins over the stored Code; with neither,
            // callers get an empty string, never null.
            var result = GetParamValueByTarget("Code")?.ToString() ?? Code;
            if (result == null) result = string.Empty;
            return result;
        }

        public BarCodeType GetBarCodeType()
        {
            var result = Type;
            if (GetParamValueByTarget("Type") != null)
            {
                // The parameter's text must be a BarCodeType member name, or Enum.Parse throws.
                result = (BarCodeType)Enum.Parse(typeof(BarCodeType), GetParamValueByTarget("Type").ToString());
            }
            return result;
        }

        public override BaseStyle GetStyle()
        {
            return GetStyle<BarCodeContentStyle>() ?? DefaultStyle;
        }

        internal static BarCodeContent Parse(CellManager manager, XElement element)
        {
            var type = BarCodeType.Auto;
            if (element.Attribute("Type") != null)
            {
                type = (BarCodeType)Enum.Parse(typeof(BarCodeType), element.Attribute("Type").Value);
            }
            var orientation = Orientation.Horizontal;
            if (element.Attribute("Orientation") != null)
            {
                orientation = (Orientation)Enum.Parse(typeof(Orientation), element.Attribute("Orientation").Value);
            }
            string code = null;
            if (element.Element("Code") != null)
            {
                // An empty Code element yields an empty string, so a null Code written by
                // OnSerialize comes back as empty.
                code = element.Element("Code").Value;
            }

            return new BarCodeContent(manager, code, type, orientation);
        }

        protected override XElement OnSerialize(string contentName)
        {
            var result = base.OnSerialize(contentName ?? nameof(BarCodeContent));
            result.Add(
                new XAttribute("Type", Type),
                new XAttribute("Orientation", Orientation),
                new XElement("Code", Code)
            );
            return result;
        }

        public override string ToString()
        {
            var code = Code ?? string.Empty;
            // Example: a 14-character code shows its first 10 characters followed by "...".
            code = code.Length > 10 ? code.Substring(0, 10) + "..." : code;
            return $"Штрихкод ({code})";
        }
    }
}
