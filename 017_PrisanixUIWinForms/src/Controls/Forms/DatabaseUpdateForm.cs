/*
 * Shows the pending database structure changes as a two-column list, one row per change with its
 * object and its action. Assigning Changes rebuilds the rows. The OK and Cancel buttons close the
 * dialog with the matching DialogResult, which the caller reads.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Prisanix.Database;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Lists the pending changes of the database structure; OK lets them be applied.
    /// </summary>
    public class DatabaseUpdateForm : Form
    {
        private readonly ListView _changesListView;
        private List<ConfigActionInfo> _changes = new List<ConfigActionInfo>();

        public DatabaseUpdateForm()
        {
            Text = LocalHelper.GetLocalString("#Utils/DatabaseUpdate");
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 360);
            // Added to Controls before the button strip, so the strip docks to the bottom first
            // and this list fills the space that is left.
            _changesListView = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            _changesListView.Columns.Add(LocalHelper.GetLocalString("#Utils/Object"), 320);
            _changesListView.Columns.Add(LocalHelper.GetLocalString("#Utils/Action"), 180);
            // Right-to-left flow puts the first button added (Cancel) at the far right, with OK to
            // its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            var cancelButton = new Button { Text = LocalHelper.GetLocalString("#Cancel"), DialogResult = DialogResult.Cancel };
            var okButton = new Button { Text = LocalHelper.GetLocalString("#OK"), DialogResult = DialogResult.OK };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            Controls.Add(_changesListView);
            Controls.Add(buttons);
            // Enter and Escape close the dialog through these buttons, which carry DialogResult OK
            // and Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        public KAppContext AppContext { get; set; }

        public List<ConfigActionInfo> Changes
        {
            get => _changes;
            set
            {
                // A null list is replaced by an empty one, so the getter never returns null and
                // the rows are simply cleared.
                _changes = value ?? new List<ConfigActionInfo>();
                _changesListView.Items.Clear();
                // Each change becomes one row: Object in the first column and Action in the
                // second.
                foreach (ConfigActionInfo change in _changes)
                    _changesListView.Items.Add(new ListViewItem(new[] { change.Object, change.Action }));
            }
        }
    }
}
