/*
 * Wraps a TreeGroup for scripts, either around an existing instance or around one built from a
 * script value, and exposes its settings as read-only properties.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Query;
using NiL.JS.Core;
using NiL.JS.Core.Interop;
using System;
using System.Linq;

namespace Prisanix.Scripts
{
    /// <summary>
    /// RequireNewKeyword makes NiL.JS scripts construct this type with new.
    /// </summary>
    [RequireNewKeyword]
    public class ScriptTreeGroup
    {
        private TreeGroup _treeGroup;

        public ScriptTreeGroup(TreeGroup group)
        {
            _treeGroup = group;
        }

        /// <summary>
        /// Accepts a string, which is taken as the grouping field name, or a KDataRow whose
        /// fieldName field is required. Any other value leaves _treeGroup null, and the final check
        /// then throws ArgumentException.
        /// </summary>
        public ScriptTreeGroup(JSValue value)
        {
            var netValue = ScriptHelper.GetNetValue(value);

            if (netValue is string)
            {
                _treeGroup = new TreeGroup(netValue as string);
            }

            if (netValue is KDataRow)
            {
                var row = netValue as KDataRow;
                var fields = row.GetFields().ToArray();
                // Field names are matched ignoring case, and a row with no fieldName field is
                // rejected.
                if (fields.All(f => !f.Equals("fieldName", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ArgumentException("value");
                }
                var fieldName = row["fieldName"].ToString();
                // These defaults apply when the row lacks the matching field: ascending sort,
                // groups added, not only groups, and no level limit.
                bool sortAsc = true;
                bool addGroups = true;
                bool onlyGroups = false;
                int? maxGroupLevel = null;
                // Read with as, so a value that is not a string becomes null.
                string sortField = row["sortField"] as string;
                if (fields.Any(f => f.Equals("sortAsc", StringComparison.OrdinalIgnoreCase)))
                {
                    sortAsc = DataConverter.ToBoolean(row["sortAsc"]);
                }
                if (fields.Any(f => f.Equals("addGroups", StringComparison.OrdinalIgnoreCase)))
                {
                    addGroups = DataConverter.ToBoolean(row["addGroups"]);
                }
                if (fields.Any(f => f.Equals("onlyGroups", StringComparison.OrdinalIgnoreCase)))
                {
                    onlyGroups = DataConverter.ToBoolean(row["onlyGroups"]);
                }
                if (fields.Any(f => f.Equals("maxGroupLevel", StringComparison.OrdinalIgnoreCase)))
                {
                    // For example, a row with only fieldName and maxGroupLevel 2 yields sortAsc
                    // true, addGroups true, onlyGroups false and maxGroupLevel 2.
                    maxGroupLevel = DataConverter.ToInt32(row["maxGroupLevel"]);
                }
                _treeGroup = new TreeGroup(fieldName, sortField, sortAsc, addGroups, onlyGroups, maxGroupLevel);
            }

            if (_treeGroup == null)
            {
                throw new ArgumentException("value");
            }

        }

        public string fieldName
        {
            get { return _treeGroup.FieldName; }
        }

        public string sortField
        {
            get { return _treeGroup.SortField; }
        }

        public bool sortAsc
        {
            get { return _treeGroup.SortAsc; }
        }

        public bool addGroups
        {
            get { return _treeGroup.AddGroups; }
        }

        public bool onlyGroups
        {
            get { return _treeGroup.OnlyGroups; }
        }

        public int? maxGroupLevel
        {
            get { return _treeGroup.MaxGroupLevel; }
        }

        /// <summary>
        /// Gives .NET callers the wrapped TreeGroup itself.
        /// </summary>
        public TreeGroup TreeGroup
        {
            get { return _treeGroup; }
        }
    }
}
