/*
 * Pairs the platform-neutral GridEditSession state with a column's WinForms editor. Begin
 * registers the column with the session before StartEdit shows the editor. End resets the session
 * without committing when commit is false or no columns are given, and otherwise hands the columns
 * to the session. Cancel passes an empty array in place of null.
 */
using System.Drawing;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.WinForms.GridView
{
	/// <summary>
	/// Wraps the WinForms editing lifecycle for a <see cref="BaseColumn"/>.
	/// </summary>
	internal sealed class WinFormsGridEditSession
	{
		private readonly GridEditSession _session = new GridEditSession();

		public bool IsEditing => _session.IsEditing;

		public bool SkipSearchMode
		{
			get => _session.SkipSearchMode;
			set => _session.SkipSearchMode = value;
		}

		public bool SuppressDataUpdate
		{
			get => _session.SuppressDataUpdate;
			set => _session.SuppressDataUpdate = value;
		}

		public void Begin(BaseColumn column, Rectangle bounds, object data)
		{
			_session.Begin(column);
			column.StartEdit(bounds, data);
		}

		public void End(bool commit, BaseColumn[] columns)
		{
			if (!commit || columns == null || columns.Length == 0)
			{
				_session.Reset();
				return;
			}
			_session.End(columns);
		}

		public void Cancel(BaseColumn[] columns) => _session.Cancel(columns ?? System.Array.Empty<BaseColumn>());
	}
}
