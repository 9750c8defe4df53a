using System;
using System.Linq;
using System.Xml.Linq;
using System.Globalization;

namespace CellReport.Core
{
    /// <summary>
    /// Диапазон номеров строк, используемый, например, для
    /// фиксированных строк верхнего или нижнего колонтитула.
    /// </summary>
    /// <remarks>
    /// Начальное и конечное значения включены.
    /// </remarks>
    [Serializable]
    public class Range
    {
        private int _from;
        private int _to;

        /// <summary> Номер первой строки диапазона (включительно). </summary>
        public int From
        {
            get { return _from; }
            set { _from = value; }
        }

        /// <summary> Номер последней строки диапазона (включительно). </summary>
        public int To
        {
            get { return _to; }
            set { _to = value; }
        }

        /// <summary>
        /// Создаёт диапазон с указанными первой и последней строками.
        /// </summary>
        /// <param name="from">Номер первой строки.</param>
        /// <param name="to">Номер последней строки.</param>
        public Range(int from, int to)
        {
            _from = from;
            _to = to;
        }

        /// <summary>
        /// Проверяет, попадает ли указанный номер строки в диапазон.
        /// </summary>
        /// <param name="value">Номер строки для проверки.</param>
        /// <returns>True, если строка находится между началом и концом диапазона включительно.</returns>
        public bool IsIn(int value)
        {
            // Both ends are inclusive. For example, the range 3..5 contains 3, 4 and 5.
            return (_from <= value) && (value <= _to);
        }

        /// <summary>
        /// Проверяет, целиком ли указанный диапазон попадает в этот диапазон.
        /// </summary>
        /// <param name="value">Диапазон строк для проверки.</param>
        /// <returns>True, если обе границы указанного диапазона входят в этот диапазон.</returns>
        public bool IsIn(Range value)
        {
            // The contained range must fit within both bounds. For example, 3..5 contains 4..5 but
            // not 4..6.
            return (_from <= value.From) && (value.To <= _to);
        }

        internal void Serialize(XElement element)
        {
            element.Add(new XAttribute("From", _from), new XAttribute("To", _to));
        }

        internal XElement Serialize(string name)
        {
            return new XElement(name, new XAttribute("From", _from), new XAttribute("To", _to));
        }

        /// <summary>
        /// A missing bound defaults to 0. A non-numeric value makes int.Parse throw.
        /// </summary>
        internal static Range Parse(XElement element)
        {
            int from = 0;
            int to = 0;
            if (element.Attribute("From") != null)
            {
                from = int.Parse(element.Attribute("From").Value, CultureInfo.InvariantCulture);
            }
            if (element.Attribute("To") != null)
            {
                to = int.Parse(element.Attribute("To").Value, CultureInfo.InvariantCulture);
            }

            return new Range(from, to);
        }
    }


}
