using System;
using System.Windows.Forms;

namespace CellReport.Presenters.WinForms
{
    /// <summary>
    /// Double-buffered user control that forwards command keys.
    /// </summary>
    public class DoubleBufferedControl : UserControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public DoubleBufferedControl()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            // Make this control DoubleBuffered and do not erase background
            this.SetStyle(ControlStyles.UserPaint |
                  ControlStyles.ResizeRedraw |
                  ControlStyles.Selectable |
                  ControlStyles.AllPaintingInWmPaint |
                  ControlStyles.OptimizedDoubleBuffer, true);

        }
        public delegate bool ProcessKeyHandler(object sender, System.Windows.Forms.KeyEventArgs e);
        public event ProcessKeyHandler ProcessKey;
        /// <summary>
        /// Command keys, including arrows and Page keys that would otherwise move focus, go to
        /// ProcessKey first. Default processing runs only when no handler is attached or the
        /// handler returns false.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (ProcessKey != null)
            {
                // keyData carries the modifier bits, so the handler's Alt, Control and Shift
                // checks work.
                return ProcessKey(this, new KeyEventArgs(keyData)) || base.ProcessCmdKey(ref msg, keyData);
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
        }
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
        #endregion
    }
}
