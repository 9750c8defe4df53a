/*
 * Backs a journal filter dialog. The constructor fills the field and document lists from the
 * journal and the current user's read rights, then, if a template is given, moves its documents
 * into the selected list and rebuilds its conditions. Commands move documents between the two
 * lists and add or remove condition rows, choosing a new selection after each change. Apply,
 * Cancel and DeleteCurrentTemplate set the result flags before raising CloseRequested, and
 * BuildTemplate turns the chosen documents and conditions into a new template.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix;
using Prisanix.Core;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Filters
{
    public partial class JournalFilterViewModel : ObservableObject
    {
        /// <summary>
        /// Journal columns that can be filtered on, filled once by BuildFields. Items stay here
        /// after being used, so one field can back several conditions.
        /// </summary>
        public ObservableCollection<FilterFieldItem> AvailableFields { get; } =
            new ObservableCollection<FilterFieldItem>();

        /// <summary>
        /// Filter rows in the order the user built them, which BuildTemplate keeps.
        /// </summary>
        public ObservableCollection<FilterConditionRow> Conditions { get; } =
            new ObservableCollection<FilterConditionRow>();

        /// <summary>
        /// Documents not yet chosen, kept in DisplayName order. They are built sorted, removals
        /// keep the order, and RemoveDocument puts items back with InsertSorted.
        /// </summary>
        public ObservableCollection<FilterDocumentItem> AvailableDocuments { get; } =
            new ObservableCollection<FilterDocumentItem>();

        /// <summary>
        /// Chosen documents in the order they were added. An item sits in this list or in
        /// AvailableDocuments, never in both.
        /// </summary>
        public ObservableCollection<FilterDocumentItem> SelectedDocuments { get; } =
            new ObservableCollection<FilterDocumentItem>();

        [ObservableProperty]
        private FilterFieldItem _selectedAvailableField;

        [ObservableProperty]
        private FilterConditionRow _selectedCondition;

        [ObservableProperty]
        private FilterDocumentItem _selectedAvailableDocument;

        [ObservableProperty]
        private FilterDocumentItem _selectedSelectedDocument;

        [ObservableProperty]
        private string _templateName = string.Empty;

        public JournalFilterViewModel(
            JournalControl journal,
            JournalFilterTemplate currentTemplate)
        {
            // Checked up front because both builders read the journal.
            if (journal == null) throw new ArgumentNullException("journal");

            // Populate AvailableDocuments permitted for the current user.
            BuildDocuments(journal);

            // Populate AvailableFields from the journal's configured columns.
            BuildFields(journal);

            // Preselect the first field so AddField works at once.
            if (AvailableFields.Count > 0)
                SelectedAvailableField = AvailableFields[0];

            if (AvailableDocuments.Count > 0)
                SelectedAvailableDocument = AvailableDocuments[0];

            // Pre-load existing template.
            if (currentTemplate != null)
            {
                // A null name becomes empty so TemplateName stays non-null.
                TemplateName = currentTemplate.Name ?? string.Empty;

                // Move documents from AvailableDocuments into SelectedDocuments
                // in the order recorded in the template.
                foreach (JournalDocument doc in currentTemplate.Documents)
                {
                    // Matched by name, so a template document the user cannot read, or one outside
                    // this journal, is skipped. A repeated name finds nothing the second time
                    // because the first match has already been removed.
                    FilterDocumentItem item = AvailableDocuments
                        .FirstOrDefault(d => d.Name == doc.Name);

                    if (item != null)
                    {
                        AvailableDocuments.Remove(item);
                        SelectedDocuments.Add(item);
                    }
                }

                // Pre-populate conditions.
                foreach (JournalFilterField filterField in currentTemplate.Fields)
                {
                    // Conditions on fields missing from AvailableFields, such as skipped or
                    // unlabelled columns, are dropped. Repeated fields are kept, since field items
                    // are not removed.
                    FilterFieldItem fieldItem = AvailableFields
                        .FirstOrDefault(f => f.FieldName == filterField.FieldName);

                    if (fieldItem != null)
                        Conditions.Add(
                            new FilterConditionRow(
                                fieldItem,
                                filterField.Operation,
                                filterField.Value));
                }

                if (Conditions.Count > 0)
                    SelectedCondition = Conditions[0];

                if (SelectedDocuments.Count > 0)
                    SelectedSelectedDocument = SelectedDocuments[0];
            }
        }

        /// <summary>
        /// Builds a <see cref="JournalFilterTemplate"/> from the current state
        /// of the dialog.
        /// </summary>
        public JournalFilterTemplate BuildTemplate()
        {
            // Each call builds a fresh template. Documents go into ChildObjects before filter
            // fields, each group in list order.
            JournalFilterTemplate template = new JournalFilterTemplate();
            template.Name = this.TemplateName ?? string.Empty;

            foreach (FilterDocumentItem item in this.SelectedDocuments)
            {
                JournalDocument docEntry = new JournalDocument();
                docEntry.Name = item.Name;

                template.ChildObjects.Add(docEntry);
            }

            foreach (FilterConditionRow row in this.Conditions)
            {
                JournalFilterField filterField = new JournalFilterField();
                filterField.FieldName = row.FieldName;
                filterField.Operation = row.Operation;
                filterField.Value = row.Value;

                template.ChildObjects.Add(filterField);
            }

            return template;
        }

        /// <summary>
        /// Whether the user confirmed the dialog (Apply or Delete). False for Cancel.
        /// </summary>
        public bool Accepted { get; private set; }

        /// <summary>
        /// True when the user chose Delete instead of Apply.
        /// </summary>
        public bool DeleteTemplate { get; private set; }

        /// <summary>
        /// Raised when the dialog should close. The boolean value
        /// indicates whether the user confirmed (true) or cancelled (false).
        /// </summary>
        public event EventHandler<bool> CloseRequested;

        /// <summary>
        /// Adds a new row for the selected field each time, even when that field already has a row.
        /// </summary>
        [RelayCommand]
        private void AddField()
        {
            if (SelectedAvailableField == null)
                return;

            FilterFieldItem field = SelectedAvailableField;

            // Start with the default operation and value for the field's type.
            FilterConditionRow newRow = new FilterConditionRow(
                field,
                FilterDialogHelpers.GetDefaultOperation(field.Type),
                FilterDialogHelpers.GetDefaultValue(field.Type));

            Conditions.Add(newRow);
            SelectedCondition = newRow;
        }

        [RelayCommand]
        private void RemoveField()
        {
            if (SelectedCondition == null)
                return;

            // The index is read before removal so the selection can move to the row that takes its
            // place. For example, removing index 2 of three rows leaves two, so the index is
            // clamped to 1, the new last row.
            int index = Conditions.IndexOf(SelectedCondition);
            Conditions.Remove(SelectedCondition);

            if (Conditions.Count == 0)
            {
                SelectedCondition = null;
                return;
            }

            if (index >= Conditions.Count)
                index = Conditions.Count - 1;

            SelectedCondition = Conditions[index];
        }

        [RelayCommand]
        private void AddDocument()
        {
            if (SelectedAvailableDocument == null)
                return;

            FilterDocumentItem doc = SelectedAvailableDocument;

            // Removed before being added so the item is never in both lists.
            AvailableDocuments.Remove(doc);
            SelectedDocuments.Add(doc);

            SelectedSelectedDocument = doc;
            // The first remaining document becomes the selection, or null when none are left.
            SelectedAvailableDocument = AvailableDocuments.Count > 0
                ? AvailableDocuments[0]
                : null;
        }

        [RelayCommand]
        private void RemoveDocument()
        {
            if (SelectedSelectedDocument == null)
                return;

            FilterDocumentItem doc = SelectedSelectedDocument;
            SelectedDocuments.Remove(doc);
            // Put back in sorted position rather than at the end, so the available list stays
            // alphabetical.
            InsertSorted(AvailableDocuments, doc);

            // Selection follows the document that moved back.
            SelectedAvailableDocument = doc;
            SelectedSelectedDocument = SelectedDocuments.Count > 0
                ? SelectedDocuments[0]
                : null;
        }

        [RelayCommand]
        private void Apply()
        {
            // Flags are set before the event so a close handler reads the final choice.
            Accepted = true;
            DeleteTemplate = false;
            CloseRequested?.Invoke(this, true);
        }

        [RelayCommand]
        private void Cancel()
        {
            Accepted = false;
            DeleteTemplate = false;
            CloseRequested?.Invoke(this, false);
        }

        [RelayCommand]
        private void DeleteCurrentTemplate()
        {
            // Accepted is true here as well, so callers tell Delete from Apply by DeleteTemplate.
            Accepted = true;
            DeleteTemplate = true;
            CloseRequested?.Invoke(this, true);
        }

        private void BuildDocuments(JournalControl journal)
        {
            // With no user role or document metadata, the available list stays empty.
            if (KApp.Context?.Users?.CurrentUser?.Role == null
                || KApp.Context.Metadata?.Documents == null)
            {
                return;
            }

            // Names of documents the role may read. Unless the journal is common, they are limited
            // to documents the journal lists.
            List<string> docNamesForRead = KApp.Context.Users.CurrentUser.Role
                .GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Read)
                .Where(d => journal.IsCommon
                    || journal.Documents.Any(doc => doc.Name == d))
                .OrderBy(d => d)
                .ToList();

            // Each permitted metadata document gets a localized display name, falling back to
            // ObjectName, and the list is sorted by that name.
            List<FilterDocumentItem> availableDocuments = KApp.Context.Metadata.Documents
                .Where(d => docNamesForRead.Contains(d.ObjectName))
                .Select(d => new FilterDocumentItem(
                    d.ObjectName,
                    L.Get(d.LocalName) ?? d.ObjectName))
                .OrderBy(d => d.DisplayName)
                .ToList();

            foreach (FilterDocumentItem d in availableDocuments)
                AvailableDocuments.Add(d);
        }

        private void BuildFields(JournalControl journal)
        {
            foreach (JournalField field in journal.Fields)
            {
                if (field is DocNameJournalField)
                    continue; // not filterable

                string label;
                bool isCustom = false;

                // System columns get fixed localized labels. Only the author column is flagged
                // custom.
                if (field is StatusJournalField)
                    label = L.Get("#SystemFields/Status");
                else if (field is DocCodeJournalField)
                    label = L.Get("#SystemFields/Code");
                else if (field is DocAuthorJournalField)
                {
                    label = L.Get("#Author");
                    isCustom = true;
                }
                else
                    label = L.Text(field.Label) ?? field.Name;

                // A column whose label resolves to null or empty is not offered.
                if (string.IsNullOrEmpty(label))
                    continue;

                AvailableFields.Add(
                    new FilterFieldItem(
                        field.Name,
                        label,
                        field.Type,
                        field.ObjectName,
                        field.Scale,
                        isCustom));
            }
        }

        /// <summary>
        /// Inserts <paramref name="item"/> into <paramref name="list"/> at
        /// the position that keeps the list ordered by
        /// <see cref="FilterDocumentItem.DisplayName"/>.
        /// </summary>
        private static void InsertSorted(ObservableCollection<FilterDocumentItem> list, FilterDocumentItem item)
        {
            // A linear scan using culture-aware, case-insensitive comparison stops at the first
            // item not less than the new one. For example, with [Alpha, Gamma], inserting Beta
            // moves past Alpha (i = 1), stops at Gamma and inserts at 1. An equal name goes before
            // its match.
            int i = 0;
            while (i < list.Count && string.Compare(list[i].DisplayName, item.DisplayName, StringComparison.CurrentCultureIgnoreCase) < 0)
                i++;

            list.Insert(i, item);
        }
    }
}
