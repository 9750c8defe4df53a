/*
 * Keeps a list of Command objects and calls Update on each one every time the WinForms application
 * goes idle. It subscribes to the static Application.Idle event at construction and unsubscribes
 * when its own Disposed event fires. This means a disposed manager no longer receives idle events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Commands
{
    public class CommandManager : Component
    {
        private IContainer components;

        public CommandManager()
        {
            InitializeComponent();
            InitCommandManager();
        }

        /// <summary>
        /// Adding itself to the container means disposing the container disposes this manager,
        /// which triggers the unsubscribe.
        /// </summary>
        public CommandManager(IContainer container)
        {
            container.Add(this);

            InitializeComponent();
            InitCommandManager();
        }

        private void InitCommandManager()
        {
            Commands = new List<Command>();
            Application.Idle += ApplicationIdle;
            Disposed += CommandManagerDisposed;
        }

        private void CommandManagerDisposed(object sender, System.EventArgs e)
        {
            Application.Idle -= ApplicationIdle;
        }

        private void ApplicationIdle(object sender, System.EventArgs e)
        {
            UpdateCommands();
        }

        public IList<Command> Commands { get; private set; }

        /// <summary>
        /// Commands added to the list are picked up on the next idle; calling this directly
        /// refreshes them at once.
        /// </summary>
        public void UpdateCommands()
        {
            foreach (var command in Commands)
            {
                command.Update();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
