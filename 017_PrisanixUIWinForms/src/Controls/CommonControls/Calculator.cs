/*
 * A numeric input control that combines a decimal text box with a pop-up calculator panel and
 * optional plus and minus step buttons. Value and DecimalScale pass straight through to the text
 * box. F4 or the calculator button opens the panel in a resizable drop-down. Picking a result
 * there rounds it to the text box's scale, writes it back and raises ValueAccepted. Keys pressed
 * in the text box are routed into this control's ProcessCmdKey, with a KeyDown handler as a second
 * path. The _noLostFocus flag holds back LostFocus while the drop-down is open, and closing the
 * drop-down clears it and raises LostFocus again.
 */
using System;

using System.Drawing;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.UI.WinForms.GridView;
using Prisanix.UI.WinForms.Controls.Properties;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    using Resources = Prisanix.UI.WinForms.Controls.Properties.Resources;
	public class Calculator : UserControl
	{
	    /// <summary>
	    /// When true, ProcessCmdKey consumes Enter and the KeyDown handler raises ValueAccepted.
	    /// ProcessCmdKey raises ValueAccepted on Enter whatever this flag is.
	    /// </summary>
	    public bool AcceptEnter { get; set; }

        private readonly ResizableToolStripDropDown _toolDrop;
        private readonly CalculatorPanel _calcPanel;

        /// <summary>
        /// Set by ShowCalcClick and cleared by the drop-down's Closed handler, so focus moving into
        /// the pop-up does not report LostFocus.
        /// </summary>
        private bool _noLostFocus;

        private System.ComponentModel.IContainer components;
        private NoFocusCueButton _showCalc;
        private DecimalTextBox _valueTextBox;
        private TableLayoutPanel tableLayoutPanel1;
        private NoFocusCueButton _plusButton;
        private NoFocusCueButton _minusButton;

        public Calculator()
		{
			InitializeComponent();
		    // Default step for the buttons and the arrow keys. For example, Value 2.50 becomes
		    // 3.50 on Up.
		    Increment = 1M;

		    _calcPanel = new CalculatorPanel();
            _showCalc.Image = DpiHelper.AdjustImage(_showCalc.Image, 16, 16);

            _calcPanel.Selected += CalcPanelSelected;

            _toolDrop = new ResizableToolStripDropDown(_calcPanel);

            _calcPanel.Dock = DockStyle.Fill;

            // Routes the text box's command keys through ProcessCmdKey below, so F4, Enter, the
            // arrow keys and Escape work while the text box has focus.
            _valueTextBox.CustomProcessCmdKey += ProcessCmdKey;
            _valueTextBox.ValueChanged += (s, e) => ValueChanged?.Invoke(this, EventArgs.Empty);
            // The flag must be cleared before the call, otherwise OnLostFocus would swallow it.
            // The call still raises LostFocus only if focus is outside this control.
            _toolDrop.Closed += (sender, args) =>
            {
                _noLostFocus = false;
                OnLostFocus(EventArgs.Empty);
            };
            _valueTextBox.LostFocus += (sender, args) => OnLostFocus(EventArgs.Empty);

            _plusButton.Click += (s, e) => Value += Increment;
            _minusButton.Click += (s, e) => Value -= Increment;

            ControlsHelper.ResizeFontFor(_valueTextBox);

            this.Disposed += (e, s) =>
            {
                _toolDrop?.Dispose();
                _calcPanel?.Dispose();
            };
        }

        public event EventHandler ValueAccepted;
        public event EventHandler ValueChanged;
        public event EventHandler ValueCanceled;

        public bool ShowButton
        {
            get => _showCalc.Visible;
            set => _showCalc.Visible = value;
        }

        public bool ShowPlusButton
        {
            get => _plusButton.Visible;
            set => _plusButton.Visible = value;
        }

        public bool ShowMinusButton
        {
            get => _minusButton.Visible;
            set => _minusButton.Visible = value;
        }

        public decimal Increment { get; set; }

        /// <summary>
        /// Keeps the buttons square: a control 25 high gets 25-wide buttons.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            _showCalc.Width = Height;

            _plusButton.Width = Height;
            _minusButton.Width = Height;
            
            base.OnResize(e);
        }

        /// <summary>
        /// Suppressed while the calculator is open, or when focus only moved between the text box
        /// and the buttons.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            if (!_noLostFocus && !ContainsFocus)
                base.OnLostFocus(e);
        }

        public decimal Value
        {
            get => _valueTextBox.Value;
            set => _valueTextBox.Value = value;
        }

	    public int DecimalScale
	    {
	        get => _valueTextBox.DecimalScale;
	        set => _valueTextBox.DecimalScale = value;
	    }

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			_valueTextBox.Font = Font;
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
            _valueTextBox.Focus();
		}

		/// <summary>
		/// Any key combined with Ctrl, Shift or Alt goes straight to the base handler. Enter always
		/// raises ValueAccepted but is consumed only if AcceptEnter is set. Escape is consumed only
		/// when ValueCanceled has a subscriber, so otherwise it still reaches the form.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			var keyInf = new KeyEventArgs(keyData);
			if (!keyInf.Control && !keyInf.Shift && !keyInf.Alt)
			{
				switch (keyInf.KeyCode)
				{
					case Keys.F4:
						ShowCalcClick(this, EventArgs.Empty);
						return true;
					case Keys.Enter:
                        RiseValueAccepted();
						return AcceptEnter;
					case Keys.Up:
                    case Keys.Add: 
				        Value += Increment;
				        return true;
                    case Keys.Down:
                    case Keys.Subtract: 
				        Value -= Increment;
				        return true;
					case Keys.Escape:
						if (HaveValueCanceled())
						{
                            RiseValueCanceled();
						    return true;
						}
						break;
				}
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		/// <summary>
		/// Handles KeyDown from the text box and the calculator button. Unlike ProcessCmdKey, Enter
		/// raises ValueAccepted only when AcceptEnter is set, and Escape raises ValueCanceled
		/// without checking for subscribers.
		/// </summary>
		private void CalculatorKeyDown(object sender, KeyEventArgs e)
		{
			if (!e.Control && !e.Shift && !e.Alt)
			{
				switch (e.KeyCode)
				{
					case Keys.F4:
						ShowCalcClick(this, EventArgs.Empty);
						break;
					case Keys.Enter:
                        if (AcceptEnter)
                            RiseValueAccepted();
						break;
					case Keys.Escape:
				        RiseValueCanceled();
                        break;
				}
			}
		}

		private void CalcPanelSelected(object sender, EventArgs e)
		{
			// Rounds away from zero at the text box scale. With DecimalScale 2, 1.005 becomes
			// 1.01.
			Value = Math.Round(_calcPanel.Value, DecimalScale, MidpointRounding.AwayFromZero );
			// Close can throw ObjectDisposedException once the drop-down is disposed. The
			// exception is ignored so the value is still accepted.
			try
			{
				_toolDrop.Close();
			}
			catch (ObjectDisposedException)
			{
			    //already disposed
			}
		    RiseValueAccepted();
		}

		private void ShowCalcClick(object sender, EventArgs e)
		{
            _noLostFocus = true;
		    // The panel works at 10 decimal places and is seeded with the current Value. Rounding
		    // to DecimalScale happens only in CalcPanelSelected.
		    _calcPanel.DecimalScale = 10;
			_calcPanel.Clear();
			_calcPanel.Value = Value;
			_calcPanel.ResetDigits = true;
			// Anchored at the button's bottom-right corner and opens below and to the left.
			_toolDrop.Show(_showCalc, new Point(_showCalc.Width, _showCalc.Height), ToolStripDropDownDirection.BelowLeft);
			_calcPanel.Focus();
		}

        private void RiseValueAccepted() => ValueAccepted?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Lets Escape fall through to the base key handling when nobody listens for cancellation.
        /// </summary>
        private bool HaveValueCanceled() => ValueCanceled != null;
        private void RiseValueCanceled() => ValueCanceled?.Invoke(this, EventArgs.Empty);

        protected override void Dispose(bool disposing)
        {
            _toolDrop.Dispose();
            _calcPanel.Dispose();

            if (disposing && (components != null))
                components.Dispose();

            base.Dispose( disposing );
        }

        /// <summary>
        /// Builds a four-column table: the text box fills column 0, and the calculator, plus and
        /// minus buttons take auto-sized columns 1 to 3. Plus and minus start hidden.
        /// </summary>
        private void InitializeComponent()
        {
            tableLayoutPanel1 = new TableLayoutPanel();
            _plusButton = new NoFocusCueButton();
            _minusButton = new NoFocusCueButton();
            _valueTextBox = new DecimalTextBox();
            _showCalc = new NoFocusCueButton();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 4;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel1.Controls.Add(_plusButton, 2, 0);
            tableLayoutPanel1.Controls.Add(_minusButton, 3, 0);
            tableLayoutPanel1.Controls.Add(_valueTextBox, 0, 0);
            tableLayoutPanel1.Controls.Add(_showCalc, 1, 0);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 1;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Size = new Size(140, 25);
            tableLayoutPanel1.TabIndex = 4;
            // 
            // _plusButton
            // 
            _plusButton.BackgroundImageLayout = ImageLayout.Stretch;
            _plusButton.Dock = DockStyle.Left;
            _plusButton.FlatAppearance.BorderColor = SystemColors.ButtonShadow;
            _plusButton.FlatAppearance.BorderSize = 0;
            _plusButton.FlatStyle = FlatStyle.Flat;
            _plusButton.HideLeftBorder = true;
            _plusButton.HideRightBorder = false;
            _plusButton.Image = Resources.plus;
            _plusButton.Location = new Point(90, 0);
            _plusButton.Margin = new Padding(0);
            _plusButton.Name = "_plusButton";
            _plusButton.Size = new Size(25, 25);
            _plusButton.TabIndex = 5;
            _plusButton.TabStop = false;
            _plusButton.UseVisualStyleBackColor = true;
            _plusButton.Visible = false;
            // 
            // _minusButton
            // 
            _minusButton.BackgroundImageLayout = ImageLayout.Stretch;
            _minusButton.Dock = DockStyle.Left;
            _minusButton.FlatAppearance.BorderColor = SystemColors.ButtonShadow;
            _minusButton.FlatAppearance.BorderSize = 0;
            _minusButton.FlatStyle = FlatStyle.Flat;
            _minusButton.HideLeftBorder = true;
            _minusButton.HideRightBorder = false;
            _minusButton.Image = Resources.remove;
            _minusButton.Location = new Point(115, 0);
            _minusButton.Margin = new Padding(0);
            _minusButton.Name = "_minusButton";
            _minusButton.Size = new Size(25, 25);
            _minusButton.TabIndex = 4;
            _minusButton.TabStop = false;
            _minusButton.UseVisualStyleBackColor = true;
            _minusButton.Visible = false;
            // 
            // _valueTextBox
            // 
            _valueTextBox.DecimalScale = 2;
            _valueTextBox.Dock = DockStyle.Fill;
            _valueTextBox.Font = new Font("Microsoft Sans Serif", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 204);
            _valueTextBox.Location = new Point(0, 0);
            _valueTextBox.Margin = new Padding(0);
            _valueTextBox.MaxLength = 50;
            _valueTextBox.Name = "_valueTextBox";
            _valueTextBox.Size = new Size(65, 25);
            _valueTextBox.TabIndex = 3;
            _valueTextBox.Text = "0,00";
            _valueTextBox.TextAlign = HorizontalAlignment.Right;
            _valueTextBox.Value = 0M;
            _valueTextBox.KeyDown += CalculatorKeyDown;
            // 
            // _showCalc
            // 
            _showCalc.BackgroundImageLayout = ImageLayout.Stretch;
            _showCalc.Dock = DockStyle.Left;
            _showCalc.FlatAppearance.BorderColor = SystemColors.ButtonShadow;
            _showCalc.FlatAppearance.BorderSize = 0;
            _showCalc.FlatStyle = FlatStyle.Flat;
            _showCalc.HideLeftBorder = true;
            _showCalc.HideRightBorder = false;
            _showCalc.Image = Resources.calc;
            _showCalc.Location = new Point(65, 0);
            _showCalc.Margin = new Padding(0);
            _showCalc.Name = "_showCalc";
            _showCalc.Size = new Size(25, 25);
            _showCalc.TabIndex = 2;
            _showCalc.TabStop = false;
            _showCalc.UseVisualStyleBackColor = true;
            _showCalc.Click += ShowCalcClick;
            _showCalc.KeyDown += CalculatorKeyDown;
            // 
            // Calculator
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tableLayoutPanel1);
            Name = "Calculator";
            Size = new Size(140, 25);
            tableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
