/*
 * Merges named application styles into a styled object's parameters, and decides by marker rules
 * whether a grid column is hidden for the current user. Style merging works on a deep clone, so
 * the caller's object is left unchanged.
 */
using System.Linq;
using Prisanix;
using Prisanix.Core;

namespace Prisanix.UI.Avalonia.Helpers
{
    public static class AvaloniaStyleHelper
    {
        public static T ApplyStyles<T, S>(T control)
            where T : ParametrizedObject, IStyled
            where S : StyleMetadata
        {
            if (control == null || !control.HaveParam(p => p.Style))
                return control;

            control = control.DeepClone() as T;
            if (control == null)
                return null;

            var styles = control.Style.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            var appStyles = KApp.Context?.Metadata?.Styles;
            if (appStyles == null)
                return control;

            // Style names come from the space-separated Style parameter and are applied in order.
            // Only styles whose runtime type is exactly S match, and their Name key is never
            // copied.
            foreach (var styleName in styles)
            {
                var st = appStyles.FirstOrDefault(s => s.Name == styleName && s.GetType() == typeof(S));
                if (st == null)
                    continue;
                foreach (var keyParam in st.Parameters.Keys.Where(p => p != "Name"))
                {
                    // Parameters the clone already has are kept; styles only fill in missing ones.
                    if (!control.HaveParam(keyParam))
                        control.Parameters[keyParam] = st.Parameters[keyParam];
                }
            }

            return control;
        }

        public static bool IsHiddenByMarkers(GridViewColumnStyleMetadata columnMetadata)
        {
            if (columnMetadata == null || KApp.Context?.Users?.CurrentUser == null)
                return false;
            var markers = KApp.Context.Users.CurrentUser.GetAllMarkers();
            // A column is hidden when the user holds the hide marker or lacks the required view
            // marker; with no column or no current user it stays visible.
            if (columnMetadata.HaveParam(p => p.MarkerForHide) && markers.Any(m => m.Name == columnMetadata.MarkerForHide))
                return true;
            if (columnMetadata.HaveParam(p => p.MarkerForView) && !markers.Any(m => m.Name == columnMetadata.MarkerForView))
                return true;
            return false;
        }
    }
}
