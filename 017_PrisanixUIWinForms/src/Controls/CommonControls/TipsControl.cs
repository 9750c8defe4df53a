/*
 * Shows a rotating strip of tips, advanced every two minutes by a timer or by next and previous
 * buttons, and keeps whether the strip is shown in local user settings. The buttons are
 * command-bound and enabled only when there is more than one tip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Commands;
using TheArtOfDev.HtmlRenderer.Core.Entities;


namespace Prisanix.UI.WinForms.Controls.CommonControls
{
	public partial class TipsControl : UserControl
	{
		/// <summary>
		/// Starts at -1 so the first NextTip shows the tip at index 0.
		/// </summary>
		private int _currentIndex = -1;

		public TipsControl()
		{
			Tips = new TipItem[0];
			InitializeComponent();
			_label.BackColor = System.Drawing.Color.Transparent;
			_label.AutoSize = false;
			BackColor = System.Drawing.Color.FromArgb(249, 236, 192);
			_closeButton.Click += CloseButtonClick;
			_commandManager.Commands.Add(new Command(UpdateButtons, NextTip, _nextButton));
			_commandManager.Commands.Add(new Command(UpdateButtons, PrevTip, _prevButton));
			_timer.Interval = 120000;
			_timer.Tick += TimerTick;
			_timer.Start();
			Visible = Abstractions.Settings.LocalUserParameter.Instance.ShowTipPanel ;
		}

		/// <summary>
		/// Every show or hide, including one from the close button, is saved, so the next session
		/// starts in the same state.
		/// </summary>
		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			Abstractions.Settings.LocalUserParameter.Instance.ShowTipPanel = Visible;
			Abstractions.Settings.LocalUserParameter.Instance.Save();
		}

		void TimerTick(object sender, EventArgs e)
		{
			if (Visible)
			{
				if (UpdateButtons()) { NextTip(); }
			}
		}

		bool UpdateButtons()
		{
			return (Tips.Count() > 1);
		}

		public void NextTip()
		{
			_currentIndex++;
			// Wraps around: with three tips, index 2 advances to 0; with no tips the index stays 0
			// and nothing is shown.
			if (_currentIndex >= Tips.Count())
			{
				_currentIndex = 0;
			}
			if (_currentIndex < Tips.Count())
			{
				SetTip(Tips.ToArray()[_currentIndex]);
			}
			// Restarting gives a full interval after a manual step before the next automatic one.
			_timer.Stop();
			_timer.Start();
		}

		void PrevTip()
		{
			_currentIndex--;
			if (_currentIndex < 0)
			{
				_currentIndex = (Tips.Count() - 1);
			}
			if (_currentIndex >= 0)
			{
				SetTip(Tips.ToArray()[_currentIndex]);
			}
			_timer.Stop();
			_timer.Start();
		}

		void SetTip(TipItem tip)
		{
			_label.Text = tip.Text;
		}

		public IEnumerable<TipItem> Tips { get; set; }

		void CloseButtonClick(object sender, EventArgs e)
		{
			Visible = false;
		}

		void CloseButtonMouseHover(object sender, EventArgs e)
		{
			_closeButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(0x33, 0x99, 0xff);
		}
		void LabelLinkClicked(object sender, HtmlLinkClickedEventArgs e)
		{
			if (e.Link.ToLower().StartsWith("prisanix://"))
			{
				LinkHelper.ProcessLink(e.Link);
				e.Handled = true;
			}
		}
	}
}
