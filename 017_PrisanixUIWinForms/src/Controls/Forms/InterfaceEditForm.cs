/*
 * Edits one Interface in place: its name, admin flag, autostart link and three menus shown in a
 * single TreeView under fixed roots for operations (flat items), ribbon (tabs, then groups, then
 * items) and mobile (tabs, then items). Each tree node carries its InterfaceMenuItem in Tag, and
 * every add, delete, move and drag-drop changes the TreeNode collection and the matching
 * ChildObjects list at the same index, so the two must stay aligned. Control handlers write each
 * edit straight into the assigned objects; the form keeps no separate copy. Callers set
 * AppContext, call Init to load images and link choices, then assign CurrentInterface. An
 * Application.Idle handler refreshes panel visibility, and the CommandManager enables and runs the
 * toolbar and OK actions.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.Controls.Properties;
using Prisanix.Users;
using Component = System.ComponentModel.Component;
using TreeView = System.Windows.Forms.TreeView;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    using Resources = Prisanix.UI.WinForms.Controls.Properties.Resources;
    public class InterfaceEditForm : BaseForm
    {
        /// <summary>
        /// Read only by Init, which loads every png resource through it.
        /// </summary>
        public KAppContext AppContext { get; set; }

        /// <summary>
        /// Null until CurrentInterface is assigned; the interface-level handlers check for null
        /// because they can fire while the designer and Init set up controls.
        /// </summary>
        private Interface _currentInterface;
        /// <summary>
        /// Choices for the autostart combo box. Its first entry has an empty name and a null Link,
        /// which stands for "no autostart".
        /// </summary>
        private readonly System.Collections.Generic.List<MenuLink> _autoStarts = new System.Collections.Generic.List<MenuLink>();
        /// <summary>
        /// Choices for a menu item's link. Entry 0 has a null Link and stands for a custom link
        /// typed into _ribbonCustomLink; Init appends metadata-driven links after the fixed ones.
        /// </summary>
        private readonly System.Collections.Generic.List<MenuLink> _links = new System.Collections.Generic.List<MenuLink>();
        private readonly System.Collections.Generic.List<ImageItem> _images = new System.Collections.Generic.List<ImageItem>();
        /// <summary>
        /// Roots created by BuildRibbonTree. IsTab, IsGroup and IsMenuItem classify every other
        /// node by its distance from these roots, and none of the roots can be dragged or deleted.
        /// </summary>
        private TreeNode _operationsNode;
        private TreeNode _ribbonNode;
        private TreeNode _mobileNode;
        /// <summary>
        /// Node under the cursor during a drag, painted light gray. DragDrop uses it as the drop
        /// target, and EndTracking restores its color.
        /// </summary>
        private TreeNode _trackingNode;

        private IContainer components;
        private ComboBox _interfaceAutostart;
        private Label label6;
        private Panel _interfacePanel;
        private Panel _menuItemPanel;
        private CheckBox _ribbonLargeButton;
        private Label label5;
        private ComboBox _ribbonImagesList;
        private TextBox _ribbonCustomLink;
        private Label label4;
        private ComboBox _ribbonItemLink;
        private Label label3;
        private Panel _commonMenuPanel;
        private NumericUpDown _ribbonPriority;
        private Label label7;
        private TextBox _ribbonItemName;
        private Label label2;
        private Panel panel1;
        private TreeView _treeView;
        private ToolStrip _ribbonToolBar;
        private ToolStripButton _ribbonAdd;
        private ToolStripButton _ribbonDelete;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton _ribbonUp;
        private ToolStripButton _ribbonDown;
        private CheckBox _interfaceForAdmin;
        private TextBox _interfaceName;
        private Label label1;
        private Button _cancelButton;
        private Button _okButton;
        /// <summary>
        /// Created on components, so it is disposed together with the other designer components.
        /// </summary>
        private Commands.CommandManager _commandManager;

        public InterfaceEditForm()
        {
            InitializeComponent();

            // Placeholder for "no autostart"; the CurrentInterface setter falls back to it when
            // the stored link matches no choice.
            _autoStarts.Add(new MenuLink {Name = string.Empty});

            // The first entry has no Link, so choosing it leaves the item's link unchanged and
            // lets the idle handler enable the custom link box.
            _links.AddRange(new[]
                {
                    new MenuLink {Name = LocalHelper.GetLocalString("#RolesAndInterfaces/CustomLink")},
                    new MenuLink {Link = @"prisanix://UsersList", Name = LocalHelper.GetLocalString("#CommonMenu/UsersList")},
                    new MenuLink {Link = @"prisanix://ModulesManager", Name = LocalHelper.GetLocalString("#CommonMenu/Modules")},
                    new MenuLink {Link = @"prisanix://OptionsAndService", Name = LocalHelper.GetLocalString("#CommonMenu/OptionsAndService")},
                    new MenuLink {Link = @"prisanix://OrgStruct", Name = LocalHelper.GetLocalString("#CommonMenu/OrgStruct")},
                    new MenuLink {Link = @"prisanix://UsersList", Name = LocalHelper.GetLocalString("#CommonMenu/UsersList")},
                    new MenuLink {Link = @"prisanix://RolesAndInterfaces", Name = LocalHelper.GetLocalString("#CommonMenu/RolesAndInterfaces")},
                    new MenuLink {Link = @"prisanix://Constants", Name = LocalHelper.GetLocalString("#CommonMenu/Constants")},
                    new MenuLink {Link = @"prisanix://Dictionaries", Name = LocalHelper.GetLocalString("#CommonMenu/Dictionaries")},
                    new MenuLink {Link = @"prisanix://JournalList", Name = LocalHelper.GetLocalString("#CommonMenu/Journals")},
                    new MenuLink {Link = @"prisanix://ProcessingList", Name = LocalHelper.GetLocalString("#CommonMenu/Processings")},
                    new MenuLink {Link = @"prisanix://ReportList", Name = LocalHelper.GetLocalString("#CommonMenu/Reports")},
                    new MenuLink {Link = @"prisanix://EventLog", Name = LocalHelper.GetLocalString("#CommonMenu/EventsLog")}
                }
            );

            // Application.Idle is static; without unsubscribing on dispose, the application would
            // keep the form alive and keep calling into disposed controls.
            Disposed += (sender, args) => Application.Idle -= ApplicationOnIdle;
            Application.Idle += ApplicationOnIdle;

            _interfaceName.TextChanged += (sender, args) =>
                {
                    if (_currentInterface != null) _currentInterface.Name = _interfaceName.Text;
                };

            _interfaceForAdmin.CheckedChanged += (sender, args) =>
                {
                    if (_currentInterface != null) _currentInterface.ForAdmin = _interfaceForAdmin.Checked;
                };


            // The empty entry has a null Link, so choosing it sets AutoStartLink to null.
            _interfaceAutostart.SelectedIndexChanged += (sender, args) =>
                {
                    if (_currentInterface == null) return;
                    var link = _interfaceAutostart.SelectedItem as MenuLink;
                    _currentInterface.AutoStartLink = link?.Link;
                };

            _treeView.AfterSelect += TreeViewOnAfterSelect;

            _ribbonItemName.TextChanged += (sender, args) =>
                {
                    var menuItem = SelectedNode?.Tag as InterfaceMenuItem;
                    if (menuItem == null) return;

                    // The node shows the localized text while the item stores the raw text, which
                    // can be a localization key.
                    SelectedNode.Text = _ribbonItemName.Text.LocalizeText();
                    menuItem.Name = _ribbonItemName.Text;
                };

            _ribbonPriority.ValueChanged += (sender, args) =>
                {
                    var menuItem = SelectedNode?.Tag as InterfaceMenuItem;
                    if (menuItem == null) return;

                    // The NumericUpDown range is -10000 to 10000, so the decimal always converts
                    // to an int.
                    menuItem.Priority = Convert.ToInt32(_ribbonPriority.Value);
                };

            _ribbonItemLink.SelectedIndexChanged += (sender, args) =>
                {
                    var menuItem = SelectedNode?.Tag as InterfaceMenuItem;
                    if (menuItem == null) return;

                    var link = _ribbonItemLink.SelectedItem as MenuLink;
                    // The custom entry has a null Link, so choosing it keeps both the item's link
                    // and the text box content for the user to edit. Setting the text box here
                    // also fires its TextChanged handler, which writes the same value again.
                    if (link?.Link != null)
                    {
                        menuItem.Link = link.Link;
                        _ribbonCustomLink.Text = link.Link;
                    }
                };

            _ribbonCustomLink.TextChanged += (sender, args) =>
                {
                    var menuItem = SelectedNode?.Tag as InterfaceMenuItem;
                    if (menuItem == null) return;

                    menuItem.Link = _ribbonCustomLink.Text;
                };

            // Uses TextChanged instead of the selection, so a typed image name that matches no
            // resource is still stored. With DisplayMember "Name", choosing a list entry puts its
            // resource name in the text.
            _ribbonImagesList.TextChanged += (sender, args) =>
                {
                    var menuItem = SelectedNode?.Tag as InterfaceMenuItem;
                    if (menuItem == null) return;

                    menuItem.Image = _ribbonImagesList.Text;
                };

            _ribbonLargeButton.CheckedChanged += (sender, args) =>
                {
                    var menuItem = SelectedNode?.Tag as InterfaceMenuItem;
                    if (menuItem == null) return;

                    menuItem.IsLargeButton = _ribbonLargeButton.Checked;
                };

            _treeView.ItemDrag += (sender, args) =>
                {
                    if (args.Item != _operationsNode && args.Item != _ribbonNode
                        && args.Item != _mobileNode)
                        DoDragDrop(args.Item, DragDropEffects.Move);
                };

            _treeView.DragEnter += (sender, args) => { args.Effect = DragDropEffects.Move; };

            _treeView.DragOver += (sender, args) =>
                {
                    // Drag coordinates are in screen space and must be converted to client space
                    // for GetNodeAt.
                    var node = _treeView.GetNodeAt(_treeView.PointToClient(new Point(args.X, args.Y)));
                    var draggingNode = (TreeNode) args.Data.GetData(typeof (TreeNode));

                    // Refuses targets where no drop is valid. For example, a menu item dragged
                    // over a tab is refused, over a group it is allowed (it becomes the first
                    // child), and over another item it is allowed (it takes that item's place).
                    // Tabs may only land on tabs or the ribbon root, and groups only on groups,
                    // tabs or the mobile root.
                    if (IsTab(node) && IsMenuItem(draggingNode)
                        || node == draggingNode
                        || IsTab(draggingNode) && IsMenuItem(node)
                        || IsTab(draggingNode) && IsGroup(node)
                        || IsTab(draggingNode) && node == _operationsNode
                        || IsTab(draggingNode) && node == _mobileNode
                        || IsGroup(draggingNode) && node == _operationsNode
                        || IsGroup(draggingNode) && node == _ribbonNode
                        || IsGroup(draggingNode) && IsMenuItem(node)
                        || IsMenuItem(draggingNode) && node == _ribbonNode
                        || IsMenuItem(draggingNode) && node == _mobileNode
                        )
                    {
                        args.Effect = DragDropEffects.None;
                    }
                    else
                    {
                        args.Effect = DragDropEffects.Move;
                    }

                    // Only repaints when the hover moves to a different node; leaving the tree
                    // area (null node) keeps the last highlight.
                    if (node == null || node == _trackingNode) return;
                    EndTracking();

                    _trackingNode = node;

                    _trackingNode.BackColor = Color.LightGray;
                };

            _treeView.DragDrop += (sender, args) =>
                {
                    var draggingNode = (TreeNode) args.Data.GetData(typeof (TreeNode));

                    // Same-kind drop reorders: the dragged node moves into the target's parent at
                    // the target's index. For example, dropping an item onto the third item of
                    // another group removes it from its old group and inserts it at index 2,
                    // pushing the target down one place.
                    if (IsMenuItem(_trackingNode) && IsMenuItem(draggingNode)
                        || IsTab(_trackingNode) && IsTab(draggingNode)
                        || IsGroup(_trackingNode) && IsGroup(draggingNode)
                        )
                    {
                        var index = _trackingNode.Parent.Nodes.IndexOf(_trackingNode);
                        var oldParent = draggingNode.Parent;
                        var newParent = _trackingNode.Parent;
                        // Removal from the tree comes first; DetachFromParent removes the model
                        // item by reference, so that order does not affect the model.
                        draggingNode.Parent.Nodes.Remove(draggingNode);

                        var item = draggingNode.Tag as InterfaceMenuItem;
                        DetachFromParent(oldParent, item);
                        AttachToParent(newParent, item, index);
                        _trackingNode.Parent.Nodes.Insert(index, draggingNode);
                    }
                    else if ((IsGroup(_trackingNode) || _trackingNode == _operationsNode) && IsMenuItem(draggingNode)
                             || IsTab(draggingNode) && _trackingNode == _ribbonNode
                             || IsGroup(draggingNode) && IsTab(_trackingNode)
                             || IsGroup(draggingNode) && _trackingNode == _mobileNode
                        )
                    {
                        var oldParent = draggingNode.Parent;
                        var newParent = _trackingNode;
                        draggingNode.Parent.Nodes.Remove(draggingNode);

                        var item = draggingNode.Tag as InterfaceMenuItem;
                        DetachFromParent(oldParent, item);
                        AttachToParent(newParent, item, 0);
                        _trackingNode.Nodes.Insert(0, draggingNode);
                    }
                    // Runs whether or not the drop was accepted, so the highlight never outlives
                    // the drag.
                    EndTracking();
                };

            // Each command is built from a bool-returning method, an action method and a toolbar
            // item or button; the bool methods below test whether the action applies to the
            // current selection.
            _commandManager.Commands.Add(new Command
                (
                    AddRibbonItemUpdate,
                    AddRibbonItem,
                    _ribbonAdd
                )
            );
            _commandManager.Commands.Add(new Command
                (
                    DeleteRibbonItemUpdate,
                    DeleteRibbonItem,
                    _ribbonDelete
                )
            );
            _commandManager.Commands.Add(new Command
                (
                    RibbonUpUpdate,
                    RibbonUp,
                    _ribbonUp
                )
            );
            _commandManager.Commands.Add(new Command
                (
                    RibbonDownUpdate,
                    RibbonDown,
                    _ribbonDown
                )
            );
            _commandManager.Commands.Add(new Command
                (
                    OkUpdate,
                    Ok,
                    _okButton
                )
            );
        }

        /// <summary>
        /// Restores the tree's own back color and clears the tracked node; safe to call repeatedly.
        /// </summary>
        private void EndTracking()
        {
            if (_trackingNode == null) return;
            _trackingNode.BackColor = _treeView.BackColor;
            _trackingNode = null;
        }

        /// <summary>
        /// Owner-draws one image list entry as a 32x32 icon at left+2, top+4, with the name at
        /// left+38. The 40-pixel item height set in Init leaves a 4-pixel margin above and below
        /// the icon.
        /// </summary>
        private void RibbonImagesListOnDrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();

            // Index is negative when there is no item to draw, for example in the edit area with
            // nothing selected.
            if (e.Index < 0) return;

            var item = _ribbonImagesList.Items[e.Index] as ImageItem;
            if (item?.Image != null)
            {
                e.Graphics.DrawImage(item.Image, e.Bounds.Left + 2, e.Bounds.Top + 4, 32, 32);
            }

            // Falls back to the item's ToString when the entry is not an ImageItem.
            var name = item?.Name ?? _ribbonImagesList.Items[e.Index]?.ToString() ?? string.Empty;

            using (var b = new SolidBrush(e.ForeColor))
            {
                e.Graphics.DrawString(name, e.Font, b, e.Bounds.Left + 38, e.Bounds.Top + 12);
            }
        }

        /// <summary>
        /// Needs AppContext and KApp.Context metadata. It loads every png resource, switches the
        /// image box to owner drawing, and appends the metadata links before binding the combo
        /// boxes.
        /// </summary>
        public void Init()
        {
            foreach (var name in AppContext.Resources.GetAllResourceNames("*.png"))
            {
                _images.Add(new ImageItem
                    {
                        Name = name,
                        Image = Image.FromStream(AppContext.Resources.GetResourceAsStream(name))
                    }
                );
            }

            _ribbonImagesList.DrawMode = DrawMode.OwnerDrawFixed;
            _ribbonImagesList.ItemHeight = 40;
            _ribbonImagesList.DisplayMember = "Name";
            _ribbonImagesList.DataSource = _images;

            _ribbonImagesList.DrawItem += RibbonImagesListOnDrawItem;

            var dictionaryLinks = KApp.Context.Metadata.Dictionaries
                .Where(m => m.OwnerDictionary == null)
                .OrderBy(m => (m.LocalName ?? m.ObjectName).LocalizeText())
                .Select(m => new MenuLink
                    {
                        Name = LocalHelper.GetLocalString("#Dictionary")
                               + "." + (m.LocalName ?? m.ObjectName).LocalizeText(),
                        Link = "prisanix://dictionary/" + m.ObjectName + "/list"
                    }
                );
            // The query is deferred, so each AddRange enumerates it again and the two lists
            // receive separate MenuLink objects with equal values.
            _links.AddRange(dictionaryLinks);
            _autoStarts.AddRange(dictionaryLinks);

            // Document links open a new document and are offered for menu items only, not as
            // autostarts.
            var documentLinks = KApp.Context.Metadata.Documents
                .OrderBy(m => (m.LocalName ?? m.ObjectName).LocalizeText())
                .Select(m => new MenuLink
                    {
                        Name = LocalHelper.GetLocalString("#Document")
                               + "." + (m.LocalName ?? m.ObjectName).LocalizeText(),
                        Link = "prisanix://document/" + m.ObjectName + "/new"
                    }
                );
            _links.AddRange(documentLinks);

            // Service forms flagged NotForMenu are skipped; ToArray runs the query once, so both
            // lists share the same MenuLink objects.
            var processingLinks = KApp.Context.Metadata.Forms.OfType<ServiceFormMetadata>()
                .Where(f => !f.NotForMenu)
                .OrderBy(f => f.GetFormTitle().LocalizeText())
                .Select(f => new MenuLink
                    {
                        Name = LocalHelper.GetLocalString("#Processing")
                               + "." + f.GetFormTitle().LocalizeText(),
                        Link = "prisanix://service/" + f.Name
                    }
                )
                .ToArray();
            _links.AddRange(processingLinks);
            _autoStarts.AddRange(processingLinks);

            var reportLinks = KApp.Context.Metadata.Forms.OfType<ReportFormMetadata>()
                .OrderBy(f => f.GetFormTitle().LocalizeText())
                .Select(f => new MenuLink
                    {
                        Name = LocalHelper.GetLocalString("#Report")
                               + "." + f.GetFormTitle().LocalizeText(),
                        Link = "prisanix://report/" + f.Name
                    }
                );
            _links.AddRange(reportLinks);
            _autoStarts.AddRange(reportLinks);

            var journalLinks = KApp.Context.Metadata.Forms.OfType<JournalFormMetadata>()
                .OrderBy(f => f.GetFormTitle().LocalizeText())
                .Select(f => new MenuLink
                    {
                        Name = LocalHelper.GetLocalString("#Journal")
                               + "." + f.GetFormTitle().LocalizeText(),
                        Link = "prisanix://journal/" + f.Name
                    }
                );
            _links.AddRange(journalLinks);
            _autoStarts.AddRange(journalLinks);


            // Binding comes last because a plain List gives the combo box no change notifications,
            // so entries added later would not show.
            _interfaceAutostart.DisplayMember = "Name";
            _interfaceAutostart.DataSource = _autoStarts;

            _ribbonItemLink.DisplayMember = "Name";
            _ribbonItemLink.DataSource = _links;
        }


        /// <summary>
        /// The setter needs a non-null value, since it reads Name right after rebuilding the tree.
        /// </summary>
        public Interface CurrentInterface
        {
            get { return _currentInterface; }
            set
            {
                // Assigned before the controls are filled, so the handlers fired by the next
                // assignments write the same values back into this interface.
                _currentInterface = value;
                BuildRibbonTree();

                _interfaceName.Text = _currentInterface.Name;
                _interfaceForAdmin.Checked = _currentInterface.ForAdmin;

                // Falls back to the empty entry when the stored link matches no choice, including
                // when it is null.
                _interfaceAutostart.SelectedItem =
                    _autoStarts.FirstOrDefault(l => l.Link == _currentInterface.AutoStartLink)
                    ?? _autoStarts.First();
            }
        }

        /// <summary>
        /// Loads the selected node's item into the editors. The editor handlers fire during these
        /// assignments and write the same values back, because SelectedNode is already the new
        /// node.
        /// </summary>
        private void TreeViewOnAfterSelect(object o, TreeViewEventArgs treeViewEventArgs)
        {
            var tag = treeViewEventArgs.Node.Tag;

            var item = tag as InterfaceMenuItem;
            if (item == null) return;

            _ribbonItemName.Text = item.Name;
            // The item's priority must lie within -10000..10000; NumericUpDown.Value throws
            // ArgumentOutOfRangeException outside that range.
            _ribbonPriority.Value = item.Priority;

            if (IsMenuItem(treeViewEventArgs.Node))
            {
                var link = _links.FirstOrDefault(l => l.Link != null
                                                      && l.Link.Equals(item.Link, StringComparison.OrdinalIgnoreCase)
                                                     )
                           ?? _links.First();

                _ribbonItemLink.SelectedItem = link;
                _ribbonCustomLink.Text = item.Link;

                var imageName = item.Image;
                var image = _images.FirstOrDefault(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));

                // The image box allows free text, so a name with no matching resource is still
                // shown as typed.
                _ribbonImagesList.SelectedItem = image;
                if (image == null)
                {
                    _ribbonImagesList.Text = imageName;
                }

                _ribbonLargeButton.Checked = item.IsLargeButton;
            }
        }

        /// <summary>
        /// Runs whenever the message queue empties, recomputing which editors fit the current
        /// selection.
        /// </summary>
        private void ApplicationOnIdle(object o, EventArgs eventArgs)
        {
            var node = _treeView.SelectedNode;

            // The large-button flag applies only to ribbon menu items, not to operations or mobile
            // items.
            _ribbonLargeButton.Visible =
                IsMenuItem(node) &&
                node?.Parent != _operationsNode &&
                node?.Parent?.Parent != _mobileNode;

            _commonMenuPanel.Visible = node != null && (IsTab(node) || IsGroup(node) || IsMenuItem(node));
            _menuItemPanel.Visible = node != null && IsMenuItem(node);
            // The custom link box is editable only while the custom entry (null Link) is selected.
            _ribbonCustomLink.Enabled = (_ribbonItemLink.SelectedItem as MenuLink)?.Link == null;
        }

        /// <summary>
        /// Rebuilds the tree from _currentInterface: the three roots in fixed order, then each
        /// menu's items. Node text is localized and Tag holds the model object.
        /// </summary>
        private void BuildRibbonTree()
        {
            _treeView.Nodes.Clear();
            _operationsNode = _treeView.Nodes.Add(LocalHelper.GetLocalString("#RolesAndInterfaces/Operations"));
            _ribbonNode = _treeView.Nodes.Add(LocalHelper.GetLocalString("#RolesAndInterfaces/Menu"));
            _mobileNode = _treeView.Nodes.Add(LocalHelper.GetLocalString("#RolesAndInterfaces/Mobile"));

            foreach (var operation in _currentInterface.Operations.Items)
            {
                _operationsNode.Nodes.Add(operation.Name.LocalizeText())
                    .Tag = operation;
            }

            foreach (var tab in _currentInterface.Ribbon.Items)
            {
                var tabNode = _ribbonNode.Nodes.Add(tab.Name.LocalizeText());
                tabNode.Tag = tab;

                foreach (var group in tab.Items)
                {
                    var groupNode = tabNode.Nodes.Add(group.Name.LocalizeText());
                    groupNode.Tag = group;

                    foreach (var menuItem in group.Items)
                    {
                        groupNode.Nodes.Add(menuItem.Name.LocalizeText())
                            .Tag = menuItem;
                    }
                }
            }

            foreach (var tab in _currentInterface.Mobile.Items)
            {
                var tabNode = _mobileNode.Nodes.Add(tab.Name.LocalizeText());
                tabNode.Tag = tab;

                foreach (var menuItem in tab.Items)
                {
                    tabNode.Nodes.Add(menuItem.Name.LocalizeText())
                        .Tag = menuItem;
                }
            }

            _treeView.ExpandAll();
        }

        private TreeNode SelectedNode => _treeView.SelectedNode;

        /// <summary>
        /// Root nodes have a null Parent, so these predicates return false for them and for null.
        /// </summary>
        private bool IsTab(TreeNode node)
        {
            return node?.Parent == _ribbonNode;
        }

        /// <summary>
        /// Mobile tabs are classed as groups, because they hold menu items directly.
        /// </summary>
        private bool IsGroup(TreeNode node)
        {
            return node?.Parent?.Parent == _ribbonNode
                || node?.Parent == _mobileNode;
        }

        /// <summary>
        /// Depth decides: an item sits one level below operations, three below ribbon, or two below
        /// mobile.
        /// </summary>
        private bool IsMenuItem(TreeNode node)
        {
            return node?.Parent == _operationsNode
                   || node?.Parent?.Parent?.Parent == _ribbonNode
                   || node?.Parent?.Parent == _mobileNode;
        }

        /// <summary>
        /// Maps a root node to the model menu it shows; any other node gives null, and callers then
        /// use the node's Tag item instead.
        /// </summary>
        private InterfaceMenu MenuForRoot(TreeNode node)
        {
            if (node == _operationsNode) return _currentInterface.Operations;
            if (node == _ribbonNode) return _currentInterface.Ribbon;
            if (node == _mobileNode) return _currentInterface.Mobile;
            return null;
        }

        /// <summary>
        /// Removes by reference from the root menu, or else from the parent node's Tag item; a
        /// parent with neither is ignored.
        /// </summary>
        private void DetachFromParent(TreeNode parent, InterfaceMenuItem item)
        {
            var p = MenuForRoot(parent);
            if (p != null)
            {
                p.ChildObjects.Remove(item);
                return;
            }

            var pi = parent?.Tag as InterfaceMenuItem;
            pi?.ChildObjects.Remove(item);
        }

        /// <summary>
        /// Same lookup as DetachFromParent, inserting at the given index to mirror the tree
        /// insertion.
        /// </summary>
        private void AttachToParent(TreeNode parent, InterfaceMenuItem item, int index)
        {
            var p = MenuForRoot(parent);
            if (p != null)
            {
                p.ChildObjects.Insert(index, item);
                return;
            }

            var pi = parent?.Tag as InterfaceMenuItem;
            pi?.ChildObjects.Insert(index, item);
        }

        /// <summary>
        /// Lifted comparison: a null position (no selection, or a root) gives false, as does the
        /// first sibling.
        /// </summary>
        private bool RibbonUpUpdate()
        {
            var pos = SelectedNode?.Parent?.Nodes.IndexOf(SelectedNode);
            return pos > 0;
        }

        private void RibbonUp()
        {
            ShiftSelectedNode(-1);
        }

        private bool RibbonDownUpdate()
        {
            var pos = SelectedNode?.Parent?.Nodes.IndexOf(SelectedNode);
            var max = SelectedNode?.Parent?.Nodes.Count - 1;

            // Example: with three siblings, pos 2 and max 2 give false, so the last sibling cannot
            // move down.
            return pos < max && pos != null && max != null;
        }

        private void RibbonDown()
        {
            ShiftSelectedNode(1);
        }

        /// <summary>
        /// Relies on the update methods so that index + to stays in range. The same index is used
        /// in the tree and the model because both hold the siblings in the same order; for example,
        /// index 2 with to = -1 removes at 2 and inserts at 1 in both.
        /// </summary>
        private void ShiftSelectedNode(int to)
        {
            var ribbonTreeNode = SelectedNode;
            var parent = ribbonTreeNode.Parent;

            var index = ribbonTreeNode.Parent.Nodes.IndexOf(ribbonTreeNode);

            ribbonTreeNode.Parent.Nodes.Remove(ribbonTreeNode);
            parent.Nodes.Insert(index + to, ribbonTreeNode);
            // Reselects the node, because removing it from the tree clears the selection;
            // SelectedNode is then read again for its Tag.
            _treeView.SelectedNode = ribbonTreeNode;

            var item = SelectedNode.Tag as InterfaceMenuItem;
            var p = MenuForRoot(parent);
            if (p != null)
            {
                p.ChildObjects.RemoveAt(index);
                p.ChildObjects.Insert(index + to, item);
                return;
            }

            var pi = parent.Tag as InterfaceMenuItem;
            if (pi != null)
            {
                pi.ChildObjects.RemoveAt(index);
                pi.ChildObjects.Insert(index + to, item);
            }
        }

        /// <summary>
        /// Menu items cannot have children; roots, tabs and groups can.
        /// </summary>
        private bool AddRibbonItemUpdate()
        {
            return SelectedNode != null && !IsMenuItem(SelectedNode);
        }

        /// <summary>
        /// Appends a new node and a matching item at the end of both the tree and the model,
        /// keeping indexes aligned.
        /// </summary>
        private void AddRibbonItem()
        {
            if (SelectedNode != null)
            {
                var node = SelectedNode.Nodes.Add(LocalHelper.GetLocalString("#RolesAndInterfaces/New"));
                var item = new InterfaceMenuItem(new System.Collections.Generic.Dictionary<string, object>())
                    {
                        Name = node.Text
                    };
                node.Tag = item;

                if (SelectedNode == _operationsNode)
                {
                    _currentInterface.Operations.ChildObjects.Add(item);
                }
                else if (SelectedNode == _ribbonNode)
                {
                    _currentInterface.Ribbon.ChildObjects.Add(item);
                }
                else if (SelectedNode == _mobileNode)
                {
                    _currentInterface.Mobile.ChildObjects.Add(item);
                }
                else
                {
                    var itemParent = SelectedNode.Tag as InterfaceMenuItem;
                    itemParent?.ChildObjects.Add(item);
                }
                // Selecting the new node loads it into the editors, so it can be renamed right
                // away.
                _treeView.SelectedNode = node;
            }
        }

        /// <summary>
        /// The three roots cannot be deleted.
        /// </summary>
        private bool DeleteRibbonItemUpdate()
        {
            return SelectedNode != null
                   && SelectedNode != _operationsNode
                   && SelectedNode != _ribbonNode
                   && SelectedNode != _mobileNode;
        }

        /// <summary>
        /// Removes the model item by position, relying on the tree and model being aligned.
        /// Deleting a tab or group also takes its whole subtree out of both.
        /// </summary>
        private void DeleteRibbonItem()
        {
            if (SelectedNode != null)
            {
                var currentNode = SelectedNode;
                var parent = currentNode.Parent;
                var index = currentNode.Parent.Nodes.IndexOf(currentNode);
                currentNode.Parent.Nodes.Remove(currentNode);

                var p = MenuForRoot(parent);
                if (p != null)
                {
                    p.ChildObjects.RemoveAt(index);
                    return;
                }

                var pi = parent.Tag as InterfaceMenuItem;
                pi?.ChildObjects.RemoveAt(index);
            }
        }

        /// <summary>
        /// OK is enabled only when an interface is assigned and its Locked flag is false.
        /// </summary>
        private bool OkUpdate()
        {
            return _currentInterface?.Locked == false;
        }

        private void Ok()
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Display text and target for a link choice; a null Link marks the custom entry or "no
        /// autostart".
        /// </summary>
        public class MenuLink
        {
            public string Name { get; set; }
            public string Link { get; set; }
        }

        public class ImageItem
        {
            public string Name { get; set; }
            public Image Image { get; set; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls. The priority range -10000..10000 is set through
        /// decimal bit arrays, where the last element carries the sign. The link and autostart
        /// boxes are drop-down lists, while the image box accepts free text. Both editor panels
        /// start hidden until the idle handler shows them.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            _interfaceAutostart = new ComboBox();
            label6 = new Label();
            _interfacePanel = new Panel();
            _menuItemPanel = new Panel();
            _ribbonLargeButton = new CheckBox();
            label5 = new Label();
            _ribbonImagesList = new ComboBox();
            _ribbonCustomLink = new TextBox();
            label4 = new Label();
            _ribbonItemLink = new ComboBox();
            label3 = new Label();
            _commonMenuPanel = new Panel();
            _ribbonPriority = new NumericUpDown();
            label7 = new Label();
            _ribbonItemName = new TextBox();
            label2 = new Label();
            panel1 = new Panel();
            _treeView = new TreeView();
            _ribbonToolBar = new ToolStrip();
            _ribbonAdd = new ToolStripButton();
            _ribbonDelete = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            _ribbonUp = new ToolStripButton();
            _ribbonDown = new ToolStripButton();
            _interfaceForAdmin = new CheckBox();
            _interfaceName = new TextBox();
            label1 = new Label();
            _cancelButton = new Button();
            _okButton = new Button();
            _commandManager = new Commands.CommandManager(components);
            ContainerPanel.SuspendLayout();
            _interfacePanel.SuspendLayout();
            _menuItemPanel.SuspendLayout();
            _commonMenuPanel.SuspendLayout();
            ((ISupportInitialize) _ribbonPriority).BeginInit();
            panel1.SuspendLayout();
            _ribbonToolBar.SuspendLayout();
            SuspendLayout();
            // 
            // ContainerPanel
            // 
            ContainerPanel.Controls.Add(_cancelButton);
            ContainerPanel.Controls.Add(_okButton);
            ContainerPanel.Controls.Add(_interfaceAutostart);
            ContainerPanel.Controls.Add(label6);
            ContainerPanel.Controls.Add(_interfacePanel);
            ContainerPanel.Controls.Add(panel1);
            ContainerPanel.Controls.Add(_interfaceForAdmin);
            ContainerPanel.Controls.Add(_interfaceName);
            ContainerPanel.Controls.Add(label1);
            ContainerPanel.Size = new Size(724, 456);
            // 
            // _interfaceAutostart
            // 
            _interfaceAutostart.DropDownStyle = ComboBoxStyle.DropDownList;
            _interfaceAutostart.FormattingEnabled = true;
            _interfaceAutostart.Location = new Point(147, 84);
            _interfaceAutostart.Name = "_interfaceAutostart";
            _interfaceAutostart.Size = new Size(183, 21);
            _interfaceAutostart.TabIndex = 19;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(9, 87);
            label6.Name = "label6";
            label6.Size = new Size(179, 13);
            label6.TabIndex = 18;
            label6.Text = "#RolesAndInterfaces/AutoStartForm";
            // 
            // _interfacePanel
            // 
            _interfacePanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _interfacePanel.Controls.Add(_menuItemPanel);
            _interfacePanel.Controls.Add(_commonMenuPanel);
            _interfacePanel.Location = new Point(336, 117);
            _interfacePanel.Name = "_interfacePanel";
            _interfacePanel.Size = new Size(376, 330);
            _interfacePanel.TabIndex = 17;
            // 
            // _menuItemPanel
            // 
            _menuItemPanel.Controls.Add(_ribbonLargeButton);
            _menuItemPanel.Controls.Add(label5);
            _menuItemPanel.Controls.Add(_ribbonImagesList);
            _menuItemPanel.Controls.Add(_ribbonCustomLink);
            _menuItemPanel.Controls.Add(label4);
            _menuItemPanel.Controls.Add(_ribbonItemLink);
            _menuItemPanel.Controls.Add(label3);
            _menuItemPanel.Dock = DockStyle.Top;
            _menuItemPanel.Location = new Point(0, 60);
            _menuItemPanel.Name = "_menuItemPanel";
            _menuItemPanel.Size = new Size(376, 110);
            _menuItemPanel.TabIndex = 1;
            _menuItemPanel.Visible = false;
            // 
            // _ribbonLargeButton
            // 
            _ribbonLargeButton.AutoSize = true;
            _ribbonLargeButton.Location = new Point(15, 86);
            _ribbonLargeButton.Name = "_ribbonLargeButton";
            _ribbonLargeButton.Size = new Size(189, 17);
            _ribbonLargeButton.TabIndex = 14;
            _ribbonLargeButton.Text = "#RolesAndInterfaces/LargeButton";
            _ribbonLargeButton.UseVisualStyleBackColor = true;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(12, 62);
            label5.Name = "label5";
            label5.Size = new Size(141, 13);
            label5.TabIndex = 13;
            label5.Text = "#RolesAndInterfaces/Image";
            // 
            // _ribbonImagesList
            // 
            _ribbonImagesList.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _ribbonImagesList.FormattingEnabled = true;
            _ribbonImagesList.Location = new Point(144, 59);
            _ribbonImagesList.Name = "_ribbonImagesList";
            _ribbonImagesList.Size = new Size(220, 21);
            _ribbonImagesList.TabIndex = 12;
            // 
            // _ribbonCustomLink
            // 
            _ribbonCustomLink.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _ribbonCustomLink.Location = new Point(144, 33);
            _ribbonCustomLink.Name = "_ribbonCustomLink";
            _ribbonCustomLink.Size = new Size(220, 20);
            _ribbonCustomLink.TabIndex = 11;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(12, 36);
            label4.Name = "label4";
            label4.Size = new Size(167, 13);
            label4.TabIndex = 10;
            label4.Text = "#RolesAndInterfaces/CustomLink";
            // 
            // _ribbonItemLink
            // 
            _ribbonItemLink.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _ribbonItemLink.DropDownStyle = ComboBoxStyle.DropDownList;
            _ribbonItemLink.FormattingEnabled = true;
            _ribbonItemLink.Location = new Point(144, 6);
            _ribbonItemLink.Name = "_ribbonItemLink";
            _ribbonItemLink.Size = new Size(220, 21);
            _ribbonItemLink.TabIndex = 9;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(12, 9);
            label3.Name = "label3";
            label3.Size = new Size(132, 13);
            label3.TabIndex = 8;
            label3.Text = "#RolesAndInterfaces/Link";
            // 
            // _commonMenuPanel
            // 
            _commonMenuPanel.Controls.Add(_ribbonPriority);
            _commonMenuPanel.Controls.Add(label7);
            _commonMenuPanel.Controls.Add(_ribbonItemName);
            _commonMenuPanel.Controls.Add(label2);
            _commonMenuPanel.Dock = DockStyle.Top;
            _commonMenuPanel.Location = new Point(0, 0);
            _commonMenuPanel.Name = "_commonMenuPanel";
            _commonMenuPanel.Size = new Size(376, 60);
            _commonMenuPanel.TabIndex = 0;
            _commonMenuPanel.Visible = false;
            // 
            // _ribbonPriority
            // 
            _ribbonPriority.Location = new Point(144, 38);
            _ribbonPriority.Maximum = new decimal(new[]
                {
                    10000,
                    0,
                    0,
                    0
                }
            );
            _ribbonPriority.Minimum = new decimal(new[]
                {
                    10000,
                    0,
                    0,
                    -2147483648
                }
            );
            _ribbonPriority.Name = "_ribbonPriority";
            _ribbonPriority.Size = new Size(120, 20);
            _ribbonPriority.TabIndex = 11;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new Point(12, 40);
            label7.Name = "label7";
            label7.Size = new Size(143, 13);
            label7.TabIndex = 10;
            label7.Text = "#RolesAndInterfaces/Priority";
            // 
            // _ribbonItemName
            // 
            _ribbonItemName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _ribbonItemName.Location = new Point(144, 11);
            _ribbonItemName.Name = "_ribbonItemName";
            _ribbonItemName.Size = new Size(220, 20);
            _ribbonItemName.TabIndex = 9;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(12, 14);
            label2.Name = "label2";
            label2.Size = new Size(42, 13);
            label2.TabIndex = 8;
            label2.Text = "#Name";
            // 
            // panel1
            // 
            panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            panel1.Controls.Add(_treeView);
            panel1.Controls.Add(_ribbonToolBar);
            panel1.Location = new Point(12, 117);
            panel1.Name = "panel1";
            panel1.Size = new Size(318, 330);
            panel1.TabIndex = 16;
            // 
            // _treeView
            // 
            _treeView.AllowDrop = true;
            _treeView.Dock = DockStyle.Fill;
            _treeView.HideSelection = false;
            _treeView.Location = new Point(0, 25);
            _treeView.Name = "_treeView";
            _treeView.Size = new Size(318, 305);
            _treeView.TabIndex = 0;
            // 
            // _ribbonToolBar
            // 
            _ribbonToolBar.GripStyle = ToolStripGripStyle.Hidden;
            _ribbonToolBar.Items.AddRange(new ToolStripItem[]
                {
                    _ribbonAdd,
                    _ribbonDelete,
                    toolStripSeparator1,
                    _ribbonUp,
                    _ribbonDown
                }
            );
            _ribbonToolBar.Location = new Point(0, 0);
            _ribbonToolBar.Name = "_ribbonToolBar";
            _ribbonToolBar.RenderMode = ToolStripRenderMode.System;
            _ribbonToolBar.Size = new Size(318, 25);
            _ribbonToolBar.TabIndex = 4;
            // 
            // _ribbonAdd
            // 
            _ribbonAdd.Image = Resources.add;
            _ribbonAdd.ImageTransparentColor = Color.Magenta;
            _ribbonAdd.Name = "_ribbonAdd";
            _ribbonAdd.Size = new Size(56, 22);
            _ribbonAdd.Text = "#Add";
            // 
            // _ribbonDelete
            // 
            _ribbonDelete.Image = Resources.delete;
            _ribbonDelete.ImageTransparentColor = Color.Magenta;
            _ribbonDelete.Name = "_ribbonDelete";
            _ribbonDelete.Size = new Size(67, 22);
            _ribbonDelete.Text = "#Delete";
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(6, 25);
            // 
            // _ribbonUp
            // 
            _ribbonUp.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _ribbonUp.Image = Resources.arrow_up;
            _ribbonUp.ImageTransparentColor = Color.Magenta;
            _ribbonUp.Name = "_ribbonUp";
            _ribbonUp.Size = new Size(23, 22);
            _ribbonUp.Text = "#Up";
            // 
            // _ribbonDown
            // 
            _ribbonDown.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _ribbonDown.Image = Resources.arrow_down;
            _ribbonDown.ImageTransparentColor = Color.Magenta;
            _ribbonDown.Name = "_ribbonDown";
            _ribbonDown.Size = new Size(23, 22);
            _ribbonDown.Text = "#Down";
            // 
            // _interfaceForAdmin
            // 
            _interfaceForAdmin.AutoSize = true;
            _interfaceForAdmin.Location = new Point(340, 86);
            _interfaceForAdmin.Name = "_interfaceForAdmin";
            _interfaceForAdmin.Size = new Size(175, 17);
            _interfaceForAdmin.TabIndex = 15;
            _interfaceForAdmin.Text = "#RolesAndInterfaces/ForAdmin";
            _interfaceForAdmin.UseVisualStyleBackColor = true;
            // 
            // _interfaceName
            // 
            _interfaceName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _interfaceName.Location = new Point(147, 58);
            _interfaceName.Name = "_interfaceName";
            _interfaceName.Size = new Size(553, 20);
            _interfaceName.TabIndex = 14;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(9, 61);
            label1.Name = "label1";
            label1.Size = new Size(42, 13);
            label1.TabIndex = 13;
            label1.Text = "#Name";
            // 
            // _cancelButton
            // 
            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Location = new Point(125, 12);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new Size(75, 30);
            _cancelButton.TabIndex = 23;
            _cancelButton.Text = "#Cancel";
            _cancelButton.UseVisualStyleBackColor = true;
            // 
            // _okButton
            // 
            _okButton.Location = new Point(12, 12);
            _okButton.Name = "_okButton";
            _okButton.Size = new Size(100, 30);
            _okButton.TabIndex = 22;
            _okButton.Text = "#Ok";
            _okButton.UseVisualStyleBackColor = true;
            // 
            // InterfaceEditForm
            // 
            AcceptButton = _okButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = _cancelButton;
            ClientSize = new Size(724, 459);
            MinimumSize = new Size(640, 340);
            Name = "InterfaceEditForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "#RolesAndInterfaces/Interface";
            ContainerPanel.ResumeLayout(false);
            ContainerPanel.PerformLayout();
            _interfacePanel.ResumeLayout(false);
            _menuItemPanel.ResumeLayout(false);
            _menuItemPanel.PerformLayout();
            _commonMenuPanel.ResumeLayout(false);
            _commonMenuPanel.PerformLayout();
            ((ISupportInitialize) _ribbonPriority).EndInit();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            _ribbonToolBar.ResumeLayout(false);
            _ribbonToolBar.PerformLayout();
            ResumeLayout(false);
        }
    }
}
