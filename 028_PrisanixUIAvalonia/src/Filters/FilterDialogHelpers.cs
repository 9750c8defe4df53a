/*
 * Supplies the filter dialog's per-type rules: which comparison operations a field type offers and
 * in what order, and the localized label of each. It also gives the default operation and value,
 * and the code/name pairs for the domain and author pickers. FilterConditionRow and
 * FilterOperationItem call these when a condition row is built. The lookup methods read the live
 * application context through KApp.Context and return an empty list whenever a needed part of it
 * is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Query;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Filters
{
    public static class FilterDialogHelpers
    {
        public static string GetDisplayOperation(WhereOperation operation)
        {
            // Labels come from localization keys under #Operations/, and an operation without a
            // case shows its enum name.
            return operation switch
            {
                WhereOperation.Equal => L.Get("#Operations/Equal"),
                WhereOperation.EqualIgnoreCase => L.Get("#Operations/EqualIgnoreCase"),
                WhereOperation.NotEqual => L.Get("#Operations/NotEqual"),
                WhereOperation.Contain => L.Get("#Operations/Contain"),
                WhereOperation.Great => L.Get("#Operations/Great"),
                WhereOperation.GreatOrEqual => L.Get("#Operations/GreatOrEqual"),
                WhereOperation.Less => L.Get("#Operations/Less"),
                WhereOperation.LessOrEqual => L.Get("#Operations/LessOrEqual"),
                WhereOperation.IsNull => L.Get("#Operations/IsNull"),
                WhereOperation.IsNotNull => L.Get("#Operations/IsNotNull"),
                WhereOperation.InGroup => L.Get("#Operations/InGroup"),
                WhereOperation.NotInGroup => L.Get("#Operations/NotInGroup"),
                _ => operation.ToString()
            };
        }

        /// <summary>
        /// Order matters because FilterConditionRow falls back to the first entry when a requested
        /// operation is not offered. So String and Text start with Contain, and every other type
        /// starts with Equal. Each branch adds at least Equal and NotEqual.
        /// </summary>
        public static IReadOnlyList<FilterOperationItem> GetOperations(FieldTypeId type, bool isAuthor = false)
        {
            var list = new List<FilterOperationItem>();

            void Add(WhereOperation op) => list.Add(new FilterOperationItem(op));

            // Author fields get only Equal and NotEqual whatever their storage type, in line with
            // the author combo that picks a single user.
            if (isAuthor)
            {
                Add(WhereOperation.Equal);
                Add(WhereOperation.NotEqual);
                return list;
            }

            switch (type)
            {
                case FieldTypeId.Int32:
                case FieldTypeId.Double:
                case FieldTypeId.DateTime:
                    Add(WhereOperation.Equal);
                    Add(WhereOperation.NotEqual);
                    Add(WhereOperation.Great);
                    Add(WhereOperation.GreatOrEqual);
                    Add(WhereOperation.Less);
                    Add(WhereOperation.LessOrEqual);
                    Add(WhereOperation.IsNull);
                    Add(WhereOperation.IsNotNull);
                    break;

                case FieldTypeId.Boolean:
                    Add(WhereOperation.Equal);
                    Add(WhereOperation.NotEqual);
                    break;

                case FieldTypeId.String:
                case FieldTypeId.Text:
                    Add(WhereOperation.Contain);
                    Add(WhereOperation.Equal);
                    Add(WhereOperation.NotEqual);
                    Add(WhereOperation.IsNull);
                    Add(WhereOperation.IsNotNull);
                    break;

                case FieldTypeId.Domain:
                case FieldTypeId.Object:
                case FieldTypeId.File:
                case FieldTypeId.Guid:
                    Add(WhereOperation.Equal);
                    Add(WhereOperation.NotEqual);
                    Add(WhereOperation.IsNull);
                    Add(WhereOperation.IsNotNull);
                    break;

                case FieldTypeId.LinkToDictionary:
                    Add(WhereOperation.Equal);
                    Add(WhereOperation.NotEqual);
                    Add(WhereOperation.InGroup);
                    Add(WhereOperation.NotInGroup);
                    Add(WhereOperation.IsNull);
                    Add(WhereOperation.IsNotNull);
                    break;

                default:
                    Add(WhereOperation.Equal);
                    Add(WhereOperation.NotEqual);
                    break;
            }

            return list;
        }

        public static WhereOperation GetDefaultOperation(FieldTypeId type)
        {
            // Matches the first entry GetOperations lists for a non-author field of the same type.
            return type is FieldTypeId.String or FieldTypeId.Text
                ? WhereOperation.Contain
                : WhereOperation.Equal;
        }

        public static object GetDefaultValue(FieldTypeId type)
        {
            // Double yields a decimal zero, in line with the ToDecimal conversion
            // FilterValueEditor applies to Double text. Other types start with null.
            return type switch
            {
                FieldTypeId.Double => 0m,
                FieldTypeId.Boolean => false,
                _ => null
            };
        }

        public static bool IsNullOperation(WhereOperation operation)
        {
            // True for the operations that compare against no value, which is what disables the
            // value editor.
            return operation is WhereOperation.IsNull or WhereOperation.IsNotNull;
        }

        public static IReadOnlyList<FilterLookupItem> GetDomainItems(string domainName)
        {
            if (string.IsNullOrEmpty(domainName) || KApp.Context?.Metadata?.Domains == null)
                return Array.Empty<FilterLookupItem>();

            // The first domain whose ObjectName equals the given name wins.
            var domain = KApp.Context.Metadata.Domains.FirstOrDefault(d => d.ObjectName == domainName);
            if (domain == null)
                return Array.Empty<FilterLookupItem>();

            // Each code is paired with its localized name, which falls back to the raw name and
            // then to an empty string when either is null.
            return domain.Values
                .Select(v => new FilterLookupItem(v.Code, L.Text(v.Name) ?? v.Name ?? string.Empty))
                .ToList();
        }

        public static IReadOnlyList<FilterLookupItem> GetAuthorItems()
        {
            if (KApp.Context?.Users?.Users == null)
                return Array.Empty<FilterLookupItem>();

            // Null and deleted users are skipped and the rest are sorted by name, so the author
            // picker lists active users alphabetically.
            return KApp.Context.Users.Users
                .Where(u => u != null && !u.Deleted)
                .OrderBy(u => u.Name)
                .Select(u => new FilterLookupItem(u.Code, u.Name ?? string.Empty))
                .ToList();
        }
    }
}
