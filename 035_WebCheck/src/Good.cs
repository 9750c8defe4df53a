/*
 * Holds one sold line item and turns it into a Good XML element. Numbers are written in invariant
 * culture, so decimals always use a period whatever the machine locale.
 */
using System.Xml.Linq;
using System.Globalization;

namespace WebCheck
{
  class Good
  {

    public string Code { get; set; }
    public string Name { get; set; }
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public int TaxRate { get; set; } = 2;
    public decimal Sum { get; set; }

    public XElement ToElement()
    {
      // Code is zero-padded to at least five characters, e.g. "42" becomes "00042". Sum is written
      // as stored, not derived from Quantity and Price.
      XElement xgood = new XElement("Good",
        new XAttribute("Code", Code.PadLeft(5, '0')),
        new XAttribute("Name", Name),
        new XAttribute("Quantity", Quantity.ToString(CultureInfo.InvariantCulture)),
        new XAttribute("Price", Price.ToString(CultureInfo.InvariantCulture)),
        new XAttribute("Sum", Sum.ToString(CultureInfo.InvariantCulture)),
        new XAttribute("TaxRate", TaxRate.ToString(CultureInfo.InvariantCulture))
        );
      return xgood;
    }
  }
}
