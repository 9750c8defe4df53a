using System;
using System.Drawing;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.WinForms.GridView
{
    /// <summary>
    /// A column of the WinForms grid: the 027 column model plus drawing of a cell (Render), an
    /// in-place editor (StartEdit, EndEdit, CancelEdit) that writes through the DataEditor, and
    /// Open for a cell that links to another object.
    /// </summary>
    public abstract class BaseColumn : GridColumnBase, IGridEditableColumn, IDisposable
    {
        public GridView Host { get; set; }

        public IDataEditor DataEditor { get; set; }

        /// <summary>Font of the cell text; the grid's font unless set.</summary>
        public Font TextFont
        {
            get => _textFont ?? Host?.Font ?? System.Windows.Forms.Control.DefaultFont;
            set => _textFont = value;
        }

        private Font _textFont;

        public ContentAlignment ContentAlignment { get; set; } = ContentAlignment.MiddleLeft;

        public Color Color { get; set; } = SystemColors.ControlText;

        /// <summary>Raised before an editor opens; a handler returning false stops the edit.</summary>
        public event Func<BaseColumn, bool> BeforeStartEdit;

        /// <summary>Raised when the editor has been closed, committed or not.</summary>
        public event EventHandler EditEnded;

        public bool IsEditing { get; private set; }

        /// <summary>Gives the value shown for a row item instead of the field's value.</summary>
        public event CustomDataHandler GetCustomData;

        /// <summary>Writes an edited value into the row item instead of the field.</summary>
        public event SetCustomDataHandler SetCustomData;

        /// <summary>Gives the text shown for a value instead of the column's own format.</summary>
        public event Func<object, string> Formatting;

        public override bool HasCustomDataHandler() => GetCustomData != null;

        public override object RaiseGetCustomData(object item) => GetCustomData?.Invoke(item);

        public override void RaiseSetCustomData(object item, object data) => SetCustomData?.Invoke(this, item, data);

        protected override bool HasFormatting() => Formatting != null;

        protected override string FormatData(object data) => Formatting != null ? Formatting(data) : base.FormatData(data);

        public virtual object GetData(int row, GridDataSourceBase dataSource) => base.GetData(row, dataSource);

        public sealed override object GetData(int row, IGridDataSource dataSource)
            => dataSource is GridDataSourceBase source ? GetData(row, source) : base.GetData(row, dataSource);

        /// <summary>The value of another field of the row.</summary>
        public object GetData(int row, GridDataSourceBase dataSource, string fieldName) => GetDataByField(fieldName, row, dataSource);

        public virtual string ConvertDataToString(int row, GridDataSourceBase dataSource) => base.ConvertDataToString(row, dataSource);

        public sealed override string ConvertDataToString(int row, IGridDataSource dataSource)
            => dataSource is GridDataSourceBase source ? ConvertDataToString(row, source) : base.ConvertDataToString(row, dataSource);

        /// <summary>Draws the cell background; derived columns draw the value on top.</summary>
        public virtual void Render(Graphics g, RectangleF bounds, int row, GridDataSourceBase dataSource)
        {
        }

        protected void DrawString(Graphics g, string text, RectangleF bounds, Color? color = null)
        {
            var alignment = (ContentAlignment & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0 ? StringAlignment.Far
                : (ContentAlignment & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) != 0 ? StringAlignment.Center : StringAlignment.Near;
            using (var format = new StringFormat(StringFormatFlags.NoWrap) { Alignment = alignment, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
            using (var brush = new SolidBrush(color ?? Color))
            {
                var textBounds = new RectangleF(bounds.X + 2, bounds.Y, Math.Max(0, bounds.Width - 4), bounds.Height);
                g.DrawString(text ?? string.Empty, TextFont, brush, textBounds, format);
            }
        }

        /// <summary>Opens the object the cell links to; plain columns link to nothing.</summary>
        public virtual void Open(int row, GridDataSourceBase dataSource)
        {
        }

        /// <summary>Opens the in-place editor over the cell; read-only columns have none.</summary>
        public virtual void StartEdit(Rectangle bounds, object data)
        {
            IsEditing = true;
        }

        protected bool RaiseBeforeStartEdit()
        {
            IsEditing = true;
            if (BeforeStartEdit == null)
            {
                return true;
            }

            foreach (Func<BaseColumn, bool> handler in BeforeStartEdit.GetInvocationList())
            {
                if (!handler(this))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Closes the editor and writes its value to the data source.</summary>
        public void EndEdit()
        {
            if (!IsEditing)
            {
                return;
            }

            IsEditing = false;
            try
            {
                EndEditAndSetData();
            }
            finally
            {
                EditEnded?.Invoke(this, EventArgs.Empty);
                Host?.Focus();
            }
        }

        /// <summary>Closes the editor without writing its value.</summary>
        public virtual void CancelEdit()
        {
            if (!IsEditing)
            {
                return;
            }

            IsEditing = false;
            CloseEditor();
            EditEnded?.Invoke(this, EventArgs.Empty);
            Host?.Focus();
        }

        /// <summary>Writes the edited value; derived editors override it and dispose their editor.</summary>
        public virtual void EndEditAndSetData()
        {
        }

        /// <summary>Removes the editor control without a write; by default the write step is skipped by a null editor.</summary>
        protected virtual void CloseEditor()
        {
        }

        protected void SetData(object data)
        {
            DataEditor?.SetData(this, data);
        }

        public virtual BaseColumn Clone()
        {
            var clone = (BaseColumn)MemberwiseClone();
            clone.BeforeStartEdit = null;
            clone.EditEnded = null;
            clone.IsEditing = false;
            return clone;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
