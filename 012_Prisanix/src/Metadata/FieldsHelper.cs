/*
 * Removes the first field whose LikeIs matches the name; leaves the list unchanged when none
 * matches.
 */
using System.Collections.Generic;
using System.Linq;
using Prisanix.Metadata.Fields;

namespace Prisanix.Metadata;

public static class FieldsHelper
{
    public static void RemoveIfExists(this IList<Field> fields, string fieldName)
    {
        var f = fields.FirstOrDefault(f => f.LikeIs(fieldName));
        if (f != null) fields.Remove(f);
    }
}
