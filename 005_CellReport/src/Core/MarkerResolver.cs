using System;

namespace CellReport.Core
{
    /// <summary>
    /// Determines whether a marker is applicable.
    /// </summary>
    public static class MarkerResolver
    {
        /// <summary>
        /// Returns true if the marker is considered applicable.
        /// If no handler is set, or the marker is null/empty — returns true.
        /// </summary>
        public static bool Resolve(string marker)
        {
            // An empty marker or no subscribed handler always counts as applicable.
            if (OnResolve == null || string.IsNullOrEmpty(marker))
            {
                return true;
            }

            // With several subscribers, only the last handler's return value is used.
            return OnResolve(marker);
        }

        /// <summary>
        /// Resolver for markers
        /// </summary>
        public static event Func<string, bool> OnResolve;
    }
}
