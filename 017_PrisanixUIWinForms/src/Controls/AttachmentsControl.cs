/*
 * Shows each attachment not flagged Deleted as an AttachmentTileControl in a scrolling flow panel,
 * with at most one tile selected. Setting Attachments or ShowNames rebuilds every tile and clears
 * the selection, and the tool-bar add and delete actions change the list and then rebuild as well.
 * Nothing is written to storage here: new attachments stay in Attachments and removed ones in
 * DeletedAttachments, and whoever owns the control reads both lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls
{
    /// <summary>
    /// The attachments of an object as tiles; the tool bar adds a file as a new attachment,
    /// saves the selected one to a file and removes the selected one, which then goes to DeletedAttachments.
    /// </summary>
    public class AttachmentsControl : UserControl
    {
        private readonly ToolStrip _toolBar;
        private readonly ToolStripButton _addButton;
        private readonly ToolStripButton _saveButton;
        private readonly ToolStripButton _deleteButton;
        private readonly FlowLayoutPanel _tilesPanel;
        private List<AttachmentObject> _attachments = new List<AttachmentObject>();
        private AttachmentTileControl _selectedTile;
        private bool _readOnly;
        private bool _showNames = true;

        public AttachmentsControl()
        {
            // The panel is added before the tool bar because WinForms docks the last-added control
            // first; the tool bar takes the top strip and the panel fills the rest.
            _tilesPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            _toolBar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            _addButton = new ToolStripButton(LocalHelper.GetLocalString("#Add"), null, (s, e) => AddFromFile());
            _saveButton = new ToolStripButton(LocalHelper.GetLocalString("#Attachments/SaveAs"), null, (s, e) => SaveSelected());
            _deleteButton = new ToolStripButton(LocalHelper.GetLocalString("#Delete"), null, (s, e) => DeleteSelected());
            _toolBar.Items.AddRange(new ToolStripItem[] { _addButton, _saveButton, _deleteButton });
            Controls.Add(_tilesPanel);
            Controls.Add(_toolBar);
        }

        public BaseObject Object { get; set; }

        public List<AttachmentObject> DeletedAttachments { get; set; } = new List<AttachmentObject>();

        public List<AttachmentObject> Attachments
        {
            get => _attachments;
            set
            {
                // Null becomes an empty list, so the getter and the tile loop never see null.
                _attachments = value ?? new List<AttachmentObject>();
                RefreshTiles();
            }
        }

        public bool ReadOnly
        {
            get => _readOnly;
            set
            {
                _readOnly = value;
                // A read-only object's attachments can still be saved to a file.
                _addButton.Enabled = _deleteButton.Enabled = !value;
            }
        }

        public bool ShowNames
        {
            get => _showNames;
            set
            {
                _showNames = value;
                RefreshTiles();
            }
        }

        public bool ShowToolBar
        {
            get => _toolBar.Visible;
            set => _toolBar.Visible = value;
        }

        /// <summary>
        /// A new TileSize applies only to tiles made at the next rebuild.
        /// </summary>
        public Size TileSize { get; set; } = new Size(200, 170);

        private void RefreshTiles()
        {
            _tilesPanel.Controls.Clear();
            _selectedTile = null;
            // Attachments flagged Deleted stay in the list but get no tile.
            foreach (AttachmentObject attachment in _attachments.Where(a => !a.Deleted))
            {
                // The tile reads its attachment when it loads, which adding it to a shown panel does.
                var tile = new AttachmentTileControl { Size = TileSize, ReadOnly = ReadOnly };
                tile.Object = attachment;
                tile.ShowName = ShowNames;
                _tilesPanel.Controls.Add(tile);
                // Each handler captures its own tile; choosing it clears the previous selection,
                // and choosing the same tile again keeps it selected.
                tile.TileSelect += (s, e) =>
                {
                    if (_selectedTile != null && _selectedTile != tile)
                        _selectedTile.Selected = false;
                    _selectedTile = tile;
                    tile.Selected = true;
                };
            }
        }

        private void AddFromFile()
        {
            // Without an owner object there is no name to create the attachment under, so the
            // command does nothing.
            if (Object == null)
                return;
            using (var dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                    return;
                AddFile(dialog.FileName);
            }
        }

        /// <summary>Adds the file as a new attachment of the object.</summary>
        public void AddFile(string fileName)
        {
            // The attachment is created through the repository under the owner's ObjectName, then
            // filled from the file.
            AttachmentObject attachment = KApp.Context.Repository.CreateAttachment(Object.ObjectName);
            attachment.Name = Path.GetFileName(fileName);
            // For example, "C:\Docs\Scan.PDF" gives Name "Scan.PDF" and Type "pdf"; a file without
            // an extension gets an empty Type. Read errors propagate to the caller.
            attachment.Type = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
            attachment.Body = File.ReadAllBytes(fileName);
            attachment.Owner = Object;
            _attachments.Add(attachment);
            RefreshTiles();
        }

        /// <summary>Writes the selected attachment's body to the file that the user picks.</summary>
        private void SaveSelected()
        {
            AttachmentObject attachment = _selectedTile?.Object;
            // With no selection, or a selected attachment without a body, nothing happens.
            if (attachment?.Body == null)
                return;
            using (var dialog = new SaveFileDialog())
            {
                // Name "Report" and type "pdf" give "Report.pdf"; a name added here keeps its extension.
                dialog.FileName = string.IsNullOrEmpty(attachment.Type) || attachment.Name.EndsWith("." + attachment.Type, StringComparison.OrdinalIgnoreCase)
                    ? attachment.Name
                    : attachment.Name + "." + attachment.Type;
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                    return;
                try
                {
                    // A failed write is shown in an error dialog, not thrown.
                    File.WriteAllBytes(dialog.FileName, attachment.Body);
                }
                catch (Exception e)
                {
                    Abstractions.UiServices.Current.Dialogs.ShowError(e.Message);
                }
            }
        }

        private void DeleteSelected()
        {
            if (_selectedTile == null)
                return;
            AttachmentObject attachment = _selectedTile.Object;
            // The attachment only moves from one list to the other; nothing is deleted until the
            // caller handles DeletedAttachments.
            _attachments.Remove(attachment);
            DeletedAttachments.Add(attachment);
            RefreshTiles();
        }
    }
}
