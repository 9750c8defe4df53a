namespace Prisanix.UI.Avalonia.ExcelImport
{
    /// <summary>Maps one Excel column to a target table userdata field.</summary>
    public sealed class ExcelColumnMapping
    {
        public int SourceColumnIndex { get; set; }
        public string SourceHeader { get; set; } = string.Empty;
        /// <summary>
        /// May be null, so a mapping can exist without a target field.
        /// </summary>
        public string? TargetFieldName { get; set; }
    }
}
