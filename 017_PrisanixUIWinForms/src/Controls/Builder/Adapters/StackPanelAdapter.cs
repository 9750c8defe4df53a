/*
 * Lays out the children of a StackPanel in one row or column of a docked TableLayoutPanel inside a
 * scrolling Panel. The constructor adds a 100% style per child along the stack and one style
 * across it. When no child sets FillInStack, it also adds a trailing filler label in an extra 100%
 * slot. AddControl must then be called once per child, in metadata order: it places the control at
 * the next slot and, unless that child fills, switches the slot to AutoSize with the metadata size
 * scaled through DpiHelper.
 */
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class StackPanelAdapter : ControlAdapter<StackPanelMetadata, Panel>
    {
        /// <summary>
        /// The next slot for AddControl; it grows by one on each call.
        /// </summary>
        private int index;
        private TableLayoutPanel _table = new TableLayoutPanel();

        public StackPanelAdapter(StackPanelMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new Panel(), context, parent)
        {
            Control.AutoScroll = true;
            Control.Controls.Add(_table);
            _table.Dock = DockStyle.Fill;

            foreach (var control in metadata.GetChildren<ControlMetadata>())
            {
                // Orientations other than Horizontal and Vertical add no styles.
                switch (Metadata.Orientation)
                {
                    case "Horizontal":
                        _table.ColumnStyles.Add(new ColumnStyle{SizeType = SizeType.Percent, Width = 100});
                        break;
                    case "Vertical":
                        _table.RowStyles.Add(new RowStyle{SizeType = SizeType.Percent, Height = 100});
                        break;
                }
            }

            switch (Metadata.Orientation)
            {
                case "Horizontal":
                    _table.RowStyles.Add(new RowStyle{SizeType = SizeType.Percent, Height = 100});
                    break;
                case "Vertical":
                    _table.ColumnStyles.Add(new ColumnStyle{SizeType = SizeType.Percent, Width = 100});
                    break;
            }

            // For example, three vertical children without FillInStack give rows 0 to 2 at 100%
            // and the filler in row 3; once AddControl makes rows 0 to 2 AutoSize, the filler
            // takes the spare height.
            if (metadata.GetChildren<ControlMetadata>().All(c => !c.GetParam<bool>("FillInStack")))
            {
                switch (Metadata.Orientation)
                {
                    case "Horizontal":
                        _table.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Percent, Width = 100});
                        _table.Controls.Add(new Label { AutoSize = false, Dock = DockStyle.Fill }, _table.ColumnStyles.Count - 1, 0);
                        break;
                    case "Vertical":
                        _table.RowStyles.Add(new RowStyle{SizeType = SizeType.Percent, Height = 100});
                        _table.Controls.Add(new Label { AutoSize = false, Dock = DockStyle.Fill }, 0, _table.RowStyles.Count - 1);
                        break;
                }
            }
        }

        public void AddControl(Control ctrl, ControlMetadata metadata)
        {
            bool fillInStack = metadata.GetParam<bool>("FillInStack");
            switch (Metadata.Orientation)
            {
                case "Horizontal":
                    _table.Controls.Add(ctrl, index, 0);
                    ctrl.Dock = DockStyle.Fill;
                    // A filling child keeps its percent style and shares the spare space with any
                    // other filling slots.
                    if (!fillInStack)
                    {
                        _table.ColumnStyles[index].SizeType = SizeType.AutoSize;
                        ctrl.Width = DpiHelper.TranslateWidth(metadata.Width);
                    }
                    break;
                case "Vertical":
                    _table.Controls.Add(ctrl, 0, index);
                    ctrl.Dock = DockStyle.Fill;
                    if (!fillInStack)
                    {
                        _table.RowStyles[index].SizeType = SizeType.AutoSize;
                        ctrl.Height = DpiHelper.TranslateHeight(metadata.Height);
                    }
                    break;
            }
            // The index advances even when the orientation matches neither case.
            index++;
        }
    }
}
