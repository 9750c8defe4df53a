/*
 * Holds a row and column pair and converts it to and from an XML element whose Row and Column
 * attributes carry the two numbers. Serialize writes the element under a name the caller chooses,
 * and Parse reads it back.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace CellReport.Core
{
    [Serializable]
    public struct CellLocation
    {
        /// <summary>
        /// Uses -1 in both fields as an out-of-range marker. An element missing both attributes
        /// parses to 0,0, not to this value.
        /// </summary>
        public static readonly CellLocation None = new CellLocation { Row = -1, Column = -1 };

        #region Public Fields

        public int Row;
        public int Column;

        #endregion

        #region Internal Methods

        internal XElement Serialize(string name)
        {
            return new XElement(name,
                new XAttribute("Row", Row),
                new XAttribute("Column", Column)
                );
        }

        internal static CellLocation Parse(XElement element)
        {
            // A missing attribute leaves its field at 0. A present but non-integer value makes
            // int.Parse throw FormatException.
            int row = 0, column = 0;

            if (element.Attribute("Row") != null)
                row = int.Parse(element.Attribute("Row").Value, CultureInfo.InvariantCulture);

            if (element.Attribute("Column") != null)
                column = int.Parse(element.Attribute("Column").Value, CultureInfo.InvariantCulture);

            return new CellLocation
            {
                Row = row,
                Column = column
            };
        }

        #endregion

        #region System.Object Members

        public override bool Equals(object obj)
        {
            if (!(obj is CellLocation))
                return false;

            CellLocation location = (CellLocation)obj;
            return Row == location.Row && Column == location.Column;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion
    }
}
