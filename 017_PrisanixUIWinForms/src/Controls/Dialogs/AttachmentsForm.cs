/*
 * Shows the attachments of a dictionary or document object in an AttachmentsControl and, on OK,
 * writes the user's changes back through the repository. Setting Object fetches the stored
 * attachments and resets the control's deleted list. Ok first checks OkUpdate, which requires the
 * current user's role to allow editing or creating that object, then saves each attachment and
 * marks previously stored removed ones as deleted. OkUpdate and CancelUpdate are registered with
 * the command manager only while KApp.Context exists.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Users;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Dialogs
{
    public class AttachmentsForm : Form
    {
        private System.ComponentModel.IContainer components;
        private Panel panel1;
        private AttachmentsControl _attachmentsControl;
        private Button _okButton;
        private Button _cancelButton;
        private CommandManager _commandManager;

        public AttachmentsForm()
        {
            InitializeComponent();
            if (KApp.Context != null)
            { 
                // Each command pairs an availability check with an action and a button; without a
                // context none are added, though Cancel still closes through its DialogResult.
                _commandManager.Commands.Add(new Command(CancelUpdate,Cancel,_cancelButton));
                _commandManager.Commands.Add(new Command(OkUpdate, Ok, _okButton));
            }
            LocalHelper.LocalizeForm(this);
            DpiHelper.AdjustForm(this, false, false);
        }

        BaseObject _object;
        [System.ComponentModel.Browsable(false)]
        public BaseObject Object
        {
            get
            {
                return _object;
            }
            set
            {
                _object = value;
                // Only these two types load attachments by their Code; any other object leaves the
                // control's Attachments list as it was.
                if (Object is DictionaryObject dict)
                {
                    _attachmentsControl.Attachments = KApp.Context.Repository.GetAllAttachments(Object.ObjectName, dict.Code).ToList();
                }
                if (Object is DocumentObject doc)
                {
                    _attachmentsControl.Attachments = KApp.Context.Repository.GetAllAttachments(Object.ObjectName, doc.Code).ToList();
                }
                // Starting a fresh list keeps removals made for a previous object from being
                // applied to this one.
                _attachmentsControl.DeletedAttachments = new List<AttachmentObject>();
                _attachmentsControl.Object = value;
            }
        }
        public bool ReadOnly
        {
            get
            {
                return _attachmentsControl.ReadOnly;
            }
            set
            {
                _attachmentsControl.ReadOnly = value;
            }
        }
        public List<AttachmentObject> Attachments { get; set; }

        public List<AttachmentObject> DeletedAttachments { get; set; }
        private void Ok()
        {
            if (!OkUpdate())
            {
                return;
            }
            // Every attachment in the list is saved, whether or not it changed.
            foreach (var a in _attachmentsControl.Attachments)
            {
                KApp.Context.Repository.SaveChanges(a);
            }
            // Removed attachments that were never stored are simply dropped; stored ones are kept
            // as records flagged Deleted with an empty body.
            var toDelete = _attachmentsControl.DeletedAttachments.Where(a => !a.IsNew);
            foreach (var a in toDelete)
            {
                a.Deleted = true;
                a.Body = new byte[0];
                KApp.Context.Repository.SaveChanges(a);
            }

            DialogResult = DialogResult.OK;
            Close();
        }
        bool OkUpdate()
        {
            // With no object the result is false; an object of another type passes on being
            // non-null alone, while a document named "Invoice" needs "Invoice" among the role's
            // editable or creatable documents.
            bool res = Object != null;
            if (Object is DictionaryObject)
            {
                res = res && (KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context, DictionaryPermission.PermissionType.Edit).Contains(Object.ObjectName) ||
                    KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context, DictionaryPermission.PermissionType.Create).Contains(Object.ObjectName));
            }
            if (Object is DocumentObject)
            {
                res = res && (KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Edit).Contains(Object.ObjectName) ||
                    KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Create).Contains(Object.ObjectName));
            }
            return res;
        }
        void Cancel()
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
        /// <summary>
        /// Cancel is always available.
        /// </summary>
        bool CancelUpdate()
        {
            return true;
        }

        /// <summary>
        /// Disposing components also releases the command manager created with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(AttachmentsForm));
            panel1 = new Panel();
            _okButton = new Button();
            _cancelButton = new Button();
            _attachmentsControl = new AttachmentsControl();
            _commandManager = new CommandManager(components);
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.Controls.Add(_okButton);
            panel1.Controls.Add(_cancelButton);
            panel1.Dock = DockStyle.Bottom;
            panel1.Location = new System.Drawing.Point(0, 402);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(639, 43);
            panel1.TabIndex = 0;
            // 
            // _okButton
            // 
            _okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _okButton.Location = new System.Drawing.Point(446, 7);
            _okButton.Name = "_okButton";
            _okButton.Size = new System.Drawing.Size(100, 30);
            _okButton.TabIndex = 3;
            _okButton.Text = "#Ok";
            _okButton.UseVisualStyleBackColor = true;
            // 
            // _cancelButton
            // 
            _cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Location = new System.Drawing.Point(552, 7);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new System.Drawing.Size(75, 30);
            _cancelButton.TabIndex = 5;
            _cancelButton.Text = "#Cancel";
            _cancelButton.UseVisualStyleBackColor = true;
            // 
            // _attachmentsControl
            // 
            _attachmentsControl.Dock = DockStyle.Fill;
            _attachmentsControl.Location = new System.Drawing.Point(0, 0);
            _attachmentsControl.Name = "_attachmentsControl";
            _attachmentsControl.ReadOnly = false;
            _attachmentsControl.ShowNames = true;
            _attachmentsControl.ShowToolBar = true;
            _attachmentsControl.Size = new System.Drawing.Size(639, 402);
            _attachmentsControl.TabIndex = 1;
            _attachmentsControl.TileSize = new System.Drawing.Size(200, 170);
            // 
            // AttachmentsForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(639, 445);
            Controls.Add(_attachmentsControl);
            Controls.Add(panel1);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "AttachmentsForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "#Attachments";
            panel1.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
