/*
 * Adapts the WinForms presenter to a WPF host panel: it builds a PresentControl, binds itself to
 * it, hands that control's cell view to the base class as its Control, and adds it to the panel
 * when one is given. Redraws go through the PresentControl unless an update batch is open, and the
 * panel's size serves as the host bounds.
 */
using System;
using System.Windows.Controls;

namespace CellReport.Presenters.Wpf
{
	public class DisplayPresenter : CellReport.Presenters.WinForms.DisplayPresenter
	{
		private readonly Panel _control;

		readonly PresentControl _presentControl;

		public DisplayPresenter(CellReport.Core.CellManager manager, Panel control)
			: base(manager, null, null)
		{
			if (manager == null)
				throw new ArgumentNullException("manager");

			ShowToolBar = false;

			_presentControl = new PresentControl();
			_presentControl.SetPresenter(this);

			_control = control;

			base.Control = _presentControl.GetWinFormsControl();

			if (control != null)
				_control.Children.Add(_presentControl);
		}

		override public void Update()
		{
			if (IsInUpdateMode() == false && _presentControl != null)
				_presentControl.Update();
		}

		protected override CellReport.Core.Rectangle GetHostBounds()
		{
			if (_control == null)
				return new CellReport.Core.Rectangle(0, 0, 0f, 0f);
			return new CellReport.Core.Rectangle(0, 0, Convert.ToSingle(_control.ActualWidth), Convert.ToSingle(_control.ActualHeight));
		}


		public void ShowFindDialog()
		{
			// The find form is modal and is disposed by the using block when it closes.
			using (CellReport.WinForms.Presenters.WinForms.FindForm frm = new CellReport.WinForms.Presenters.WinForms.FindForm())
			{
				frm.Presenter = this;

				frm.ShowDialog();
			}
		}
	}
}
