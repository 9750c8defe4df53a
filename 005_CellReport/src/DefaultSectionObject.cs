using System.Reflection;

namespace CellReport
{
    /// <summary>
    /// Default impementation of <see cref="ISectionObject"/>.
    /// Use reflection for provide parameter values.
    /// </summary>
    public class DefaultSectionObject : ISectionObject
    {
        private object _obj;

        /// <summary>
        /// Create instance of <see cref="DefaultSectionObject"/>
        /// </summary>
        /// <param name="obj">data object</param>
        public DefaultSectionObject(object obj)
        {
            _obj = obj;
        }

        /// <summary>
        /// Get object type name
        /// </summary>
        /// <returns></returns>
        public string GetObjectName()
        {
            return _obj.GetType().Name;
        }

        /// <summary>
        /// Get parameter value by parameter name
        /// </summary>
        /// <param name="param">parameter name</param>
        /// <returns>parameter value</returns>
        public object GetParamValue(string param)
        {
            var items = (param ?? string.Empty).Split(['.'], StringSplitOptions.RemoveEmptyEntries);

            // Only the exact form "this.ToString()" returns the object's own string form; any
            // other "this.X" is resolved as the property X on the next call.
            if (items.Length > 0
                && items[0] == "this"
                && items.Length == 2
                && items[1] == "ToString()")
            {
                return _obj.ToString();
            }

            if (items.Length > 0
                && items[0] == "this"
                && items.Length == 2)
            {
                return GetParamValue(items[1]);
            }

            // Matching is by exact, case-sensitive public property name; a dotted path that is not
            // "this.X" matches nothing, so null is returned.
            var prop = _obj.GetType().GetProperties().FirstOrDefault(p => p.Name == param);
            return prop?.GetValue(_obj);
        }
    }
}
