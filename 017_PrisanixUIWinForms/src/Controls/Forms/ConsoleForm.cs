/*
 * Dockable panel that hosts a console control filling its whole client area, docked at the bottom
 * and hidden rather than closed when the user closes it. Messages written to the form go straight
 * to that control.
 */
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using WeifenLuo.WinFormsUI.Docking;
    using static Console;

    public class ConsoleForm : DockContent
    {
        #region Private Members

        private System.ComponentModel.IContainer components = null;
        private Commands.CommandManager _commandManager;
        private ConsoleControl _consoleControl;

        #endregion Private Members

        #region Constructors

        public ConsoleForm()
        {
            this.InitializeComponent();
            // Runs after InitializeComponent so that the controls it localizes already exist.
            LocalHelper.LocalizeForm(this);
        }

        #endregion Constructors

        #region Protected Methods

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion Protected Methods

        #region Internal Methods

        internal void WriteToConsole(ConsoleMessage message)
        {
            // The control is created in InitializeComponent, so this relies on the constructor
            // having run.
            this._consoleControl.WriteToConsole(message);
        }

        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Layout is suspended while the control and form properties are set, then resumed without
        /// forcing an immediate layout pass.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ConsoleForm));
            this._consoleControl = new ConsoleControl();
            this._commandManager = new Commands.CommandManager(this.components);
            this.SuspendLayout();
            // 
            // _consoleControl
            // 
            this._consoleControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this._consoleControl.Location = new System.Drawing.Point(0, 0);
            this._consoleControl.Name = "_consoleControl";
            this._consoleControl.ShowHideButton = false;
            this._consoleControl.Size = new System.Drawing.Size(472, 227);
            this._consoleControl.TabIndex = 2;
            // 
            // ConsoleForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(472, 227);
            this.Controls.Add(this._consoleControl);
            this.DockAreas = WeifenLuo.WinFormsUI.Docking.DockAreas.DockBottom;
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.HideOnClose = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ConsoleForm";
            this.ShowHint = WeifenLuo.WinFormsUI.Docking.DockState.DockBottom;
            this.Text = "#Console";
            this.ResumeLayout(false);
        }
        #endregion
    }

}
