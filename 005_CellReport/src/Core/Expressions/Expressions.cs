/*
 * Provides the report's computed values: each BaseExpression subclass yields a value from GetValue
 * given the CellManager. Some subclasses keep per-run state that Reset returns to its starting
 * point. BaseExpression.Parse picks a subclass by the XML element name and then sets the shared
 * ID, while each OnSerialize extends the base element carrying that ID with its own attributes.
 * Expressions can refer to each other by ID through manager.GetExpressionByID, as
 * DecimalExpression does. PrintMode switches SumExpression between whole-grid and range totals.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CellReport.Core.Contents;


namespace CellReport.Core.Expressions
{
    [Serializable]
    public abstract class BaseExpression : NotifyPropertyChanged
    {
        private string _id;
        private bool _printMode;

        /// <summary>
        /// Base implementation returns null; subclasses that need no input override this overload.
        /// </summary>
        public virtual object GetValue(CellManager manager)
        {
            return null;
        }

        /// <summary>
        /// The overload with an input value forwards to the parameterless one unless a subclass,
        /// such as DecimalExpression, uses the value.
        /// </summary>
        public virtual object GetValue(CellManager manager, object value)
        {
            return GetValue(manager);
        }

        public virtual void Reset()
        {
            // Nothing
        }

        public string ID
        {
            get => _id;
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged(nameof(ID));
                }
            }
        }

        /// <summary>
        /// Internal flag set outside these classes; SumExpression reads it to decide whether
        /// PerPage limits the sum to its range.
        /// </summary>
        internal bool PrintMode
        {
            get => _printMode;
            set
            {
                if (_printMode != value)
                {
                    _printMode = value;
                    OnPropertyChanged(nameof(PrintMode));
                }
            }
        }

        public static BaseExpression Parse(XElement element)
        {
            BaseExpression result = null;

            // Element names are matched against the class names exactly; an unrecognised name
            // returns null without reading the ID.
            switch (element.Name.LocalName)
            {
                case nameof(CountExpression):
                    result = CountExpression.Parse(element);
                    break;
                case nameof(NowExpression):
                    result = NowExpression.Parse(element);
                    break;
                case nameof(PagesCountExpression):
                    result = PagesCountExpression.Parse(element);
                    break;
                case nameof(DocumentNameExpression):
                    result = DocumentNameExpression.Parse(element);
                    break;
                case nameof(SumExpression):
                    result = SumExpression.Parse(element);
                    break;
                case nameof(DecimalExpression):
                    result = DecimalExpression.Parse(element);
                    break;
            }

            if (result != null)
            {
                // Every recognised element must carry an ID attribute; if it is absent, Value is
                // read on null and throws NullReferenceException.
                result.ID = element.Attribute("ID").Value;
            }

            return result;
        }

        public XElement Serialize()
        {
            return OnSerialize(null);
        }

        protected virtual XElement OnSerialize(string expressionName)
        {
            var result = new XElement(expressionName ?? nameof(BaseExpression));
            result.Add(new XAttribute("ID", ID));
            return result;
        }

        internal BaseExpression Clone()
        {
            // MemberwiseClone copies fields shallowly: value fields such as a counter's current
            // position are copied, while reference fields are shared with the source.
            return (BaseExpression)MemberwiseClone();
        }

        public override string ToString()
        {
            return ID;
        }
    }

    [Serializable]
    public class CountExpression : BaseExpression
    {
        /// <summary>
        /// _start is the value Reset returns to, and _value is the next number GetValue hands out.
        /// </summary>
        private int _start;
        private int _value;
        private int _increment = 1;

        public CountExpression(int start, int increment)
        {
            _start = _value = start;
            _increment = increment;
        }

        public int Start
        {
            get => _start;
            set
            {
                if (_start != value)
                {
                    _start = value;
                    OnPropertyChanged(nameof(Start));
                }
            }
        }

        public int Increment
        {
            get => _increment;
            set
            {
                if (_increment != value)
                {
                    _increment = value;
                    OnPropertyChanged(nameof(Increment));
                }
            }
        }

        public override object GetValue(CellManager manager)
        {
            // Returns the current number and then advances it, so start 1 and increment 2 give 1,
            // 3, 5 on successive calls; changing Start only takes effect after Reset.
            int result = _value;
            _value += _increment;
            return result;
        }

        public override void Reset()
        {
            _value = _start;
        }

        internal static CountExpression Parse(XElement element)
        {
            var start = 0;
            if (element.Attribute("Start") != null)
            {
                // Missing attributes default to start 0 and increment 1; present ones must be
                // invariant-culture integers or int.Parse throws.
                start = int.Parse(element.Attribute("Start").Value, CultureInfo.InvariantCulture);
            }

            var increment = 1;
            if (element.Attribute("Increment") != null)
            {
                increment = int.Parse(element.Attribute("Increment").Value, CultureInfo.InvariantCulture);
            }

            return new CountExpression(start, increment);
        }

        protected override XElement OnSerialize(string expressionName)
        {
            var result = base.OnSerialize(expressionName ?? nameof(CountExpression));
            result.Add(
                new XAttribute("Start", _start),
                new XAttribute("Increment", _increment)
            );
            return result;
        }

        public override string ToString()
        {
            return "Счетчик " + ID;
        }
    }

    [Serializable]
    public class DecimalExpression : BaseExpression
    {
        /// <summary>
        /// _prevExpression is the ID of another expression whose output feeds this one before
        /// _operation is applied.
        /// </summary>
        private Operation _operation;
        private decimal _secondValue;
        private string _prevExpression;

        public override object GetValue(CellManager manager, object value)
        {
            // Only a boxed decimal is processed; any other input, including null or an int, yields
            // 0M.
            if (value is decimal)
            {
                var result = Convert.ToDecimal(value);

                // When the referenced ID resolves, the value is first passed through that
                // expression, which lets several DecimalExpressions be chained.
                if (!string.IsNullOrEmpty(_prevExpression) && manager.GetExpressionByID(_prevExpression) != null)
                {
                    result = Convert.ToDecimal(manager.GetExpressionByID(_prevExpression).GetValue(manager, result));
                }

                switch (_operation)
                {
                    // Truncate is also the fallback for any unhandled Operation value; for
                    // example, -2.7 becomes -2 because Math.Truncate rounds toward zero.
                    case Operation.Truncate:
                    default:
                        return Math.Truncate(result);
                    case Operation.DecimalPart:
                        // Keeps the sign: -2.7 gives -0.7.
                        return result - Math.Truncate(result);
                    case Operation.DecimalPartAndShift:
                        // Turns the fractional digits into a whole number: 3.125 gives 1.25, then
                        // 12.5, then 125, where the loop stops because no fraction remains; a
                        // value without a fraction gives 0.
                        decimal afterFirst = (result - Math.Truncate(result)) * 10;
                        while (afterFirst - Math.Truncate(afterFirst) > 0)
                            afterFirst *= 10;
                        return afterFirst;
                    case Operation.Multiply:
                        return result * _secondValue;
                    case Operation.Add:
                        return result + _secondValue;
                }
            }

            return 0M;
        }

        /// <summary>
        /// Holds no run state, so there is nothing to reset.
        /// </summary>
        public override void Reset()
        {
        }

        internal static DecimalExpression Parse(XElement element)
        {
            Operation operation = Operation.Truncate;
            if (element.Attribute("Operation") != null)
            {
                // On a failed parse, TryParse overwrites operation with default(Operation) rather
                // than keeping the Truncate set above.
                Enum.TryParse(element.Attribute("Operation").Value, out operation);
            }
            decimal secondValue = 0;
            if (element.Attribute("SecondValue") != null)
            {
                // An unparsable SecondValue leaves 0, the same value an absent attribute gives.
                Decimal.TryParse(element.Attribute("SecondValue").Value, NumberStyles.Number, CultureInfo.InvariantCulture, out secondValue);
            }

            string prevExpression = null;
            if (element.Attribute("PrevExpression") != null)
            {
                prevExpression = element.Attribute("PrevExpression").Value;
            }

            return new DecimalExpression { _operation = operation, _secondValue = secondValue, _prevExpression = prevExpression };
        }

        protected override XElement OnSerialize(string expressionName)
        {
            var result = base.OnSerialize(nameof(DecimalExpression));
            result.Add(new XAttribute("Operation", _operation.ToString()));
            // A zero SecondValue and a null PrevExpression are omitted; Parse restores exactly
            // those defaults when the attributes are missing.
            if (_secondValue != 0)
                result.Add(new XAttribute("SecondValue", _secondValue.ToString(CultureInfo.InvariantCulture)));
            if (_prevExpression != null)
                result.Add(new XAttribute("PrevExpression", _prevExpression));
            return result;
        }

        public override string ToString()
        {
            return $"{ID} {_operation}";
        }
    }

    [Serializable]
    public class DocumentNameExpression : BaseExpression
    {
        public override object GetValue(CellManager manager)
        {
            // Read on every call, so the current document name is returned rather than one
            // captured at parse time.
            return manager.Properties.DocumentName;
        }

        internal static DocumentNameExpression Parse(XElement element)
        {
            return new DocumentNameExpression();
        }

        protected override XElement OnSerialize(string expressionName)
        {
            return base.OnSerialize(expressionName ?? nameof(DocumentNameExpression));
        }

        public override string ToString()
        {
            return "Название отчета " + ID;
        }

    }

    [Serializable]
    public class NowExpression : BaseExpression
    {
        private bool _freeze;
        /// <summary>
        /// Timestamp taken at construction and again on each Reset; GetValue returns it only when
        /// _freeze is set.
        /// </summary>
        private DateTime _value = DateTime.Now;

        public override object GetValue(CellManager manager)
        {
            if (_freeze)
                return _value;
            // Unfrozen instances report the clock at the moment of each call, so two cells can
            // show different times.
            return DateTime.Now;
        }

        public override void Reset()
        {
            _value = DateTime.Now;
        }

        internal static NowExpression Parse(XElement element)
        {
            bool freeze = false;
            if (element.Attribute("Freeze") != null)
            {
                // bool.Parse accepts "True"/"False" in any letter case and throws on other text.
                freeze = bool.Parse(element.Attribute("Freeze").Value);
            }
            return new NowExpression { _freeze = freeze };
        }

        protected override XElement OnSerialize(string expressionName)
        {
            var result = base.OnSerialize(nameof(NowExpression));
            // Freeze is written only when true; Parse treats its absence as false.
            if (_freeze)
                result.Add(new XAttribute("Freeze", true));
            return result;
        }

        public override string ToString()
        {
            return "Текущее дата и время " + ID;
        }
    }

    [Serializable]
    public class PagesCountExpression : BaseExpression
    {
        /// <summary>
        /// Stays 0 until SetValue supplies the count; it is not serialized, so a parsed instance
        /// starts at 0 again.
        /// </summary>
        private int _value;

        public void SetValue(int count)
        {
            _value = count;
        }

        public override object GetValue(CellManager manager)
        {
            return _value;
        }

        internal static PagesCountExpression Parse(XElement element)
        {
            return new PagesCountExpression();
        }

        protected override XElement OnSerialize(string expressionName)
        {
            return base.OnSerialize(expressionName ?? nameof(PagesCountExpression));
        }

        public override string ToString()
        {
            return "Количество страниц " + ID;
        }
    }

    [Serializable]
    public class SumExpression : BaseExpression
    {
        /// <summary>
        /// Inclusive corners used only for per-page sums; they come from SetRange and are not
        /// serialized.
        /// </summary>
        private CellLocation _start;
        private CellLocation _end;
        private string _paramName;
        private bool _perPage;

        public string ParamName
        {
            get => _paramName;
            set
            {
                if (_paramName != value)
                {
                    _paramName = value;
                    OnPropertyChanged(nameof(ParamName));
                }
            }
        }

        public bool PerPage
        {
            get => _perPage;
            set
            {
                if (_perPage != value)
                {
                    _perPage = value;
                    OnPropertyChanged(nameof(PerPage));
                }
            }
        }

        public void SetRange(CellLocation start, CellLocation end)
        {
            _start = start; _end = end;
        }

        public override object GetValue(CellManager manager)
        {
            decimal result = 0;
            // Tracks cells already counted, so a Cell object returned for several coordinates
            // contributes only once.
            var cells = new System.Collections.Generic.HashSet<Cell>();
            Func<Cell, decimal> processCell = (cell) =>
            {
                if (cell != null && cell.Content != null && !cells.Contains(cell))
                {
                    cells.Add(cell);
                    // Adds every parameter of the cell named ParamName; Convert.ToDecimal turns a
                    // null value into 0 and throws FormatException on non-numeric text.
                    return cell.Content.GetParams().Where(p => p.Name == ParamName).Sum(p => Convert.ToDecimal(p.Value, CultureInfo.InvariantCulture));
                }
                return 0;
            };

            // In print mode with PerPage, the range from SetRange is scanned; if its start row or
            // column is greater than its end, that loop runs zero times and the sum is 0.
            if (PrintMode && PerPage)
            {
                for (var row = _start.Row; row <= _end.Row; row++)
                {
                    for (var col = _start.Column; col <= _end.Column; col++)
                    {
                        var cell = manager.GetCell(row, col);
                        result += processCell(cell);
                    }
                }
            }
            else
            {
                // Otherwise every cell of the grid, rows 0 to RowsCount-1 and columns 0 to
                // ColumnsCount-1, is scanned regardless of any range set.
                for (var row = 0; row < manager.RowsCount; row++)
                {
                    for (var col = 0; col < manager.ColumnsCount; col++)
                    {
                        var cell = manager.GetCell(row, col);
                        result += processCell(cell);
                    }
                }
            }

            return result;
        }

        internal static SumExpression Parse(XElement element)
        {
            // ParamName is required; a missing attribute throws NullReferenceException when Value
            // is read.
            var result = new SumExpression { ParamName = element.Attribute("ParamName").Value };
            if (element.Attribute("PerPage") != null)
            {
                // Convert.ToBoolean accepts "True" or "False" and throws FormatException on other
                // text.
                result.PerPage = Convert.ToBoolean(element.Attribute("PerPage").Value);
            }
            return result;
        }

        protected override XElement OnSerialize(string expressionName)
        {
            var result = base.OnSerialize(expressionName ?? nameof(SumExpression));
            result.Add(new XAttribute("ParamName", ParamName));
            if (PerPage)
            {
                result.Add(new XAttribute("PerPage", PerPage));
            }
            return result;
        }

        public override string ToString()
        {
            return "Сумма " + ID;
        }
    }
}
