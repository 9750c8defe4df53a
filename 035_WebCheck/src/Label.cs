/*
 * Builds an L XML element from an email, numbered upper and lower text lines, and a P-prefixed
 * attribute group written only when RRN is non-empty.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace WebCheck
{
  class Label
  {

    public string EMail { get; set; }
    public List<string> UpLines { get; set; } = new List<string>();
    public List<string> DownLines { get; set; } = new List<string>();

    public string RRN { get; set; }
    public string PA { get; set; }
    public string PB { get; set; }
    public string PC { get; set; }
    public string PD { get; set; }
    public string PE { get; set; }
    public string PSNM { get; set; }

    public XElement ToElement()
    {
      // A null EMail becomes an empty attribute, not a missing one.
      XElement xlabel = new XElement("L", new XAttribute("email", EMail ?? string.Empty));

      // List order sets the numbering from one, so ["a","b"] gives UP1="a", UP2="b". DownLines
      // works the same way with DN.
      for (int i = 0; i < UpLines.Count; i++)
      {
        xlabel.Add(new XAttribute("UP" + (i + 1).ToString(), UpLines[i]));
      }
      for (int i = 0; i < DownLines.Count; i++)
      {
        xlabel.Add(new XAttribute("DN" + (i + 1).ToString(), DownLines[i]));
      }
      // With RRN set, PA through PSNM must be non-null, since XAttribute rejects null values.
      if (!string.IsNullOrEmpty(RRN))
      {
        xlabel.Add(new XAttribute("PA", PA));
        xlabel.Add(new XAttribute("PB", PB));
        xlabel.Add(new XAttribute("PC", PC));
        xlabel.Add(new XAttribute("PD", PD));
        xlabel.Add(new XAttribute("PE", PE));
        xlabel.Add(new XAttribute("PSNM", PSNM));
        xlabel.Add(new XAttribute("RRN", RRN));
      }
      return xlabel;
    }
  }
}
