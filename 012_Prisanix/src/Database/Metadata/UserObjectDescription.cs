/*
 * Description of a user object, built from a parameter dictionary that is passed unchanged to
 * ObjectDescription.
 */
using Prisanix.Core;
using Prisanix.Metadata;
using System;
using System.Collections.Generic;

namespace Prisanix.Database.Metadata
{
    [System.Serializable]
    public class UserObjectDescription : ObjectDescription
    {
        public UserObjectDescription(IDictionary<string, object> parameters) : base(parameters)
        {
        }
    }
}
