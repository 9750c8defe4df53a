using System.Collections.Generic;

namespace Prisanix.UI.Avalonia.ExcelImport
{
    /// <summary>Result of applying an Excel region import to the target table.</summary>
    public sealed class ExcelImportApplyResult
    {
        /// <summary>
        /// Plain counters that start at zero and are filled in by the code that applies the import.
        /// </summary>
        public int Inserted { get; set; }
        public int Skipped { get; set; }
        public int CreatedDictionaryItems { get; set; }
        public List<string> Messages { get; } = new();
    }
}
