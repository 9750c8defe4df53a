/*
 * Describes a named rectangular block of template cells by two corner locations and exposes it to
 * layout code as rows, columns, cells and sizes. The corners may be stored in either order. The
 * Top/Left/Right/Bottom getters normalise them with Min/Max, while the Design properties read and
 * write the corners exactly as stored. The enumeration methods walk the normalised rectangle
 * against a CellManager lazily. Serialize and Parse carry the corners, name and optional flags
 * through a "Section" XML element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace CellReport.Core
{
    [Serializable]
    public class TemplateSection : NotifyPropertyChanged
    {
        /// <summary>
        /// Corners as entered; LeftTop is not guaranteed to be above or to the left of RightBottom.
        /// </summary>
        private CellLocation _leftTop;
        private CellLocation _rightBottom;
        private string _name = string.Empty;
        private string _objectName = string.Empty;
        private bool _isHeaderFixed;
        private bool _isFooterFixed;


        public CellLocation LeftTop
        {
            get => _leftTop;
            set
            {
                // Notifies only on a real change, compared by CellLocation.Equals.
                if (!_leftTop.Equals(value))
                {
                    _leftTop = value;
                    OnPropertyChanged(nameof(LeftTop));
                }
            }
        }

        public CellLocation RightBottom
        {
            get => _rightBottom;
            set
            {
                if (!_rightBottom.Equals(value))
                {
                    _rightBottom = value;
                    OnPropertyChanged(nameof(RightBottom));
                }
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public string ObjectName
        {
            get => _objectName;
            set
            {
                if (_objectName != value)
                {
                    _objectName = value;
                    OnPropertyChanged(nameof(ObjectName));
                }
            }
        }

        public bool IsHeaderFixed
        {
            get => _isHeaderFixed;
            set
            {
                if (_isHeaderFixed != value)
                {
                    _isHeaderFixed = value;
                    OnPropertyChanged(nameof(IsHeaderFixed));
                }
            }
        }

        public bool IsFooterFixed
        {
            get => _isFooterFixed;
            set
            {
                if (_isFooterFixed != value)
                {
                    _isFooterFixed = value;
                    OnPropertyChanged(nameof(IsFooterFixed));
                }
            }
        }



        public int Top
        {
            get => Math.Min(LeftTop.Row, RightBottom.Row);
            // Writes LeftTop's row whichever corner is higher, so with LeftTop row 8 and
            // RightBottom row 3, setting Top to 10 leaves Top reading 3.
            set
            {
                _leftTop = new CellLocation { Row = value, Column = LeftTop.Column };
                OnPropertyChanged(nameof(Top));
            }
        }

        public int TopDesign
        {
            // Raw stored row of LeftTop, without the Min normalisation that Top applies.
            get => LeftTop.Row;
            set
            {
                _leftTop = new CellLocation { Row = value, Column = LeftTop.Column };
                OnPropertyChanged(nameof(Top));
            }
        }

        public int Left
        {
            get => Math.Min(LeftTop.Column, RightBottom.Column);
            set
            {
                _leftTop = new CellLocation { Row = LeftTop.Row, Column = value };
                OnPropertyChanged(nameof(Left));
            }
        }

        public int LeftDesign
        {
            get => LeftTop.Column;
            set
            {
                _leftTop = new CellLocation { Row = LeftTop.Row, Column = value };
                OnPropertyChanged(nameof(Left));
            }
        }

        public int Right
        {
            // Example: corners in columns 6 and 2 give Left 2 and Right 6, whichever corner holds
            // which.
            get => Math.Max(LeftTop.Column, RightBottom.Column);
            set
            {
                _rightBottom = new CellLocation { Row = RightBottom.Row, Column = value };
                OnPropertyChanged(nameof(Right));
            }
        }

        public int RightDesign
        {
            get => RightBottom.Column;
            set
            {
                _rightBottom = new CellLocation { Row = RightBottom.Row, Column = value };
                OnPropertyChanged(nameof(Right));
            }
        }

        public int Bottom
        {
            get => Math.Max(LeftTop.Row, RightBottom.Row);
            set
            {
                _rightBottom = new CellLocation { Row = value, Column = RightBottom.Column };
                OnPropertyChanged(nameof(Bottom));
            }
        }

        public int BottomDesign
        {
            get => RightBottom.Row;
            set
            {
                _rightBottom = new CellLocation { Row = value, Column = RightBottom.Column };
                OnPropertyChanged(nameof(Bottom));
            }
        }

        /// <summary>
        /// Inclusive count: rows 2 to 5 give 4; Abs makes the result the same for either corner
        /// order.
        /// </summary>
        public int Height => Math.Abs(RightBottom.Row - LeftTop.Row) + 1;

        public int Width => Math.Abs(RightBottom.Column - LeftTop.Column) + 1;




        public IEnumerable<Cell> GetCells(CellManager manager)
        {
            // Records yielded cells so a Cell object returned for several coordinates is produced
            // once; null positions are skipped.
            var alreadyReturned = new Dictionary<Cell, bool>();

            // The iterator body runs lazily, row by row and then column by column, and reads the
            // manager's state when enumerated rather than when called.
            for (var row = Top; row <= Bottom; row++)
            {
                for (var col = Left; col <= Right; col++)
                {
                    var cell = manager.GetCell(row, col);
                    if (cell != null && !alreadyReturned.ContainsKey(cell))
                    {
                        alreadyReturned.Add(cell, true);
                        yield return cell;
                    }
                }
            }
        }

        /// <summary>
        /// Yields one height per row from Top to Bottom inclusive, so the count equals Height.
        /// </summary>
        public IEnumerable<float> GetRowsHeights(CellManager manager)
        {
            for (var row = Top; row <= Bottom; row++)
            {
                yield return manager.GetRowHeight(row);
            }
        }

        /// <summary>
        /// Only rows the manager marks as auto-fit are yielded, in ascending order.
        /// </summary>
        public IEnumerable<int> GetAutoFitRows(CellManager manager)
        {
            for (var row = Top; row <= Bottom; row++)
            {
                if (manager.IsAutoFitRow(row))
                    yield return row;
            }
        }

        /// <summary>
        /// One width per column from Left to Right inclusive, matching Width.
        /// </summary>
        public IEnumerable<float> GetColumnWidths(CellManager manager)
        {
            for (var col = Left; col <= Right; col++)
            {
                yield return manager.GetColumnWidth(col);
            }
        }

        /// <summary>
        /// Offset relative to the normalised top-left corner: a cell at row 7, column 3 in a
        /// section with Top 5 and Left 2 maps to row 2, column 1; cells outside the section give
        /// negative or out-of-range offsets.
        /// </summary>
        public CellLocation TranslateToSectionOffset(Cell cell)
        {
            return new CellLocation
            {
                Row = cell.Location.Row - Top,
                Column = cell.Location.Column - Left
            };
        }




        /// <summary>
        /// Name is stored as the ID attribute; ObjectName and the two fixed flags are written only
        /// when set, matching the defaults Parse assumes when they are absent.
        /// </summary>
        internal XElement Serialize()
        {
            var result = new XElement("Section",
                new XAttribute("ID", Name),
                LeftTop.Serialize("LeftTop"),
                RightBottom.Serialize("RightBottom")
            );


            if (!string.IsNullOrEmpty(ObjectName))
            {
                result.Add(new XAttribute("ObjectName", ObjectName));
            }

            if (IsHeaderFixed)
            {
                result.Add(new XAttribute("IsHeaderFixed", IsHeaderFixed));
            }

            if (IsFooterFixed)
            {
                result.Add(new XAttribute("IsFooterFixed", IsFooterFixed));
            }

            return result;
        }

        internal static TemplateSection Parse(XElement element)
        {
            // The ID attribute and the LeftTop and RightBottom elements must be present; the
            // property setters raise change notifications during this initialisation.
            var result = new TemplateSection
            {
                Name = element.Attribute("ID").Value,
                LeftTop = CellLocation.Parse(element.Element("LeftTop")),
                RightBottom = CellLocation.Parse(element.Element("RightBottom"))
            };


            if (element.Attribute("ObjectName") != null)
            {
                result.ObjectName = element.Attribute("ObjectName").Value;
            }

            if (element.Attribute("IsHeaderFixed") != null)
            {
                // bool.Parse accepts "True"/"False" in any case and throws on other text.
                result.IsHeaderFixed = bool.Parse(element.Attribute("IsHeaderFixed").Value);
            }

            if (element.Attribute("IsFooterFixed") != null)
            {
                result.IsFooterFixed = bool.Parse(element.Attribute("IsFooterFixed").Value);
            }

            return result;
        }

        public override string ToString()
        {
            // Shows the column before the row for each corner, using the normalised bounds.
            return $"{Name} [{Left}, {Top}] - [{Right}, {Bottom}]";
        }
    }
}
