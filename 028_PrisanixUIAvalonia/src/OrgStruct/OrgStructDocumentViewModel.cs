/*
 * Shows the organisational-structure records as a tree and adds, edits and soft-deletes them.
 * RefreshTree queries every row not flagged Deleted, hangs each under a synthetic root node by its
 * Parent code, and restores the selection. The Add, Edit and Delete commands depend on
 * SelectedNode for their CanExecute state. Add and Edit hand the record to the EditItemAsync
 * callback and save whatever it returns. Delete asks for confirmation first. Each command ends by
 * rebuilding the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Shell;
using Prisanix.Query;
using L = Prisanix.UI.Avalonia.Localization.L;

namespace Prisanix.UI.Avalonia.OrgStruct
{
    public partial class OrgStructDocumentViewModel : ShellDocumentViewModel
    {
        /// <summary>
        /// Supplies the delete confirmation; the constructor rejects null, so it is never null
        /// afterwards.
        /// </summary>
        private readonly IDialogService _dialogs;

        public OrgStructDocumentViewModel(IDialogService dialogs)
            : base(L.Get("#OrgStruct/Title"))
        {
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
            Roots = new ObservableCollection<OrgStructNodeViewModel>();
        }

        public ObservableCollection<OrgStructNodeViewModel> Roots { get; }

        /// <summary>
        /// Set by the view: it shows an editor for the given record and returns the record to save,
        /// or null to cancel. While it is unset, Add and Edit do nothing.
        /// </summary>
        public Func<OrgStructObject, Task<OrgStructObject>> EditItemAsync { get; set; }

        /// <summary>
        /// Changing the selection re-evaluates CanExecute for all three commands, because each
        /// guard reads this node.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(AddCommand))]
        [NotifyCanExecuteChangedFor(nameof(EditCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
        private OrgStructNodeViewModel _selectedNode;

        public void Initialize() => RefreshTree();

        /// <summary>
        /// Rebuilds Roots from the repository and selects the node whose Code equals selected, or
        /// the root if that code is missing or not given. If the context, metadata or repository is
        /// absent, Roots is left untouched.
        /// </summary>
        private void RefreshTree(Guid? selected = null)
        {
            var context = KApp.Context;
            if (context?.Metadata?.OrgStructs == null || context.Repository == null)
                return;

            var query = new QueryCriteria(context.Metadata.OrgStructs.ObjectName)
                .Select("Code")
                .Select("Name")
                .Select("Parent")
                .Select("IsCurrent")
                .Where("Deleted <> @Deleted", true)
                .OrderBy("Name");

            QueryResult result = context.Repository.ExecuteQuery(query);
            // Synthetic root with no code; IsRoot is true only for this node, and records with a
            // null Parent attach to it.
            var root = new OrgStructNodeViewModel(null, L.Get("#OrgStruct/ObjectName"), false, true);
            var nodes = new Dictionary<Guid, OrgStructNodeViewModel>();
            // Rows are buffered first, so a child that comes before its parent in the result can
            // still be linked in a later pass.
            var unresolved = new List<(Guid Code, Guid? Parent, string Name, bool IsCurrent)>();
            result.ToBegin();
            while (result.Read())
            {
                Guid code = (Guid)result["Code"];
                string name = result["Name"].ToString();
                // A null IsCurrent counts as false.
                bool current = !result["IsCurrent"].IsNull() && (bool)result["IsCurrent"];
                Guid? parent = result["Parent"].IsNull() ? (Guid?)null : (Guid)result["Parent"];
                unresolved.Add((code, parent, name, current));
            }

            OrgStructNodeViewModel selectedVm = null;
            // Each pass attaches the rows whose parent already exists and defers the rest. For
            // example, a grandchild listed before its parent waits one pass. At most 500 passes
            // run.
            for (int pass = 0; unresolved.Count > 0 && pass < 500; pass++)
            {
                var next = new List<(Guid Code, Guid? Parent, string Name, bool IsCurrent)>();
                foreach (var item in unresolved)
                {
                    OrgStructNodeViewModel parent = item.Parent == null ? root : null;
                    if (parent == null && !nodes.TryGetValue(item.Parent.Value, out parent))
                    {
                        next.Add(item);
                        continue;
                    }

                    var vm = new OrgStructNodeViewModel(item.Code, item.Name, item.IsCurrent, false);
                    parent.Children.Add(vm);
                    nodes[item.Code] = vm;
                    if (selected.HasValue && item.Code == selected.Value)
                        selectedVm = vm;
                }

                // A pass that attaches nothing means the remaining parents can never resolve
                // (missing, deleted or cyclic). Those rows are dropped from the tree rather than
                // looping on.
                if (next.Count == unresolved.Count)
                    break;
                unresolved = next;
            }

            // Roots is replaced only after the full tree is built, so bound views see one complete
            // root.
            Roots.Clear();
            Roots.Add(root);
            SelectedNode = selectedVm ?? root;
        }

        /// <summary>
        /// Children can be added under the root or under a first-level node, which keeps the tree
        /// at two record levels.
        /// </summary>
        private bool CanAdd()
            => SelectedNode != null && (SelectedNode.IsRoot || IsDirectChildOfRoot(SelectedNode));

        /// <summary>
        /// Compares by reference against the current root's children, so a node from an earlier
        /// RefreshTree never matches.
        /// </summary>
        private bool IsDirectChildOfRoot(OrgStructNodeViewModel node)
        {
            if (Roots.Count == 0 || node == null)
                return false;

            foreach (OrgStructNodeViewModel child in Roots[0].Children)
            {
                if (ReferenceEquals(child, node))
                    return true;
            }

            return false;
        }

        [RelayCommand(CanExecute = nameof(CanAdd))]
        private async Task AddAsync()
        {
            // Re-checks the guard because the callback is not part of CanExecute.
            if (!CanAdd() || EditItemAsync == null)
                return;

            var item = KApp.Context.Repository.CreateOrgStruct();
            // Under the root the new record keeps no Parent and becomes top-level. Under a
            // first-level node it takes that node's Code as Parent.
            if (!SelectedNode.IsRoot)
            {
                if (SelectedNode.Code.HasValue)
                    item["Parent"] = SelectedNode.Code.Value;
            }

            // ConfigureAwait(true) resumes on the UI context, since RefreshTree rewrites the bound
            // Roots collection.
            var saved = await EditItemAsync(item).ConfigureAwait(true);
            if (saved == null)
                return;

            KApp.Context.Repository.SaveChanges(saved);
            // Reselects the saved record in the rebuilt tree.
            RefreshTree(saved.Code);
        }

        private bool CanEdit() => SelectedNode != null && !SelectedNode.IsRoot && SelectedNode.Code.HasValue;

        [RelayCommand(CanExecute = nameof(CanEdit))]
        private async Task EditAsync()
        {
            if (!CanEdit() || EditItemAsync == null)
                return;

            var item = KApp.Context.Repository.GetOrgStruct(SelectedNode.Code.Value);
            var saved = await EditItemAsync(item).ConfigureAwait(true);
            if (saved == null)
                return;

            KApp.Context.Repository.SaveChanges(saved);
            RefreshTree(saved.Code);
        }

        /// <summary>
        /// Only leaves can be deleted, judged by the child nodes currently loaded in the tree.
        /// </summary>
        private bool CanDelete() => SelectedNode != null && !SelectedNode.IsRoot
                                    && SelectedNode.Code.HasValue && SelectedNode.Children.Count == 0;

        [RelayCommand(CanExecute = nameof(CanDelete))]
        private async Task DeleteAsync()
        {
            if (!CanDelete())
                return;

            if (!await _dialogs.ConfirmAsync(L.Get("#OrgStruct/DeleteQuestion"), L.Get("#Delete")).ConfigureAwait(true))
                return;

            var repository = KApp.Context.Repository;
            var node = repository.GetOrgStruct(SelectedNode.Code.Value);
            // Soft delete: the record stays stored, and the Deleted filter in RefreshTree hides
            // it.
            node.Deleted = true;
            KApp.Context.Repository.SaveChanges(node);
            // No code is passed, so the selection falls back to the root.
            RefreshTree();
        }
    }
}
