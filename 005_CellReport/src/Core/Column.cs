/*
 * Describes one table column by width and two marker strings, with value equality used to tell it
 * apart from the default column.
 */
using System;

namespace CellReport.Core
{
    [Serializable]
    public struct Column
    {
        public float Width;
        public string MarkerForShow;
        public string MarkerForHide;
        /// <summary>
        /// Equal only when width and both markers match exactly, so a null marker differs from an
        /// empty one.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Column)
            {
                Column c = (Column)obj;
                return Width == c.Width && MarkerForShow == c.MarkerForShow && MarkerForHide == c.MarkerForHide;
            }
            return false;
        }

        /// <summary>
        /// Null and empty markers both add 0, which still gives equal columns equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return Width.GetHashCode() + (!string.IsNullOrEmpty(MarkerForShow) ? MarkerForShow.GetHashCode() : 0) + (!string.IsNullOrEmpty(MarkerForHide) ? MarkerForHide.GetHashCode() : 0);
        }
    }
}
