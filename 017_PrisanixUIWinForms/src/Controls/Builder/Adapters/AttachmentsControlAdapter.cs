/*
 * Shows the attachments of the record named by the adapter's Object property. The record is looked
 * up as a dictionary item (int code) or a document (Guid), depending on which kind of metadata has
 * a matching ObjectName. On each new value the control is emptied, the record itself is read at
 * once, and the attachment list is fetched on a background task after a 50 ms pause. A shared
 * token, replaced on every accepted change, lets a task drop its result when a newer change has
 * arrived. Results reach the control through Invoke on the main form, so the control is only
 * touched on the UI thread.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class AttachmentsControlAdapter : ControlAdapter<AttachmentsControlMetadata, AttachmentsControl>
    {
        private const string ObjectProperty = "Object";

        /// <summary>
        /// Last dictionary code and last document Guid taken; a repeat of the same value is
        /// ignored. Because they start at 0 and Guid.Empty, a first value that converts to either
        /// of these is ignored as well.
        /// </summary>
        private int _lastDictCode = 0;
        private Guid _lastDocCode = Guid.Empty;
        /// <summary>
        /// Replaced on every accepted change of either kind. A pending background load compares it
        /// with its own copy and gives up when they differ.
        /// </summary>
        private Guid _lastContextUpdateToken = Guid.Empty;

        public AttachmentsControlAdapter(AttachmentsControlMetadata metadata, FormContext context,
            BaseControlAdapter parent) : base(metadata, new AttachmentsControl(), context, parent)
        {
            Control.ShowToolBar = false;
            Control.ReadOnly = true;
            Control.ShowNames = Metadata.ShowNames;
            Control.TileSize = new System.Drawing.Size(metadata.TileWidth, metadata.TileHeight);
            PropertyChanged += (p, v) =>
            {
                // Only the Object property is handled, and only while the control is enabled; any
                // other property returns false. If no metadata matches, or the match is neither
                // kind, nothing loads, yet true is still returned.
                if (p == ObjectProperty && Control.Enabled)
                {
                    BaseObject baseObj = null;

                    var objMetadata = KApp.Context.Metadata.All.FirstOrDefault(m => m.ObjectName == Metadata.ObjectName);

                    if (objMetadata is DictionaryMetadata)
                    {
                        var code = DataConverter.ToInt32(v);

                        if (this._lastDictCode == code)
                            return true;

                        var lastToken = this._lastContextUpdateToken = Guid.NewGuid();

                        Control.Attachments = new List<AttachmentObject>();
                        Control.Object = null;

                        this._lastDictCode = code;
                        // Read synchronously; when it returns null the control stays empty and no
                        // attachments are loaded.
                        baseObj = KApp.Context.Repository.GetDictionaryItem(objMetadata.ObjectName, code);
                        if (baseObj != null)
                            Task.Run(async () =>
                            {
                                // Debounce: with changes A then B inside 50 ms, A's task wakes,
                                // finds B's token and returns before querying.
                                await Task.Delay(50);

                                if (this._lastContextUpdateToken != lastToken)
                                    return;

                                var attachments = KApp.Context.Repository.GetAllAttachments(objMetadata.ObjectName, code).ToList();

                                // Checked again because the query may outlast a newer change;
                                // Invoke moves the update onto the UI thread.
                                if (this._lastContextUpdateToken == lastToken)
                                    ControlsHelper.MainForm.Invoke(
                                    new Action(() =>
                                    {
                                        UpdateControl(baseObj, attachments);
                                    }));
                            });
                    }

                    if (objMetadata is DocumentMetadata)
                    {
                        var code = DataConverter.ToGuid(v);

                        if (this._lastDocCode == code)
                            return true;

                        var lastToken = this._lastContextUpdateToken = Guid.NewGuid();

                        Control.Attachments = new List<AttachmentObject>();
                        Control.Object = null;

                        this._lastDocCode = code;
                        baseObj = KApp.Context.Repository.GetDocument(code);
                        if (baseObj != null)
                            Task.Run(async () =>
                            {
                                await Task.Delay(50);

                                if (this._lastContextUpdateToken != lastToken)
                                    return;

                                var attachments = KApp.Context.Repository.GetAllAttachments(objMetadata.ObjectName, code).ToList();

                                if (this._lastContextUpdateToken == lastToken)
                                    ControlsHelper.MainForm.Invoke(
                            new Action(() =>
                            {
                                UpdateControl(baseObj, attachments);
                            }));
                            });
                    }
                    return true;
                }

                return false;
            };
        }

        private void UpdateControl(BaseObject baseObj, List<AttachmentObject> attachments)
        {
            Control.Attachments = attachments;
            Control.Object = baseObj;
        }

        public override void ProcessPermissions()
        {
            // Permissions are read from the Value property. Denied disables the control; read-only
            // keeps it read-only, as the constructor already set it.
            PermissionReadOnly = IsReadOnlyParam(ValueProperty);
            PermissionDisabled = IsDeniedParam(ValueProperty);

            if (PermissionDisabled)
                Control.Enabled = false;

            if (PermissionReadOnly)
                Control.ReadOnly = true;
        }
    }
}
