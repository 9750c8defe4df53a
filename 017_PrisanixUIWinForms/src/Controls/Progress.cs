/*
 * Shows a bordered status panel over a form while work runs. Show sizes it and centres it in the
 * owner, SetStatus changes the text and the bar, and Hide removes it and disposes it. SetStatus
 * and Hide may be called from another thread: they re-post themselves to the control's UI thread
 * with BeginInvoke and return at once. Show and SetStatus end by pumping messages so the panel
 * paints even when the UI thread is busy with the work itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls
{
    /// <summary>
    /// A progress panel laid over a form: a status text and a bar (a maximum of 0 gives a running bar
    /// without position). AsyncFormRequest places it itself; Show, SetStatus and Hide put it over a
    /// form's middle, update it and take it away again.
    /// </summary>
    public class Progress : UserControl
    {
        private readonly Label _label;
        private readonly ProgressBar _bar;

        public Progress()
        {
            _label = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleCenter };
            _bar = new ProgressBar { Dock = DockStyle.Top, Height = 18, Style = ProgressBarStyle.Marquee };
            Controls.Add(_bar);
            Controls.Add(_label);
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = SystemColors.Window;
            Padding = new Padding(6);
            Height = 60;
        }

        /// <summary>The request message the indicator stands for.</summary>
        public Guid MessageId { get; set; }

        public static void Show(Progress progress, Form owner)
        {
            if (progress == null || owner == null)
            {
                return;
            }

            // Half the owner's client width, but never under 240 pixels. An owner 1000 wide gives
            // width 500 at left 250. An owner 400 wide gives 240 at left 80. With height 60 and an
            // owner 700 high, top is 320.
            progress.Width = Math.Max(240, owner.ClientSize.Width / 2);
            progress.Left = (owner.ClientSize.Width - progress.Width) / 2;
            progress.Top = (owner.ClientSize.Height - progress.Height) / 2;
            owner.Controls.Add(progress);
            progress.BringToFront();
            // Processes pending messages, paint included, so the panel appears before the caller
            // goes on with work on this thread.
            Application.DoEvents();
        }

        public static void SetStatus(Progress progress, string text, int value, int maximum)
        {
            // A panel already removed by Hide is disposed, so late status calls are ignored
            // instead of touching a disposed control.
            if (progress == null || progress.IsDisposed)
            {
                return;
            }

            if (progress.InvokeRequired)
            {
                // Queues the same call on the UI thread and returns without waiting. The queued
                // call repeats the null and disposed checks there.
                progress.BeginInvoke(new MethodInvoker(() => SetStatus(progress, text, value, maximum)));
                return;
            }

            progress._label.Text = text;
            // A maximum of 0 or below switches to the running marquee, and value is then ignored.
            if (maximum <= 0)
            {
                progress._bar.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                progress._bar.Style = ProgressBarStyle.Continuous;
                progress._bar.Maximum = maximum;
                // Value is clamped into 0..maximum. With maximum 100, a value of 150 shows as 100
                // and -5 shows as 0.
                progress._bar.Value = Math.Max(0, Math.Min(value, maximum));
            }

            Application.DoEvents();
        }

        public static void Hide(Progress progress, Form owner)
        {
            if (progress == null || progress.IsDisposed)
            {
                return;
            }

            if (progress.InvokeRequired)
            {
                progress.BeginInvoke(new MethodInvoker(() => Hide(progress, owner)));
                return;
            }

            // With no owner the panel is only disposed. Disposing it also frees its label and bar.
            owner?.Controls.Remove(progress);
            progress.Dispose();
        }
    }
}
