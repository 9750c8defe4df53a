/*
 * Holds one Script string as a parameter of a non-control object.
 */
using Prisanix.Core;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("DeclareScript")]
    public class DeclareScriptMetadata : ParametrizedObject
    {
        public string Script
        {
            get { return GetParam<string>("Script"); }
            // SetParam takes the name first, the reverse of the SetParameter(value, name) calls in
            // the other metadata classes.
            set { SetParam("Script", value); }
        }
    }
}
