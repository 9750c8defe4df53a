using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;
using CellReport.Core.Contents;

namespace CellReport.Core
{
	/// <summary>
	/// Ячейка.
	/// </summary>
	[Serializable]
	public class Cell : NotifyPropertyChanged
	{
		[NonSerialized]
		CellManager _manager;
		CellSpan _span;
		CellLocation _location;

		[NonSerialized]
		CellStyle _style;
		string _styleID;
		BaseContent _content;

		/// <summary>
		/// Content items of a collection also need the manager, because they resolve styles through
		/// it.
		/// </summary>
		internal void SetManager(CellManager manager)
		{
			_manager = manager;
			Content?.SetManager(manager);
			if (Content is CollectionContent collection)
			{
				foreach (var item in collection.GetContents())
				{
					item.SetManager(manager);
				}
			}
		}

		internal Cell(CellManager manager, int row, int column)
		{
			_manager = manager;
			_location.Row = row;
			_location.Column = column;
		}

		/// <summary>
		/// Получает статический стиль ячейки (пустой стиль по умолчанию).
		/// </summary>
		public static readonly CellStyle DefaultStyle = new CellStyle("Transparent");

        /// <summary>
        /// Возвращает или устанавливает размер ячейки в других строках и колонках.
        /// Setter может генерировать исключение CellIntersectionException, если данная ячейка пересекает другие.
        /// </summary>
        public CellSpan Span
        {
			get { return _span; }
            // The setter goes through the manager, which checks for overlaps and then sets
            // SpanInternal; it must not assign _span directly.
            set
            {
				_manager.SetSpansForCell(_location, value);
            }
        }

		/// <summary>
		/// Получает или задает размер ячейки в других колонках и строках. Используется внутри при синхронизации.
		/// </summary>
		internal CellSpan SpanInternal
		{
			get { return _span; }
            set
            {
                _span = value;
                OnPropertyChanged(nameof(SpanInternal));
            }
        }

		/// <summary>
		/// Возвращает координаты ячейки в коллекции Cells.
		/// </summary>
		public CellLocation Location
		{
			get { return _location; }
		}

		/// <summary>
		/// Получает размер ячейки.
		/// </summary>
		public Size Size
		{
			// A span of N covers N+1 columns or rows; for example ColSpan 1 adds the widths of two
			// columns.
			get
			{
				float width = 0;
				float height = 0;
				for (int c = 0; c <= _span.ColSpan; c++)
				{
					width += _manager.GetColumnWidth(_location.Column + c);
				}
				for (int r = 0; r <= _span.RowSpan; r++)
				{
					height += _manager.GetRowHeight(_location.Row + r);
				}
				return new Size() { Height = height, Width = width };
			}
		}

        /// <summary>
        /// Возвращает или задает ид стиля ячейки.
        /// </summary>
        public string StyleID
        {
			get { return _styleID; }
			// The cached style is cleared when the ID changes, so the next get looks it up again.
			set
			{
				if (_styleID != value)
				{
					_styleID = value;
					if (_style != null && _style.ID != _styleID)
						_style = null;
                    OnPropertyChanged(nameof(StyleID));
				}
			}
        }

		/// <summary>
		/// Возвращает или задает стиль ячейки.
		/// </summary>
		public CellStyle Style
		{
			get
			{
				// An unknown or empty ID falls back to the shared DefaultStyle, which is then
				// cached.
				return _style ?? (_style = _manager.GetStyleByID<CellStyle>(StyleID) ?? DefaultStyle);
			}
			set
			{
				// The default style is saved as an empty ID, so Serialize leaves out its Style
				// attribute.
				if (ReferenceEquals(DefaultStyle, value) || value == null)
					StyleID = string.Empty;
				else
					StyleID = value.ID;
			}
		}

        /// <summary>
        /// Возвращает или устанавливает содержимое ячейки.
        /// </summary>
        public BaseContent Content
        {
			get { return _content; }
            set
            {
				if (!ReferenceEquals(_content, value))
				{
                    SetField(ref _content, value);
					OnPropertyChanged(nameof(Content));
				}
            }
        }

		/// <summary>
		/// Возвращает все данные, с которыми работает ячейка.
		/// </summary>
		/// <returns>Возвращает все данные.</returns>
		public IEnumerable<BaseContent> GetContents()
		{
			if (Content != null)
			{
				CollectionContent collection = Content as CollectionContent;
				if (collection != null)
				{
					foreach (BaseContent item in collection.GetContents())
					{
						yield return item;
					}
				}
				else
				{
					yield return Content;
				}
			}
		}

		/// <summary>
		/// Возвращает строковое описание ячейки.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return $"Cell [{Location.Row},{Location.Column}]";
		}

        #region Сериализация

        /// <summary>
        /// Сериализует объект в XElement.
        /// </summary>
        /// <param name="index">Индекс объекта в коллекции.</param>
        /// <returns>Возвровращает XElement.</returns>
        public XElement Serialize(int index = -1)
        {
            XElement result = new XElement("Cell",
                index >= 0 ? new XAttribute("Index", index) : null);
            if (Span.RowSpan != 0)
                result.Add(new XAttribute("RowSpan", Span.RowSpan));
            if (Span.ColSpan != 0)
                result.Add(new XAttribute("ColSpan", Span.ColSpan));
            if (Content != null)
                result.Add(Content.Serialize());
            if (!string.IsNullOrEmpty(Style.ID))
                result.Add(new XAttribute("Style", Style.ID));
            return result;
        }

        /// <summary>
        /// Парсит ячейку.
        /// </summary>
        /// <param name="manager">Менеджер ячеек.</param>
        /// <param name="element">Xml-документ.</param>
        /// <returns>Возвращает спарсеную ячейку.</returns>
        public static Cell Parse(CellManager manager, XElement element)
        {
            Cell cell = new Cell(manager, 0, 0);
            if (element.Attribute("Style") != null)
				cell.Style = manager.GetStyleByID<CellStyle>(element.Attribute("Style")?.Value);
			// This overload sets SpanInternal without overlap checks, because the cell is not
			// placed in a grid.
			cell.SpanInternal = Parse(element);
			return cell;
        }

		internal static Cell Parse(CellManager manager, XElement element, int row, ref int col)
		{
			if (element.Attribute("Index") != null)
				col = Convert.ToInt32(element.Attribute("Index")?.Value);
            var cell = manager.CreateCell(row, col);
			if (element.Attribute("Style") != null)
				cell.Style = manager.GetStyleByID<CellStyle>(element.Attribute("Style")?.Value);
			cell.Span = Parse(element);
			// Moves the cursor past the columns this cell spans.
			col += cell.Span.ColSpan + 1;
			return cell;
		}

		private static CellSpan Parse(XElement element)
		{
			CellSpan span = new CellSpan();
			if (element.Attribute("ColSpan") != null)
				span.ColSpan = Convert.ToInt32(element.Attribute("ColSpan")?.Value);
			if (element.Attribute("RowSpan") != null)
				span.RowSpan = Convert.ToInt32(element.Attribute("RowSpan")?.Value);
			return span;
		}

        #endregion
    }
}
