/*
 * Object description built from a parameter dictionary, passed unchanged to ObjectDescription.
 */
using System.Collections.Generic;

namespace Prisanix.Metadata;

[Serializable]
public class CommonDocumentObjectDescription : ObjectDescription
{
    public CommonDocumentObjectDescription(IDictionary<string, object> parameters) :
        base(parameters)
    { }
}
