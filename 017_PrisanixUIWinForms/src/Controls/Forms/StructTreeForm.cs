/*
 * RefreshTree reads the non-deleted units from the repository, builds the nodes under a fresh
 * root, and reselects a unit by its code. Each unit node's Tag holds its Guid code, and the root
 * has no Tag, which is how SelectedCode tells the root from a unit. Add, edit and delete all save
 * through the repository and then rebuild the whole tree. UpdateButtons runs after every selection
 * and rebuild, and the action methods check the same enabled states before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Admin screen opened from the ribbon: the units of the organisation as a tree under one root
    /// node. A unit is added under the root or under a top-level unit, edited by name and the
    /// "current" mark, and a leaf unit is deleted by marking it deleted.
    /// </summary>
    public class StructTreeForm : BaseForm
    {
        /// <summary>
        /// HideSelection is false so the selected unit stays highlighted while focus is on the
        /// toolbar or in a dialog.
        /// </summary>
        private readonly TreeView _treeView = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        private readonly ToolStrip _toolBar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        private readonly ToolStripButton _addButton = new ToolStripButton();
        private readonly ToolStripButton _editButton = new ToolStripButton();
        private readonly ToolStripButton _deleteButton = new ToolStripButton();
        /// <summary>
        /// Recreated on every refresh; it is the only node without a Tag.
        /// </summary>
        private TreeNode _rootNode;

        public StructTreeForm()
        {
            Text = LocalHelper.GetLocalString("#OrgStruct/Title");
            _addButton.Text = LocalHelper.GetLocalString("#Add");
            _editButton.Text = LocalHelper.GetLocalString("#Edit");
            _deleteButton.Text = LocalHelper.GetLocalString("#Delete");
            _addButton.Click += (s, e) => AddUnit();
            _editButton.Click += (s, e) => EditUnit();
            _deleteButton.Click += (s, e) => DeleteUnit();
            _toolBar.Items.AddRange(new ToolStripItem[] { _addButton, _editButton, new ToolStripSeparator(), _deleteButton });
            _treeView.AfterSelect += (s, e) => UpdateButtons();
            _treeView.NodeMouseDoubleClick += (s, e) => EditUnit();
            Content.Controls.Add(_treeView);
            // The toolbar is added last, so it docks first at the top and the tree fills the rest
            // of the content area.
            Content.Controls.Add(_toolBar);
            // The tree is first loaded on Load, so an AppContext set after construction but before
            // the form is shown is the one used.
            Load += (s, e) => RefreshTree();
        }

        public KAppContext AppContext { get; set; }

        /// <summary>
        /// Falls back to the application-wide context when no AppContext was given.
        /// </summary>
        private KAppContext EffectiveContext => AppContext ?? KApp.Context;

        /// <summary>The names of the units shown, each with the names of its parents before it.</summary>
        public string[] UnitPaths => Walk(_rootNode).Where(n => n != _rootNode).Select(n => n.FullPath).ToArray();

        /// <summary>
        /// Depth-first pre-order walk: a node comes before its children, and a null node yields
        /// nothing.
        /// </summary>
        private static IEnumerable<TreeNode> Walk(TreeNode node)
        {
            if (node == null)
                yield break;
            yield return node;
            foreach (TreeNode child in node.Nodes)
                foreach (var inner in Walk(child))
                    yield return inner;
        }

        /// <summary>
        /// Null when nothing is selected or the root is selected, because the root node has no Guid
        /// Tag.
        /// </summary>
        private Guid? SelectedCode => _treeView.SelectedNode?.Tag as Guid?;

        /// <summary>Rebuilds the tree from the repository and selects the unit with the given code.</summary>
        private void RefreshTree(Guid? selected = null)
        {
            // Units marked deleted are left out. Sorting by name also orders siblings, because
            // each pass adds rows in the order they came.
            var query = new QueryCriteria(EffectiveContext.Metadata.OrgStructs.ObjectName)
                .Select("Code")
                .Select("Name")
                .Select("Parent")
                .Select("IsCurrent")
                .Where("(Deleted IS NULL OR Deleted <> @Deleted)", true)
                .OrderBy("Name");
            QueryResult result = EffectiveContext.Repository.ExecuteQuery(query);
            var rows = new List<(Guid Code, Guid? Parent, string Name, bool IsCurrent)>();
            result.ToBegin();
            while (result.Read())
            {
                // A null Parent makes a top-level unit and a null IsCurrent counts as false.
                rows.Add(((Guid)result["Code"], result["Parent"].IsNull() ? (Guid?)null : (Guid)result["Parent"],
                    result["Name"].ToString(), !result["IsCurrent"].IsNull() && (bool)result["IsCurrent"]));
            }

            _treeView.BeginUpdate();
            _treeView.Nodes.Clear();
            _rootNode = _treeView.Nodes.Add(LocalHelper.GetLocalString("#OrgStruct/ObjectName"));
            var nodes = new Dictionary<Guid, TreeNode>();
            TreeNode selectedNode = null;
            // Rows come by name, so a child may come before its parent: each pass places the rows
            // whose parent is placed. Rows whose parent never comes are left out.
            while (rows.Count > 0)
            {
                var left = new List<(Guid Code, Guid? Parent, string Name, bool IsCurrent)>();
                foreach (var row in rows)
                {
                    TreeNode parent = row.Parent == null ? _rootNode : null;
                    if (parent == null && !nodes.TryGetValue(row.Parent.Value, out parent))
                    {
                        left.Add(row);
                        continue;
                    }
                    var node = parent.Nodes.Add(row.Name);
                    node.Tag = row.Code;
                    if (row.IsCurrent)
                        node.NodeFont = new System.Drawing.Font(_treeView.Font, System.Drawing.FontStyle.Bold);
                    nodes[row.Code] = node;
                    // selected is a nullable Guid, so a call with no selection never matches a row
                    // here.
                    if (row.Code == selected)
                        selectedNode = node;
                }
                // A pass that places nothing means every remaining row has an unplaced parent, so
                // the loop stops. For example, rows child A (parent B) and top-level B: pass one
                // places B and leaves A, and pass two places A.
                if (left.Count == rows.Count)
                    break;
                rows = left;
            }
            _treeView.ExpandAll();
            _treeView.EndUpdate();
            // Falls back to the root when no unit was asked for or the unit was not placed.
            // UpdateButtons is then called directly, so the buttons match the new tree.
            _treeView.SelectedNode = selectedNode ?? _rootNode;
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            TreeNode node = _treeView.SelectedNode;
            // The tree is kept at two levels below the root.
            _addButton.Enabled = node != null && (node == _rootNode || node.Parent == _rootNode);
            _editButton.Enabled = SelectedCode != null;
            // Only leaf units can be deleted; because SelectedCode is non-null only when a node is
            // selected, node is not null when Count is read.
            _deleteButton.Enabled = SelectedCode != null && node.Nodes.Count == 0;
        }

        private void AddUnit()
        {
            // The same enabled check guards the two-level rule when the method is reached without
            // a button click.
            if (!_addButton.Enabled)
                return;
            OrgStructObject unit = EffectiveContext.Repository.CreateOrgStruct();
            // With the root selected, Parent is left as created, which makes a top-level unit.
            if (SelectedCode != null)
                unit.Parent = SelectedCode;
            // The new unit is saved only when the dialog ends with OK, so a cancelled unit never
            // reaches the repository.
            if (EditUnit(unit))
                RefreshTree(unit.Code);
        }

        private void EditUnit()
        {
            // A double-click on the root, or with no selection, does nothing.
            if (SelectedCode == null)
                return;
            // The unit is read again from the repository rather than taken from the tree row.
            OrgStructObject unit = EffectiveContext.Repository.GetOrgStruct(SelectedCode.Value);
            if (EditUnit(unit))
                RefreshTree(unit.Code);
        }

        /// <summary>Edits the unit's name and mark in a dialog and saves it on OK.</summary>
        private bool EditUnit(OrgStructObject unit)
        {
            using (var dialog = new Form
                   {
                       Text = LocalHelper.GetLocalString("#OrgStruct/ObjectName"), StartPosition = FormStartPosition.CenterParent,
                       FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, Width = 380, Height = 160
                   })
            {
                var nameTextBox = new TextBox { Name = "_nameTextBox", Text = unit.Name, Width = 330 };
                var currentCheckBox = new CheckBox { Name = "_currentCheckBox", Text = LocalHelper.GetLocalString("#OrgStruct/IsCurrent"), Checked = unit.IsCurrent, AutoSize = true };
                var okButton = new Button { Name = "_okButton", Text = LocalHelper.GetLocalString("#OK"), DialogResult = DialogResult.OK };
                var cancelButton = new Button { Text = LocalHelper.GetLocalString("#Cancel"), DialogResult = DialogResult.Cancel };
                var fields = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
                fields.Controls.AddRange(new Control[] { new Label { Text = LocalHelper.GetLocalString("#OrgStruct/Name"), AutoSize = true }, nameTextBox, currentCheckBox });
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
                buttons.Controls.AddRange(new Control[] { cancelButton, okButton });
                dialog.Controls.Add(fields);
                dialog.Controls.Add(buttons);
                dialog.AcceptButton = okButton;
                dialog.CancelButton = cancelButton;
                // A blank or whitespace-only name counts as cancel: nothing is changed or saved,
                // and the caller does not refresh.
                if (dialog.ShowDialog(this) != DialogResult.OK || nameTextBox.Text.Trim().Length == 0)
                    return false;
                unit.Name = nameTextBox.Text.Trim();
                unit.IsCurrent = currentCheckBox.Checked;
                EffectiveContext.Repository.SaveChanges(unit);
                return true;
            }
        }

        private void DeleteUnit()
        {
            if (!_deleteButton.Enabled)
                return;
            if (!Abstractions.UiServices.Current.Dialogs.Confirm(LocalHelper.GetLocalString("#OrgStruct/DeleteQuestion"), LocalHelper.GetLocalString("#Delete")))
                return;
            OrgStructObject unit = EffectiveContext.Repository.GetOrgStruct(SelectedCode.Value);
            // Deletion only sets the Deleted mark; the refreshed query then leaves the unit out,
            // and with no code passed the root becomes selected.
            unit.Deleted = true;
            EffectiveContext.Repository.SaveChanges(unit);
            RefreshTree();
        }
    }
}
