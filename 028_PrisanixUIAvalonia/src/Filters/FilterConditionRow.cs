/*
 * Holds one filter condition for the dialog as an observable view model: the field, the chosen
 * operation and the value. The constructor asks FilterDialogHelpers for the operations the field's
 * type offers and moves the requested operation onto that list. It also fills a typed default when
 * no value is given. Operation and SelectedOperation mirror each other through their change
 * handlers, and each operation change recomputes ValueEnabled, which the value editor watches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisanix.Metadata.Fields;
using Prisanix.Query;

namespace Prisanix.UI.Avalonia.Filters
{
    public partial class FilterConditionRow : ObservableObject
    {
        [ObservableProperty]
        private WhereOperation _operation;

        [ObservableProperty]
        private FilterOperationItem _selectedOperation;

        [ObservableProperty]
        private object _value;

        [ObservableProperty]
        private bool _valueEnabled = true;

        public FilterConditionRow(FilterFieldItem field, WhereOperation operation, object value)
        {
            Field = field ?? throw new ArgumentNullException(nameof(field));
            AvailableOperations = FilterDialogHelpers.GetOperations(field.Type, field.IsAuthor).ToList();
            // ResolveOperation assigns SelectedOperation through its property, so that handler
            // runs while _operation still holds the enum default. This field assignment then sets
            // the final operation without raising a change notification.
            _operation = ResolveOperation(operation);
            _value = NormalizeInitialValue(value);
            RefreshValueState();
        }

        public FilterFieldItem Field { get; }

        public string DisplayName => Field.DisplayName;

        public string FieldName => Field.FieldName;

        public FieldTypeId Type => Field.Type;

        public string ObjectName => Field.ObjectName;

        public bool IsAuthor => Field.IsAuthor;

        public IReadOnlyList<FilterOperationItem> AvailableOperations { get; }

        /// <summary>
        /// Both lookup lists are fetched again on every read rather than cached.
        /// </summary>
        public IReadOnlyList<FilterLookupItem> DomainItems => Type == FieldTypeId.Domain ? FilterDialogHelpers.GetDomainItems(ObjectName) : Array.Empty<FilterLookupItem>();

        public IReadOnlyList<FilterLookupItem> AuthorItems => IsAuthor ? FilterDialogHelpers.GetAuthorItems() : Array.Empty<FilterLookupItem>();

        private void RefreshValueState()
        {
            ValueEnabled = !FilterDialogHelpers.IsNullOperation(Operation);
        }

        private WhereOperation ResolveOperation(WhereOperation operation)
        {
            // Example: Contain requested for an Int32 field is not offered, so the first listed
            // operation, Equal, is chosen.
            var selected = AvailableOperations.Any(o => o.Operation == operation)
                ? operation
                : (AvailableOperations.Count > 0 ? AvailableOperations[0].Operation : FilterDialogHelpers.GetDefaultOperation(Type));

            SelectedOperation = AvailableOperations.FirstOrDefault(o => o.Operation == selected);
            return selected;
        }

        private object NormalizeInitialValue(object value)
        {
            if (value == null || value == DBNull.Value)
                return FilterDialogHelpers.GetDefaultValue(Type);

            return value;
        }

        partial void OnOperationChanged(WhereOperation value)
        {
            var item = AvailableOperations.FirstOrDefault(o => o.Operation == value);
            // An operation absent from AvailableOperations leaves SelectedOperation null. The
            // reference check keeps the two change handlers from re-firing each other.
            if (!ReferenceEquals(SelectedOperation, item))
                SelectedOperation = item;

            RefreshValueState();
        }

        partial void OnSelectedOperationChanged(FilterOperationItem value)
        {
            if (value != null && Operation != value.Operation)
                Operation = value.Operation;
        }
    }
}
