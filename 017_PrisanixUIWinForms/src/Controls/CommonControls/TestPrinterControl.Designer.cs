namespace Prisanix.UI.WinForms.Controls.CommonControls
{
	partial class TestPrinterControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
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
			this._getDeviceInfoButton = new System.Windows.Forms.Button();
			this.label5 = new System.Windows.Forms.Label();
			this._deviceInfoTextBox = new System.Windows.Forms.TextBox();
			this._testDocTypeComboBox = new System.Windows.Forms.ComboBox();
			this.label18 = new System.Windows.Forms.Label();
			this._testPrinterButton = new System.Windows.Forms.Button();
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.tableLayoutPanel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// _getDeviceInfoButton
			// 
			this.tableLayoutPanel1.SetColumnSpan(this._getDeviceInfoButton, 2);
			this._getDeviceInfoButton.Dock = System.Windows.Forms.DockStyle.Fill;
			this._getDeviceInfoButton.Location = new System.Drawing.Point(115, 338);
			this._getDeviceInfoButton.Name = "_getDeviceInfoButton";
			this._getDeviceInfoButton.Size = new System.Drawing.Size(408, 29);
			this._getDeviceInfoButton.TabIndex = 64;
			this._getDeviceInfoButton.Text = "#DeviceConfigForm/TestPrinter/GetInformation";
			this._getDeviceInfoButton.UseVisualStyleBackColor = true;
			this._getDeviceInfoButton.Click += new System.EventHandler(this.GetDeviceInfoButtonClick);
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.tableLayoutPanel1.SetColumnSpan(this.label5, 2);
			this.label5.Dock = System.Windows.Forms.DockStyle.Fill;
			this.label5.Location = new System.Drawing.Point(3, 35);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(369, 20);
			this.label5.TabIndex = 65;
			this.label5.Text = "#DeviceConfigForm/TestPrinter/DeviceInfo";
			// 
			// _deviceInfoTextBox
			// 
			this.tableLayoutPanel1.SetColumnSpan(this._deviceInfoTextBox, 3);
			this._deviceInfoTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this._deviceInfoTextBox.Location = new System.Drawing.Point(5, 60);
			this._deviceInfoTextBox.Margin = new System.Windows.Forms.Padding(5);
			this._deviceInfoTextBox.Multiline = true;
			this._deviceInfoTextBox.Name = "_deviceInfoTextBox";
			this._deviceInfoTextBox.ReadOnly = true;
			this._deviceInfoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this._deviceInfoTextBox.Size = new System.Drawing.Size(516, 270);
			this._deviceInfoTextBox.TabIndex = 63;
			// 
			// _testDocTypeComboBox
			// 
			this._testDocTypeComboBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this._testDocTypeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._testDocTypeComboBox.FormattingEnabled = true;
			this._testDocTypeComboBox.Location = new System.Drawing.Point(115, 6);
			this._testDocTypeComboBox.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
			this._testDocTypeComboBox.Name = "_testDocTypeComboBox";
			this._testDocTypeComboBox.Size = new System.Drawing.Size(257, 21);
			this._testDocTypeComboBox.TabIndex = 60;
			// 
			// label18
			// 
			this.label18.AutoSize = true;
			this.label18.Dock = System.Windows.Forms.DockStyle.Left;
			this.label18.Location = new System.Drawing.Point(3, 3);
			this.label18.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(106, 32);
			this.label18.TabIndex = 62;
			this.label18.Text = "#DeviceConfigForm/TestPrinter/TestTask";
			this.label18.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _testPrinterButton
			// 
			this._testPrinterButton.Dock = System.Windows.Forms.DockStyle.Fill;
			this._testPrinterButton.Location = new System.Drawing.Point(378, 3);
			this._testPrinterButton.Name = "_testPrinterButton";
			this._testPrinterButton.Size = new System.Drawing.Size(145, 29);
			this._testPrinterButton.TabIndex = 61;
			this._testPrinterButton.Text = "#DeviceConfigForm/TestPrinter/TestPrint";
			this._testPrinterButton.UseVisualStyleBackColor = true;
			this._testPrinterButton.Click += new System.EventHandler(this.TestPrinterButtonClick);
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.ColumnCount = 3;
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 70F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
			this.tableLayoutPanel1.Controls.Add(this.label18, 0, 0);
			this.tableLayoutPanel1.Controls.Add(this._getDeviceInfoButton, 1, 3);
			this.tableLayoutPanel1.Controls.Add(this._testDocTypeComboBox, 1, 0);
			this.tableLayoutPanel1.Controls.Add(this._deviceInfoTextBox, 0, 2);
			this.tableLayoutPanel1.Controls.Add(this.label5, 0, 1);
			this.tableLayoutPanel1.Controls.Add(this._testPrinterButton, 2, 0);
			this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.RowCount = 4;
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35F));
			this.tableLayoutPanel1.Size = new System.Drawing.Size(526, 370);
			this.tableLayoutPanel1.TabIndex = 66;
			// 
			// TestPrinterControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.tableLayoutPanel1);
			this.Name = "TestPrinterControl";
			this.Size = new System.Drawing.Size(526, 370);
			this.tableLayoutPanel1.ResumeLayout(false);
			this.tableLayoutPanel1.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
		private System.Windows.Forms.Button _getDeviceInfoButton;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox _deviceInfoTextBox;
		private System.Windows.Forms.ComboBox _testDocTypeComboBox;
		private System.Windows.Forms.Label label18;
		private System.Windows.Forms.Button _testPrinterButton;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
	}
}
