/*
 * Maintains an editable list of users shown in a grid, with toolbar commands to add one user
 * picked from a dialog, remove selected rows, or clear all. Every change goes through
 * RaiseSelectedUsersChanged, which rebinds the grid to the list and notifies subscribers;
 * assigning Users replaces the list and does the same.
 */
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
	using System;
	using System.Windows.Forms;
	using Prisanix.UI.WinForms.GridView;
	using Prisanix;
	using Users;

	public partial class UsersMultiSelector : UserControl
	{
		#region Properties

		private KAppContext AppContext { get { return KApp.Context; } }

		public List<User> Users { get { return _users; } set { _users = value; RaiseSelectedUsersChanged(); } }
		#endregion
		public event EventHandler SelectedUsersChanged;
		private  List<User> _users = new List<User>();

		public UsersMultiSelector()
		{
			InitializeComponent();
			_commandManager.Commands.Add(new Command(Add, this._addButton));
			_commandManager.Commands.Add(new Command(DeleteUpdate, Delete, this._deleteButton));
			_commandManager.Commands.Add(new Command(DeleteUpdate, Clear, this._clearButton));

			_gridView.Columns.Add(new TextColumn { HeaderText = LocalHelper.GetLocalString("#Name"), FieldName = "Name" });
			_gridView.DataSource = _users;
			_gridView.AllowMultiSelect = true;
		}

		#region Methods

		void Add()
		{
			var fields = new List<Field>
					 {
						 new StringField("Name", LocalHelper.GetLocalString("#Name")),
					 };
			// Candidates exclude deleted users and any whose Code is already in the list; each row
			// carries the User object under an extra "User" key beside the displayed Name.
			var users = AppContext.Users.Users.Where(u => !u.Deleted && !_users.Any(ul=> ul.Code==u.Code)).Select(u => new KDataRow(fields.Count) { ["Name"] = u.Name, ["User"] = u }).ToList();

			var selectUserIdx = UiServices.Current.Dialogs.SelectFromTable(LocalHelper.GetLocalString("#Users/UsersList"), fields, users);

			// A negative index from the dialog means nothing was chosen, so the list stays
			// unchanged.
			if (selectUserIdx >= 0)
			{
				_users.Add((User) users[selectUserIdx]["User"]);
				RaiseSelectedUsersChanged();
			}
		}

		/// <summary>
		/// Delete and Clear are enabled only while the list is non-empty.
		/// </summary>
		bool DeleteUpdate() { return  (_users.Count > 0); }

		void Delete()
		{
			if (_gridView.SelectedRow >= 0 && _gridView.SelectedRow < _users.Count 
			    || _gridView.SelectedRows.Any())
			{
				if (_gridView.SelectedRows.Any())
				{
					// Removing from the highest index down keeps the remaining indices valid: with
					// rows 1 and 3 selected, row 3 goes first, then row 1.
					var list = _gridView.SelectedRows.OrderByDescending(i => i).ToArray();
					foreach (var i in list)
					{
						_users.RemoveAt(i);
					}
					_gridView.ClearSelectedRows();
				}
				else
				{
					_users.RemoveAt(_gridView.SelectedRow);
				}
				RaiseSelectedUsersChanged();
			}
		}

		void Clear()
		{
			_users.Clear();
			RaiseSelectedUsersChanged();
		}

		public void RaiseSelectedUsersChanged()
		{
			_gridView.DataSource = _users;
			_gridView.RefreshStates();
			if (SelectedUsersChanged != null) SelectedUsersChanged(this, EventArgs.Empty);
		}
		#endregion
	}
}
