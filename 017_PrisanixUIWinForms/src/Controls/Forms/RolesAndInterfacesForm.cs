/*
 * A WinForms dialog with two tabs, one for interfaces and one for roles, where the user can add,
 * edit, copy, delete, export and import them. OnLoad builds each list from the built-in
 * `AppContext.Users` definitions and replaces entries with stored repository configs that have the
 * same Code, then binds each list to its grid. Toolbar buttons go through `CommandManager`
 * commands, each made of an enable predicate and an action. Edits always work on a deep clone,
 * which an edit dialog returns and which is written back to the list and the repository.
 * `AppContext` must be set before the form loads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Prisanix.Core;
using Prisanix.UI.Abstractions;

using System.Xml;

using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.Controls.Properties;
using Prisanix.UI.WinForms.GridView;
using Prisanix.Users;

using System.IO;
using Prisanix.UI.WinForms.Controls.Commands;
namespace Prisanix.UI.WinForms.Controls.Forms
{
	public class RolesAndInterfacesForm : BaseForm
	{
		/// <summary>
		/// Must be assigned before `OnLoad` runs, because loading and every save go through its
		/// `Users` and `Repository`.
		/// </summary>
		public KAppContext AppContext { get; set; }

		private IContainer components;
		private TabControl _tabControl;
		private TabPage _interfacesPage;
		private TabPage _rolesPage;
		private GridView.GridView _rolesGridView;
		private ToolStrip _interfacesToolBar;
		private GridView.GridView _interfacesGrid;
		private ToolStripButton _addInterfaceButton;
		private ToolStripButton _copyInterfaceButton;
		private ToolStripSeparator toolStripSeparator2;
		private ToolStripButton _deleteInterfaceButton;
		private CommandManager _commandManager;
		private ToolStripButton _editInterfaceButton;
		private ToolStripButton _saveToFileInterfaceButton;
		private ToolStripSeparator toolStripSeparator1;
		private ToolStripButton _loadFromFileInterfaceButton;
		private ToolStrip _rolesToolBar;
		private ToolStripButton _addRoleButton;
		private ToolStripButton _editRoleButton;
		private ToolStripButton _copyRoleButton;
		private ToolStripSeparator toolStripSeparator3;
		private ToolStripButton _deleteRoleButton;
		private ToolStripSeparator toolStripSeparator4;
		private ToolStripButton _saveRoleToFileButton;
		private ToolStripButton _loadRoleFromFileButton;

		/// <summary>
		/// These lists back the grids as their `DataSource`, so a grid's `SelectedRow` is used
		/// directly as an index into them. `OnLoad` replaces both lists.
		/// </summary>
		private List<Interface> _interfaces = new List<Interface>();
		private List<Role> _roles = new List<Role>();

		public RolesAndInterfacesForm()
		{
			InitializeComponent();

			// Keeps the designer tab width but scales the tab height of 25 through
			// `DpiHelper.TranslateHeight`.
			_tabControl.ItemSize = new Size(_tabControl.ItemSize.Width, DpiHelper.TranslateHeight(25));

			// Interfaces and roles

			CheckBoxColumn locked = new CheckBoxColumn() { FieldName = "Locked", ReadOnly = true, Width = 50, TrueImage = "Locked" };
			_interfacesGrid.Columns.Add(locked);

			_interfacesGrid.Columns.Add(new CheckBoxColumn()
			{
				FieldName = "ForAdmin",
				ReadOnly = true,
				Width = 130,
				HeaderText = LocalHelper.GetLocalString("#RolesAndInterfaces/ForAdmin"),
			});

			_interfacesGrid.Columns.Add(new TextColumn()
			{
				FieldName = "Name",
				ReadOnly = true,
				HeaderText = LocalHelper.GetLocalString("#Name"),
			});

			// Double-clicking passes a deep clone to the editor, so cancelling the dialog leaves
			// the listed object unchanged.
			_interfacesGrid.MouseDoubleClick += (sender, args) =>
			{
				if (CurrentInterface == null)
					return;

				OpenInterfaceEditForm((Interface)CurrentInterface.DeepClone());
			};

			locked = new CheckBoxColumn() { FieldName = "Locked", ReadOnly = true, Width = 50, TrueImage = "Locked" };
			_rolesGridView.Columns.Add(locked);

			_rolesGridView.Columns.Add(new TextColumn()
			{
				FieldName = "Name",
				ReadOnly = true,
				HeaderText = LocalHelper.GetLocalString("#Name"),
			});

			_rolesGridView.MouseDoubleClick += (sender, args) =>
			{
				if (CurrentRole == null)
					return;

				OpenRoleEditForm((Role)CurrentRole.DeepClone());
			};

			// Each command joins an enable predicate to an action and the button it drives. Save
			// and load use the copy predicate, so both are enabled only while a row is selected.
			_commandManager.Commands.Add(new Command(UpdateAddInterfaceCommand, ExecuteAddInterfaceCommand, new System.ComponentModel.Component[] { _addInterfaceButton }));
			_commandManager.Commands.Add(new Command(UpdateEditInterfaceCommand, ExecuteEditInterfaceCommand, new System.ComponentModel.Component[] { _editInterfaceButton }));
			_commandManager.Commands.Add(new Command(UpdateCopyInterfaceCommand, ExecuteCopyInterfaceCommand, new System.ComponentModel.Component[] { _copyInterfaceButton }));
			_commandManager.Commands.Add(new Command(UpdateDeleteInterfaceCommand, ExecuteDeleteInterfaceCommand, new System.ComponentModel.Component[] { _deleteInterfaceButton }));
			_commandManager.Commands.Add(new Command(UpdateCopyInterfaceCommand, SaveInterfaceToFile, new System.ComponentModel.Component[] { _saveToFileInterfaceButton }));
			_commandManager.Commands.Add(new Command(UpdateCopyInterfaceCommand, LoadInterfaceFromFile, new System.ComponentModel.Component[] { _loadFromFileInterfaceButton }));

			_commandManager.Commands.Add(new Command(UpdateAddRoleCommand, ExecuteAddRoleCommand, new System.ComponentModel.Component[] { _addRoleButton }));
			_commandManager.Commands.Add(new Command(UpdateEditRoleCommand, ExecuteEditRoleCommand, new System.ComponentModel.Component[] { _editRoleButton }));
			_commandManager.Commands.Add(new Command(UpdateCopyRoleCommand, ExecuteCopyRoleCommand, new System.ComponentModel.Component[] { _copyRoleButton }));
			_commandManager.Commands.Add(new Command(UpdateDeleteRoleCommand, ExecuteDeleteRoleCommand, new System.ComponentModel.Component[] { _deleteRoleButton }));
			_commandManager.Commands.Add(new Command(UpdateCopyRoleCommand, SaveRoleToFile, new System.ComponentModel.Component[] { _saveRoleToFileButton }));
			_commandManager.Commands.Add(new Command(UpdateCopyRoleCommand, LoadRoleFromFile, new System.ComponentModel.Component[] { _loadRoleFromFileButton }));
		}

		protected override void OnLoad(EventArgs e)
		{
			// Each built-in interface whose Code matches a stored "int" config is replaced by that
			// config. If several configs match, the last one wins. A stored config whose Code
			// matches no built-in interface is not added to the list.
			_interfaces = AppContext.Users.Interfaces.ToList();

			// Подгружаем пользовательские интерфейсы
			var userInterfaces =
                AppContext.Repository.GetConfigs("int")
                    .Where(i => i is Interface).Select(i => (Interface)i).ToList();


			for (int i = 0; i < _interfaces.Count; i++)
			{
				foreach (var userInterface in userInterfaces)
				{
					if (_interfaces[i].Code == userInterface.Code)
					{
						_interfaces[i] = userInterface;
					}
				}
			}

			_interfacesGrid.DataSource = _interfaces;

			// `Skip(1)` leaves the first entry of `UserRoles` out of the list. The remaining roles
			// get the same Code-matching replacement from the stored "role" configs.
			_roles = AppContext.Users.UserRoles.Skip(1).ToList();
            var userRoles = AppContext.Repository.GetConfigs("role")
				.Where(r => r is Role).Select(r => (Role)r).ToList();

			for (int i = 0; i < _roles.Count; i++)
			{
				foreach (var userRole in userRoles)
				{
					if (_roles[i].Code == userRole.Code)
						_roles[i] = userRole;
				}
			}

			_rolesGridView.DataSource = _roles;

			// The grids are bound before the base load runs.
			base.OnLoad(e);
		}

		private Interface CurrentInterface
		{
			get
			{
				// Returns null when nothing is selected (`SelectedRow` is -1) or when the row
				// index is past the end of the list, for example after a deletion.
				if (_interfacesGrid.SelectedRow < 0 || _interfacesGrid.SelectedRow >= _interfaces.Count)
					return null;

				return _interfaces[_interfacesGrid.SelectedRow];
			}
		}

		private Role CurrentRole
		{
			get
			{
				if (_rolesGridView.SelectedRow < 0 || _rolesGridView.SelectedRow >= _roles.Count)
					return null;

				return _roles[_rolesGridView.SelectedRow];
			}
		}

		/// <summary>
		/// `CurrentInterface?.Locked == false` is false both for a locked interface and when no row
		/// is selected, so only an unlocked selection can be deleted.
		/// </summary>
		private bool UpdateDeleteInterfaceCommand()
		{
			return CurrentInterface?.Locked == false;
		}

		private void ExecuteDeleteInterfaceCommand()
		{
			if (UiServices.Current.Dialogs.Confirm(LocalHelper.GetLocalString("#RolesAndInterfaces/DeleteInterfaceQuestion"), LocalHelper.GetLocalString("#Delete")))
			{
				// The command is enabled only for an unlocked selection, so `forDelete` is
				// non-null here. After the removal, `SaveConfig` is called with a null object for
				// that Code under the "int" kind.
				Interface forDelete = CurrentInterface;

				if (_interfaces.Any(i => i.Code == forDelete.Code))
					_interfaces.Remove(forDelete);

				if (!forDelete.Locked)
					AppContext.Repository.SaveConfig(forDelete.Code, "int", null);

				_interfacesGrid.RefreshStates();
			}
		}

		private bool UpdateCopyInterfaceCommand()
		{
			return CurrentInterface != null;
		}

		private void ExecuteCopyInterfaceCommand()
		{
			// The clone gets `Locked = false` and a fresh GUID Code. `OpenInterfaceEditForm`
			// therefore finds no matching Code and appends the copy as a new row rather than
			// overwriting the source.
			Interface openInterface = (Interface)CurrentInterface.DeepClone();
			openInterface.Locked = false;
			openInterface.Code = Guid.NewGuid().ToString();
			openInterface.Name = LocalHelper.LocalizeText(openInterface.Name);

			foreach (var item in openInterface.Operations.Items)
				item.Name = LocalHelper.LocalizeText(item.Name);

			// Each name is replaced by its `LocalizeText` result at three ribbon levels: ribbon
			// items, their items, and those items' items. Deeper levels are left as they are.
			foreach (var item in openInterface.Ribbon.Items)
			{
				item.Name = LocalHelper.LocalizeText(item.Name);
				foreach (var item1 in item.Items)
				{
					item1.Name = LocalHelper.LocalizeText(item1.Name);
					foreach (var item2 in item1.Items)
					{
						item2.Name = LocalHelper.LocalizeText(item2.Name);
					}
				}
			}

			OpenInterfaceEditForm(openInterface);
		}

		private bool UpdateAddInterfaceCommand()
		{
			return true;
		}

		private void ExecuteAddInterfaceCommand()
		{
			// A new interface gets a GUID Code and a localized default name. It is not added to
			// the list until its editor returns OK.
			OpenInterfaceEditForm(new Interface() { Code = Guid.NewGuid().ToString(), Name = LocalHelper.GetLocalString("#RolesAndInterfaces/New") });
		}

		private bool UpdateEditInterfaceCommand()
		{
			return CurrentInterface != null;
		}

		private void ExecuteEditInterfaceCommand()
		{
			OpenInterfaceEditForm((Interface)CurrentInterface.DeepClone());
		}

		private void OpenInterfaceEditForm(Interface openInterface)
		{
			// `Init` is called before `CurrentInterface` is assigned.
			using (InterfaceEditForm form = new InterfaceEditForm() { AppContext = AppContext })
			{
				form.Init();
				form.CurrentInterface = openInterface;

				// A result is kept only when the object that was passed in is unlocked. For a
				// locked interface the dialog acts as a viewer and its result is dropped.
				if (form.ShowDialog(this) == DialogResult.OK && openInterface.Locked == false)
				{
					// When the Code already exists, the entry at the grid's selected row is
					// replaced, not the entry found by Code. For an edit of row 2,
					// `_interfaces[2]` receives the edited object. A new Code is appended at
					// `Count - 1`, and that row is then selected.
					if (_interfaces.Any(i => i.Code == form.CurrentInterface.Code))
					{
						_interfaces[_interfacesGrid.SelectedRow] = form.CurrentInterface;
					}
					else
					{
						_interfaces.Add(form.CurrentInterface);
						_interfacesGrid.SelectedRow = _interfaces.Count - 1;
					}

					if (!form.CurrentInterface.Locked)
						AppContext.Repository.SaveConfig(form.CurrentInterface.Code, "int", form.CurrentInterface);

					_interfacesGrid.RefreshStates();
				}
			}
		}

		private void LoadInterfaceFromFile()
		{
			using (OpenFileDialog dlg = new OpenFileDialog())
			{
				dlg.Filter = LocalHelper.GetLocalString("#RolesAndInterfaces/Interfaces") + " (*.int)|*.int";

				if (dlg.ShowDialog() == DialogResult.OK)
				{
					using (FileStream stream = File.OpenRead(dlg.FileName))
					{
						foreach (var loadedInterface in ParametrizedObject.LoadFromStream<Interface>(stream))
						{
							// Each interface in the file is matched by Code. A match that is
							// locked is skipped. An unlocked match is removed and the loaded
							// object is appended, so it moves to the end of the grid. Every
							// accepted interface is written to the repository at once.
							var oldInterface = _interfaces.FirstOrDefault(i => i.Code == loadedInterface.Code);
							if (oldInterface?.Locked == true)
								continue;

							if (oldInterface != null)
								_interfaces.Remove(oldInterface);

							_interfaces.Add(loadedInterface);

							AppContext.Repository.SaveConfig(loadedInterface.Code, "int", loadedInterface);
						}

						_interfacesGrid.RefreshStates();
					}
				}
			}
		}

		public void SaveInterfaceToFile()
		{
			using (SaveFileDialog dlg = new SaveFileDialog())
			{
				dlg.Filter = LocalHelper.GetLocalString("#RolesAndInterfaces/Interfaces") + " (*.int)|*.int";
				// The default file name is the selected interface's localized name. The predicate
				// guarantees a selection.
				dlg.FileName = LocalHelper.LocalizeText(CurrentInterface.Name);

				if (dlg.ShowDialog() == DialogResult.OK)
				{
					XmlDocument doc = new XmlDocument();

					doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
					// The file holds an XML declaration and an "Interfaces" root element with the
					// selected interface's tree written beneath it. `LoadInterfaceFromFile` reads
					// this layout back as a sequence.
					doc.AppendChild(doc.CreateElement("Interfaces"));

					ParametrizedObject.WriteTree(CurrentInterface, doc.DocumentElement);

					doc.Save(dlg.FileName);
				}
			}
		}

		private bool UpdateDeleteRoleCommand()
		{
			// Same rule as for interfaces: deletion is possible only for a selected role that is
			// not locked.
			return CurrentRole?.Locked == false;
		}

		private void ExecuteDeleteRoleCommand()
		{
			if (UiServices.Current.Dialogs.Confirm(LocalHelper.GetLocalString("#RolesAndInterfaces/DeleteRoleQuestion"), LocalHelper.GetLocalString("#Delete")))
			{
				Role forDelete = CurrentRole;

				if (_roles.Any(i => i.Code == forDelete.Code))
					_roles.Remove(forDelete);

				// Role Codes are GUIDs, so their string form serves as the repository key under
				// the "role" kind.
				if (!forDelete.Locked)
					AppContext.Repository.SaveConfig(forDelete.Code.ToString(), "role", null);

				_rolesGridView.RefreshStates();
			}
		}

		private bool UpdateCopyRoleCommand()
		{
			return CurrentRole != null;
		}

		private void ExecuteCopyRoleCommand()
		{
			Role openRole = (Role)CurrentRole.DeepClone();

			// Artificial permissions cannot be changed
			foreach (Permission p in openRole.Permissions.ToList())
			{
				if (openRole.IsArtifical(p))
					openRole.RemoveArtifical(p);
			}

			openRole.Locked = false;
			// A new GUID Code makes the edit dialog treat the copy as a new role, which is
			// appended.
			openRole.Code = Guid.NewGuid();
			openRole.Name = LocalHelper.LocalizeText(openRole.Name);

			OpenRoleEditForm(openRole);
		}

		private bool UpdateAddRoleCommand()
		{
			return true;
		}

		private void ExecuteAddRoleCommand()
		{
			OpenRoleEditForm(new Role() { Code = Guid.NewGuid(), Name = LocalHelper.GetLocalString("#RolesAndInterfaces/New") });
		}

		private bool UpdateEditRoleCommand()
		{
			return CurrentRole != null;
		}

		private void ExecuteEditRoleCommand()
		{
			OpenRoleEditForm((Role)CurrentRole.DeepClone());
		}

		private void OpenRoleEditForm(Role openRole)
		{
			using (RoleEditForm form = new RoleEditForm() { AppContext = AppContext })
			{
				form.Init();

				// The role editor receives the same `_interfaces` list instance the grid shows,
				// including any overrides and imports made in this session.
				form.Interfaces = _interfaces;

				form.CurrentRole = openRole;

				// As with interfaces, a locked role's result is ignored. An existing Code replaces
				// the row at `SelectedRow`, and a new Code is appended and selected.
				if (form.ShowDialog(this) == DialogResult.OK && openRole.Locked == false)
				{
					if (_roles.Any(i => i.Code == form.CurrentRole.Code))
					{
						_roles[_rolesGridView.SelectedRow] = form.CurrentRole;
					}
					else
					{
						_roles.Add(form.CurrentRole);
						_rolesGridView.SelectedRow = _roles.Count - 1;
					}

					if (!form.CurrentRole.Locked)
						AppContext.Repository.SaveConfig(form.CurrentRole.Code.ToString(), "role", form.CurrentRole);

					_rolesGridView.RefreshStates();
				}
			}
		}

		private void LoadRoleFromFile()
		{
			using (OpenFileDialog dlg = new OpenFileDialog())
			{
				dlg.Filter = LocalHelper.GetLocalString("#RolesAndInterfaces/Roles") + " (*.role)|*.role";

				if (dlg.ShowDialog() == DialogResult.OK)
				{
					using (FileStream stream = File.OpenRead(dlg.FileName))
					{
						foreach (var loadedRole in ParametrizedObject.LoadFromStream<Role>(stream))
						{
							// Imported roles follow the same rules as interfaces: locked matches
							// are kept, unlocked matches are moved to the end with the loaded
							// version, and each accepted role is saved at once.
							var oldRole = _roles.FirstOrDefault(i => i.Code == loadedRole.Code);
							if (oldRole?.Locked == true)
								continue;

							if (oldRole != null)
								_roles.Remove(oldRole);

							_roles.Add(loadedRole);

							AppContext.Repository.SaveConfig(loadedRole.Code.ToString(), "role", loadedRole);
						}

						_rolesGridView.RefreshStates();
					}
				}
			}
		}

		public void SaveRoleToFile()
		{
			using (SaveFileDialog dlg = new SaveFileDialog())
			{
				dlg.Filter = LocalHelper.GetLocalString("#RolesAndInterfaces/Roles") + " (*.role)|*.role";
				dlg.FileName = LocalHelper.LocalizeText(CurrentRole.Name);

				if (dlg.ShowDialog() == DialogResult.OK)
				{
					XmlDocument doc = new XmlDocument();

					doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
					// The role export uses a "Roles" root element, matching the
					// `LoadFromStream<Role>` read in `LoadRoleFromFile`.
					doc.AppendChild(doc.CreateElement("Roles"));

					ParametrizedObject.WriteTree(CurrentRole, doc.DocumentElement);

					doc.Save(dlg.FileName);
				}
			}
		}

		#region Component Designer generated code

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			// `components` is the container the `CommandManager` is created with in
			// `InitializeComponent`.
			if (disposing && (components != null))
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RolesAndInterfacesForm));
			this._tabControl = new System.Windows.Forms.TabControl();
			this._interfacesPage = new System.Windows.Forms.TabPage();
			this._interfacesGrid = new Prisanix.UI.WinForms.GridView.GridView();
			this._interfacesToolBar = new System.Windows.Forms.ToolStrip();
			this._addInterfaceButton = new System.Windows.Forms.ToolStripButton();
			this._editInterfaceButton = new System.Windows.Forms.ToolStripButton();
			this._copyInterfaceButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this._deleteInterfaceButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this._saveToFileInterfaceButton = new System.Windows.Forms.ToolStripButton();
			this._loadFromFileInterfaceButton = new System.Windows.Forms.ToolStripButton();
			this._rolesPage = new System.Windows.Forms.TabPage();
			this._rolesToolBar = new System.Windows.Forms.ToolStrip();
			this._addRoleButton = new System.Windows.Forms.ToolStripButton();
			this._editRoleButton = new System.Windows.Forms.ToolStripButton();
			this._copyRoleButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this._deleteRoleButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this._saveRoleToFileButton = new System.Windows.Forms.ToolStripButton();
			this._loadRoleFromFileButton = new System.Windows.Forms.ToolStripButton();
			this._rolesGridView = new Prisanix.UI.WinForms.GridView.GridView();
			this._commandManager = new Prisanix.UI.WinForms.Controls.Commands.CommandManager(this.components);
			this.ContainerPanel.SuspendLayout();
			this._tabControl.SuspendLayout();
			this._interfacesPage.SuspendLayout();
			this._interfacesToolBar.SuspendLayout();
			this._rolesPage.SuspendLayout();
			this._rolesToolBar.SuspendLayout();
			this.SuspendLayout();
			// 
			// ContainerPanel
			// 
			this.ContainerPanel.Controls.Add(this._tabControl);
			this.ContainerPanel.Size = new System.Drawing.Size(1139, 489);
			// 
			// _tabControl
			// 
			this._tabControl.Controls.Add(this._interfacesPage);
			this._tabControl.Controls.Add(this._rolesPage);
			this._tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this._tabControl.ItemSize = new System.Drawing.Size(58, 25);
			this._tabControl.Location = new System.Drawing.Point(0, 0);
			this._tabControl.Name = "_tabControl";
			this._tabControl.SelectedIndex = 0;
			this._tabControl.Size = new System.Drawing.Size(1139, 489);
			this._tabControl.TabIndex = 0;
			// 
			// _interfacesPage
			// 
			this._interfacesPage.Controls.Add(this._interfacesGrid);
			this._interfacesPage.Controls.Add(this._interfacesToolBar);
			this._interfacesPage.Location = new System.Drawing.Point(4, 29);
			this._interfacesPage.Name = "_interfacesPage";
			this._interfacesPage.Padding = new System.Windows.Forms.Padding(3);
			this._interfacesPage.Size = new System.Drawing.Size(1131, 456);
			this._interfacesPage.TabIndex = 0;
			this._interfacesPage.Text = "#RolesAndInterfaces/Interfaces";
			this._interfacesPage.UseVisualStyleBackColor = true;
			// 
			// _interfacesGrid
			// 
			this._interfacesGrid.AllowAutoColumns = false;
			this._interfacesGrid.AllowColumnsHide = false;
			this._interfacesGrid.AllowDelete = false;
			this._interfacesGrid.AllowMultiSelect = false;
			this._interfacesGrid.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._interfacesGrid.CustomSort = false;
			this._interfacesGrid.DataSource = null;
			this._interfacesGrid.Dock = System.Windows.Forms.DockStyle.Fill;
			this._interfacesGrid.Location = new System.Drawing.Point(3, 28);
			this._interfacesGrid.Margin = new System.Windows.Forms.Padding(4);
			this._interfacesGrid.Name = "_interfacesGrid";
			this._interfacesGrid.ParamForState = null;
			this._interfacesGrid.ReadOnly = false;
			this._interfacesGrid.SelectedColumn = -1;
			this._interfacesGrid.SelectedRow = -1;
			this._interfacesGrid.SelectedRowItem = null;
			this._interfacesGrid.Selector = null;
			this._interfacesGrid.ShowFooter = false;
			this._interfacesGrid.ShowHeader = true;
			this._interfacesGrid.Size = new System.Drawing.Size(1125, 425);
			this._interfacesGrid.TabIndex = 4;
			// 
			// _interfacesToolBar
			// 
			this._interfacesToolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this._interfacesToolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._addInterfaceButton,
            this._editInterfaceButton,
            this._copyInterfaceButton,
            this.toolStripSeparator2,
            this._deleteInterfaceButton,
            this.toolStripSeparator1,
            this._saveToFileInterfaceButton,
            this._loadFromFileInterfaceButton});
			this._interfacesToolBar.Location = new System.Drawing.Point(3, 3);
			this._interfacesToolBar.Name = "_interfacesToolBar";
			this._interfacesToolBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this._interfacesToolBar.Size = new System.Drawing.Size(1125, 25);
			this._interfacesToolBar.TabIndex = 3;
			// 
			// _addInterfaceButton
			// 
			this._addInterfaceButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.add;
			this._addInterfaceButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._addInterfaceButton.Name = "_addInterfaceButton";
			this._addInterfaceButton.Size = new System.Drawing.Size(56, 22);
			this._addInterfaceButton.Text = "#Add";
			// 
			// _editInterfaceButton
			// 
			this._editInterfaceButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.document_flat_edit;
			this._editInterfaceButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._editInterfaceButton.Name = "_editInterfaceButton";
			this._editInterfaceButton.Size = new System.Drawing.Size(54, 22);
			this._editInterfaceButton.Text = "#Edit";
			// 
			// _copyInterfaceButton
			// 
			this._copyInterfaceButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.documents_flat_two;
			this._copyInterfaceButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._copyInterfaceButton.Name = "_copyInterfaceButton";
			this._copyInterfaceButton.Size = new System.Drawing.Size(62, 22);
			this._copyInterfaceButton.Text = "#Copy";
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
			// 
			// _deleteInterfaceButton
			// 
			this._deleteInterfaceButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.delete;
			this._deleteInterfaceButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._deleteInterfaceButton.Name = "_deleteInterfaceButton";
			this._deleteInterfaceButton.Size = new System.Drawing.Size(67, 22);
			this._deleteInterfaceButton.Text = "#Delete";
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// _saveToFileInterfaceButton
			// 
			this._saveToFileInterfaceButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this._saveToFileInterfaceButton.Image = ((System.Drawing.Image)(resources.GetObject("_saveToFileInterfaceButton.Image")));
			this._saveToFileInterfaceButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._saveToFileInterfaceButton.Name = "_saveToFileInterfaceButton";
			this._saveToFileInterfaceButton.Size = new System.Drawing.Size(178, 22);
			this._saveToFileInterfaceButton.Text = "#RolesAndInterfaces/SaveToFile";
			// 
			// _loadFromFileInterfaceButton
			// 
			this._loadFromFileInterfaceButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this._loadFromFileInterfaceButton.Image = ((System.Drawing.Image)(resources.GetObject("_loadFromFileInterfaceButton.Image")));
			this._loadFromFileInterfaceButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._loadFromFileInterfaceButton.Name = "_loadFromFileInterfaceButton";
			this._loadFromFileInterfaceButton.Size = new System.Drawing.Size(196, 22);
			this._loadFromFileInterfaceButton.Text = "#RolesAndInterfaces/LoadFromFile";
			// 
			// _rolesPage
			// 
			this._rolesPage.Controls.Add(this._rolesGridView);
			this._rolesPage.Controls.Add(this._rolesToolBar);
			this._rolesPage.Location = new System.Drawing.Point(4, 29);
			this._rolesPage.Name = "_rolesPage";
			this._rolesPage.Padding = new System.Windows.Forms.Padding(3);
			this._rolesPage.Size = new System.Drawing.Size(1131, 456);
			this._rolesPage.TabIndex = 1;
			this._rolesPage.Text = "#RolesAndInterfaces/Roles";
			this._rolesPage.UseVisualStyleBackColor = true;
			// 
			// _rolesToolBar
			// 
			this._rolesToolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this._rolesToolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._addRoleButton,
            this._editRoleButton,
            this._copyRoleButton,
            this.toolStripSeparator3,
            this._deleteRoleButton,
            this.toolStripSeparator4,
            this._saveRoleToFileButton,
            this._loadRoleFromFileButton});
			this._rolesToolBar.Location = new System.Drawing.Point(3, 3);
			this._rolesToolBar.Name = "_rolesToolBar";
			this._rolesToolBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this._rolesToolBar.Size = new System.Drawing.Size(1125, 25);
			this._rolesToolBar.TabIndex = 4;
			// 
			// _addRoleButton
			// 
			this._addRoleButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.add;
			this._addRoleButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._addRoleButton.Name = "_addRoleButton";
			this._addRoleButton.Size = new System.Drawing.Size(56, 22);
			this._addRoleButton.Text = "#Add";
			// 
			// _editRoleButton
			// 
			this._editRoleButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.document_flat_edit;
			this._editRoleButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._editRoleButton.Name = "_editRoleButton";
			this._editRoleButton.Size = new System.Drawing.Size(54, 22);
			this._editRoleButton.Text = "#Edit";
			// 
			// _copyRoleButton
			// 
			this._copyRoleButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.documents_flat_two;
			this._copyRoleButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._copyRoleButton.Name = "_copyRoleButton";
			this._copyRoleButton.Size = new System.Drawing.Size(62, 22);
			this._copyRoleButton.Text = "#Copy";
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
			// 
			// _deleteRoleButton
			// 
			this._deleteRoleButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.delete;
			this._deleteRoleButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._deleteRoleButton.Name = "_deleteRoleButton";
			this._deleteRoleButton.Size = new System.Drawing.Size(67, 22);
			this._deleteRoleButton.Text = "#Delete";
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(6, 25);
			// 
			// _saveRoleToFileButton
			// 
			this._saveRoleToFileButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this._saveRoleToFileButton.Image = ((System.Drawing.Image)(resources.GetObject("_saveRoleToFileButton.Image")));
			this._saveRoleToFileButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._saveRoleToFileButton.Name = "_saveRoleToFileButton";
			this._saveRoleToFileButton.Size = new System.Drawing.Size(178, 22);
			this._saveRoleToFileButton.Text = "#RolesAndInterfaces/SaveToFile";
			// 
			// _loadRoleFromFileButton
			// 
			this._loadRoleFromFileButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this._loadRoleFromFileButton.Image = ((System.Drawing.Image)(resources.GetObject("_loadRoleFromFileButton.Image")));
			this._loadRoleFromFileButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._loadRoleFromFileButton.Name = "_loadRoleFromFileButton";
			this._loadRoleFromFileButton.Size = new System.Drawing.Size(196, 22);
			this._loadRoleFromFileButton.Text = "#RolesAndInterfaces/LoadFromFile";
			// 
			// _rolesGridView
			// 
			this._rolesGridView.AllowAutoColumns = false;
			this._rolesGridView.AllowColumnsHide = false;
			this._rolesGridView.AllowDelete = false;
			this._rolesGridView.AllowMultiSelect = false;
			this._rolesGridView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._rolesGridView.CustomSort = false;
			this._rolesGridView.DataSource = null;
			this._rolesGridView.Dock = System.Windows.Forms.DockStyle.Fill;
			this._rolesGridView.Location = new System.Drawing.Point(3, 28);
			this._rolesGridView.Margin = new System.Windows.Forms.Padding(4);
			this._rolesGridView.Name = "_rolesGridView";
			this._rolesGridView.ParamForState = null;
			this._rolesGridView.ReadOnly = false;
			this._rolesGridView.SelectedColumn = 0;
			this._rolesGridView.SelectedRow = -1;
			this._rolesGridView.SelectedRowItem = null;
			this._rolesGridView.Selector = null;
			this._rolesGridView.ShowFooter = false;
			this._rolesGridView.ShowHeader = true;
			this._rolesGridView.Size = new System.Drawing.Size(1125, 425);
			this._rolesGridView.TabIndex = 1;
			// 
			// RolesAndInterfacesForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1139, 492);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "RolesAndInterfacesForm";
			this.Text = "#RolesAndInterfaces/Title";
			this.ContainerPanel.ResumeLayout(false);
			this._tabControl.ResumeLayout(false);
			this._interfacesPage.ResumeLayout(false);
			this._interfacesPage.PerformLayout();
			this._interfacesToolBar.ResumeLayout(false);
			this._interfacesToolBar.PerformLayout();
			this._rolesPage.ResumeLayout(false);
			this._rolesPage.PerformLayout();
			this._rolesToolBar.ResumeLayout(false);
			this._rolesToolBar.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
