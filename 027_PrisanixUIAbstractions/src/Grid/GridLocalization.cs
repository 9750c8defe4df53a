namespace Prisanix.UI.Abstractions.Grid
{
    /// <summary>
    /// Refresh-independent grid string localization registry (fn-06).
    /// </summary>
    public static class GridLocalization
    {
        /// <summary>
        /// Active grid localizer. When null, text is returned unchanged.
        /// Tests and tooling can install a fake implementation.
        /// </summary>
        public static IGridLocalizer? Current { get; set; }

        /// <summary>
        /// Localizes a canonical (English) string; returns the input unchanged when no translation is available.
        /// </summary>
        public static string? Localize(string? text)
        {
            // A null result from the localizer also falls back to the input text.
            return Current?.Localize(text) ?? text;
        }
    }
}
