using System;
using System.Drawing;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.StartEndChainProcessor;
using static Prisanix.UI.Console;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// The main window: the ribbon built from the user's interfaces, the windows manager bar, the
    /// tips panel, the content panel that holds the open forms and the console at the bottom. It
    /// plays the start handler chain once shown and the end chain when it closes.
    /// </summary>
    public class MainForm : Form
    {
        private readonly RibbonControl _ribbon;
        private readonly WindowsManagerHorizontal _hManager;
        private readonly TipsControl _tips;
        private readonly Panel _consolePanel;
        private readonly ConsoleForm _consoleForm;
        private bool _endPlayed;

        public MainForm()
        {
            Size = new Size(1024, 768);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            KeyPreview = true;

            ControlsHelper.MainForm = this;
            ControlsHelper.AddContentPanelToMainForm();

            _consoleForm = new ConsoleForm { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill, Visible = true };
            _consolePanel = new Panel { Dock = DockStyle.Bottom, Height = 180, Visible = false };
            _consolePanel.Controls.Add(_consoleForm);
            _tips = new TipsControl { Dock = DockStyle.Top };
            _hManager = new WindowsManagerHorizontal { Dock = DockStyle.Top, AppContext = KApp.Context };
            _ribbon = new RibbonControl { Dock = DockStyle.Top };

            Controls.Add(_consolePanel);
            Controls.Add(_tips);
            Controls.Add(_hManager);
            Controls.Add(_ribbon);
            ArrangeLayout();
        }

        public RibbonControl Ribbon => _ribbon;

        /// <summary>
        /// The chain run at start (isStart true) and at the end of the application; the licence
        /// check is one of its handlers.
        /// </summary>
        private HandlersPlayer CreateHandlersPlayer()
        {
            return new HandlersPlayer(new Handler[]
            {
                new CheckLicenseHandler(),
                new AutoBackupProcessorHandler(),
                new AutoLogClearProcessorHandler(),
                new AutoReportsProcessorHandler(),
                new DistributeDatabaseProcessorHandler(),
                new SendStartInfoHandler(),
                new StartWizardsHandler(),
                new CheckNewAppVersionHandler(),
                new CheckNewModulesVersionHandler(),
                new AutoStartsAndRibbonProcessorHandler(_ribbon, _hManager),
                new ApplicationExitHandler()
            });
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            CreateHandlersPlayer().Play(this, true);
        }

        /// <summary>
        /// The end chain's handlers go on from continuations of the message loop, which stops once
        /// the window has closed: the first close is held back, and the chain's last handler exits.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.Cancel || _endPlayed)
                return;
            e.Cancel = true;
            _endPlayed = true;
            CreateHandlersPlayer().Play(this, false);
        }

        public void WriteToConsole(ConsoleMessage message)
        {
            _consolePanel.Visible = true;
            _consoleForm.WriteToConsole(message);
        }

        public bool IsWindowsManagerVisible()
        {
            return _hManager.Visible;
        }

        public void RefreshWindowManager()
        {
            _hManager.RefreshItems(true);
        }

        public void ProcessAutostartAndRibbonVisible()
        {
            new AutoStartsAndRibbonProcessorHandler(_ribbon, _hManager).HandleRequest(this, true);
        }

        public void ProcessTipsPanel()
        {
            _tips.Visible = !_tips.Visible;
            ArrangeLayout();
        }

        /// <summary>
        /// Docked controls are laid out in reverse order of the collection: the ribbon on top, then
        /// the windows manager and the tips, the console at the bottom and the content in the rest.
        /// </summary>
        public void ArrangeLayout()
        {
            SuspendLayout();
            ControlsHelper.ContentPanel.BringToFront();
            _consolePanel.SendToBack();
            _tips.SendToBack();
            _hManager.SendToBack();
            _ribbon.SendToBack();
            ResumeLayout(true);
        }
    }
}
