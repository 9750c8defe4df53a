/*
 * Exposes two string parameters, Pattern and Format, on a ParametrizedObject registered under the
 * alias DocNumberPrefix, each read and written by name.
 */
namespace Prisanix.UI
{
    [System.Serializable]
    [Prisanix.Core.ParametrizedAlias("DocNumberPrefix")]
    public class DocNumberPrefixMetadata :
        Prisanix.Core.ParametrizedObject
    {
        public string Pattern
        {
            get { return this.GetParameter<string>("Pattern"); }
            set { SetParameter(value, "Pattern"); }
        }

        public string Format
        {
            get { return this.GetParameter<string>("Format"); }
            set { SetParameter(value, "Format"); }
        }
    }
}
