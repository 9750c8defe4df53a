/*
 * Holds one payment amount, with ID 1 by default, and writes it as a Payment XML element using
 * invariant-culture numbers.
 */
using System.Globalization;
using System.Xml.Linq;

namespace WebCheck
{
  class Payment
  {
    public decimal Sum { get; set; }
    public int ID { get; set; } = 1;

    public XElement ToElement()
    {
      XElement xpayment = new XElement("Payment",
        new XAttribute("ID", ID.ToString(CultureInfo.InvariantCulture)),
        new XAttribute("Sum", Sum.ToString(CultureInfo.InvariantCulture))
        );
      return xpayment;
    }
  }
}
