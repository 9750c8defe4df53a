/*
 * Calls BeginUpdate on a CellManager as soon as it is constructed. It calls EndUpdate only on the
 * first Dispose, so wrapping it in a using block brackets one batch of changes.
 */
using System;

namespace CellReport.Core
{
	public sealed class CellManagerUpdateScope : IDisposable
	{
		private CellManager _manager;
		private bool _disposed;

		internal CellManagerUpdateScope(CellManager manager)
		{
			this._manager = manager ?? throw new ArgumentNullException(nameof(manager));
			this._manager.BeginUpdate();
		}

		public void Dispose()
		{
			if (this._disposed)
			{
				return;
			}
			this._disposed = true;
			if (this._manager != null)
			{
				this._manager.EndUpdate();
				this._manager = null;
			}
		}
	}
}
