/*
 * Holds one node of a bookmark tree and converts it to and from XML. Serialize writes each
 * non-empty string property as an attribute, a set location as a nested Location element and each
 * child as a nested BookMark element. Parse reads the same shape back, recursively. Empty strings
 * are never written, so a round trip turns an empty property into null.
 */
using System.Xml.Linq;

namespace CellReport.Core.BookMarks
{
    [Serializable]
    public class BookMark
    {
        public string? SectionID { get; set; }
        public string? TextParamName { get; set; }
        public string? VisibleParamName { get; set; }
        public string? Name { get; set; }
        public string? Image { get; set; }
        public CellLocation Location { get; set; }
        /// <summary>
        /// Only the constructor and Clone replace this list, so callers add and remove children in
        /// place.
        /// </summary>
        public List<BookMark> Child { get; private set; }

        public BookMark()
        {
            Child = new List<BookMark>();
            // Starting at None means Serialize omits the Location element until a real cell is
            // assigned.
            Location = CellLocation.None;
        }

        public string? GetText() => 
            Name;

        public BookMark Clone()
        {
            // MemberwiseClone copies the strings and Location, then Child gets a fresh empty list,
            // so the copy has no children and never shares the original's list.
            var result = (BookMark)MemberwiseClone();
            result.Child = new List<BookMark>();
            return result;
        }

        internal XElement Serialize()
        {
            var element = new XElement("BookMark");

            if (!string.IsNullOrEmpty(SectionID))
                element.Add(new XAttribute("SectionID", SectionID));

            if (!string.IsNullOrEmpty(TextParamName))
                element.Add(new XAttribute("TextParamName", TextParamName));

            if (!string.IsNullOrEmpty(VisibleParamName))
                element.Add(new XAttribute("VisibleParamName", VisibleParamName));

            if (!string.IsNullOrEmpty(Name))
                element.Add(new XAttribute("Name", Name));

            if (!string.IsNullOrEmpty(Image))
                element.Add(new XAttribute("Image", Image));

            // Location is written only when it differs from None, which matches Parse leaving None
            // when the element is absent.
            if(!Location.Equals(CellLocation.None))
                element.Add(new XElement("Location",
                    new XAttribute("Row", Location.Row),
                    new XAttribute("Column", Location.Column)));

            foreach (var child in Child)
                element.Add(child.Serialize());

            return element;
        }

        internal static BookMark Parse(XElement element)
        {
            var result = new BookMark();

            if (element.Attribute("SectionID") is not null)
                result.SectionID = element.Attribute("SectionID")!.Value;

            if (element.Attribute("TextParamName") is not null)
                result.TextParamName = element.Attribute("TextParamName")!.Value;

            if (element.Attribute("VisibleParamName") is not null)
                result.VisibleParamName = element.Attribute("VisibleParamName")!.Value;

            if (element.Attribute("Name") is not null)
                result.Name = element.Attribute("Name")!.Value;

            if (element.Attribute("Image") is not null)
                result.Image = element.Attribute("Image")!.Value;

            // Row and Column are read with the invariant culture; a missing attribute or
            // non-numeric text throws instead of yielding a default.
            if (element.Element("Location") is not null)
                result.Location = new CellLocation
                {
                    Row = int.Parse(element.Element("Location")!.Attribute("Row")!.Value,
                        System.Globalization.CultureInfo.InvariantCulture),
                    Column = int.Parse(element.Element("Location")!.Attribute("Column")!.Value,
                        System.Globalization.CultureInfo.InvariantCulture)
                };

            // Only direct BookMark children are read here; each recursive Parse call handles its
            // own subtree.
            foreach (var el in element.Elements("BookMark"))
                result.Child.Add(Parse(el));

            return result;
        }
    }
}
