using System.Collections.Generic;

namespace Prisanix.UI.Abstractions.Grid
{
    /// <summary>Orchestrates Enter-to-edit / navigate / commit across columns.</summary>
    public sealed class GridEditSession
    {
        /// <summary>True while a cell is being edited.</summary>
        public bool IsEditing { get; private set; }

        /// <summary>True when editing was started by Enter so the next keystroke is not a search seed.</summary>
        public bool SkipSearchMode { get; set; }

        /// <summary>True while reverting cells to original values on Escape.</summary>
        public bool SuppressDataUpdate { get; set; }

        /// <summary>The column currently being edited.</summary>
        public IGridColumn? ActiveColumn { get; private set; }

        /// <summary>
        /// SkipSearchMode is set here so the keystroke that follows is edit input and not a search
        /// seed.
        /// </summary>
        public void Begin(IGridColumn column)
        {
            ActiveColumn = column;
            IsEditing = true;
            SkipSearchMode = true;
        }

        /// <summary>
        /// Flags are cleared before committing, so column callbacks already see editing as ended.
        /// </summary>
        public void End(IEnumerable<IGridEditableColumn>? columns)
        {
            IsEditing = false;
            SkipSearchMode = false;
            if (columns != null)
            {
                foreach (var col in columns)
                    col?.EndEditAndSetData();
            }
            ActiveColumn = null;
        }

        public void Cancel(IEnumerable<IGridEditableColumn>? columns)
        {
            // Commits with SuppressDataUpdate raised, so the columns revert instead of writing;
            // the finally block lowers the flag even if a column throws.
            SuppressDataUpdate = true;
            try
            {
                End(columns);
            }
            finally
            {
                SuppressDataUpdate = false;
            }
        }

        /// <summary>
        /// Clears state without committing any column.
        /// </summary>
        public void Reset()
        {
            IsEditing = false;
            SkipSearchMode = false;
            ActiveColumn = null;
        }
    }
}
