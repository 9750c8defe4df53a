/*
 * Classifies an imported Excel cell's value as empty, number, text or date-time.
 */
using System;

namespace Prisanix.UI.WinForms.Controls.ExcelImport
{
    public enum ExcelCellValueKind
    {
        Empty = 0,
        Number = 1,
        Text = 2,
        DateTime = 3
    }
}
