using SkiaSharp;

namespace CellReport.Presenters.Skia
{
    /// <summary>
    /// Filtr kolorow odwracajacy biale obszary (np. rysunki jak strzalki) na czarne.
    /// </summary>
    internal static class SkiaColorFilters
    {
        /// <summary>
        /// Each RGB channel becomes 1 - channel, and alpha is kept. For example, white turns black,
        /// and (79,129,189) turns into (176,126,66).
        /// </summary>
        public static SKColorFilter CreateInvert()
        {
            var matrix = new[]
            {
                -1f, 0, 0, 0, 1f,
                0, -1f, 0, 0, 1f,
                0, 0, -1f, 0, 1f,
                0, 0, 0, 1f, 0f
            };
            return SKColorFilter.CreateColorMatrix(matrix);
        }
    }
}
