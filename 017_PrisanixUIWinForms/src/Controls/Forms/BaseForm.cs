/*
 * Base window for metadata-driven forms: content sits in a fill-docked panel above a hidden
 * console pane. Before display, ProcessParameters and ApplyDeclareParams fill the adapter's
 * FormContext from service defaults, declared params and per-user saved values. OnLoad restores
 * the saved size, localizes once, clamps modal forms to the primary screen's working area and
 * focuses a control after a short delay. Barcode scans and key shortcuts are routed into adapter
 * actions, and "Closing" actions may veto a close. OnClosed writes the size and the SaveParams
 * values back through the repository, keyed by the current user code and the form metadata name.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Params;
using Prisanix.Services;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
  public class BaseForm : Form
  {
    /// <summary>
    /// Set on any resize while modal, including the size restore in OnLoad; OnClosed saves the size
    /// only when it is true.
    /// </summary>
    private bool _wasResize;
    /// <summary>
    /// True when ProcessParameters loaded saved values, so OnClosed still writes on close even if
    /// nothing is collected, storing null in place of the old set.
    /// </summary>
    private bool _wasStartParameters;
    /// <summary>
    /// One-shot guard: ActivateFirstControl does its work only on the first call.
    /// </summary>
    private bool _firstActivated = true;
    private bool _localizedAndAdjusted;
    /// <summary>
    /// Consulted by ProcessCmdKey after the built-in shortcuts; returning true marks the key
    /// handled, and a null hook counts as not handled.
    /// </summary>
    public Func<Keys, bool> CustomProcessCmdKeys;

    public BaseForm()
    {
      InitializeComponent();
      // Keeps the splitter visible exactly when the console is, so the splitter never shows
      // without its pane.
      _consoleControl.VisibleChanged += (sender, args) => { _consoleSplitter.Visible = _consoleControl.Visible; };
    }

    public FormContext Context { get; set; }
    public BaseControlAdapter Root { get; set; }
    public bool IsInRequest { get; set; }
    public bool SkipParamsSave { get; set; }
    public bool SkipAutoFocus { get; set; }
    public bool ForceAdjustSize { get; set; }

    /// <summary>
    /// Root that ActivateFirstControl searches for the initial focus target; derived forms can
    /// point it elsewhere.
    /// </summary>
    public virtual Control Content
    {
      get { return ContainerPanel; }
    }

    public void LocalizeAndAdjust()
    {
      // Runs once per form; later calls, including the one from OnLoad, return at once.
      if( _localizedAndAdjusted )
        return;
      _localizedAndAdjusted = true;
      LocalHelper.LocalizeForm( this );
      DpiHelper.AdjustForm( this, Root?.BaseMetadata != null, ForceAdjustSize );
    }

    protected override void OnLoad( EventArgs e )
    {
      base.OnLoad(e);
      // Subscribed before the KApp.Context check, so the form hears scans even when it returns
      // early below.
      ApplicationBootstrap.BarCodeScaner += OnBarCodeScaner;
      if (KApp.Context == null)
        return;

      var FormSizeData = Root?.BaseMetadata as FormMetadata;
      // Restore applies only to modal, resizable forms with FormMetadata, the same condition
      // OnClosed uses when saving.
      if (FormSizeData != null && Modal && FormBorderStyle != FormBorderStyle.FixedDialog)
      {
        var savedParam = KApp.Context.Repository.GetParam("FormSize", KApp.Context.Users.CurrentUser.Code, FormSizeData.Name) as FormSizeMetadata;
        if (savedParam != null)
        {
          // Floors are 200 high and 300 wide; the form is then centered on its screen's bounds,
          // e.g. 800x600 on 1920x1080 gives (560, 240).
          Height = Math.Max(200, savedParam.Height);
          Width = Math.Max(300, savedParam.Width);
          Screen scr = Screen.FromControl(this);
          Location = new System.Drawing.Point((scr.Bounds.Width - Width) / 2, (scr.Bounds.Height - Height) / 2);
        }
      }

      // Runs after the size restore and before the clamps, so the clamps see the localized,
      // DPI-adjusted size.
      LocalizeAndAdjust();

      if (Modal)
      {
        // A modal form taller than the working area is cut to it and moved to the top, e.g. 1200
        // on a 1040 area becomes 1040 at Top 0.
        if (this.Height > Screen.PrimaryScreen.WorkingArea.Height)
        {
          this.Height = Screen.PrimaryScreen.WorkingArea.Height;
          this.Top = 0;
        }
      }
      if (Modal)
      {
        if (this.Width > Screen.PrimaryScreen.WorkingArea.Width)
        {
          this.Width = Screen.PrimaryScreen.WorkingArea.Width;
          this.Left = 0;
        }
      }

      if (!SkipAutoFocus)
      {
        // The continuation runs on the UI synchronization context about 200 ms after load, so
        // focus is set on the UI thread once the form is shown.
        System.Threading.Tasks.Task.Run(async () => await System.Threading.Tasks.Task.Delay(200)).ContinueWith((task) =>
        {
          ActivateFirstControl();
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
      }
    }

    /// <summary>
    /// Only the form that contains focus reacts. Non-empty codes are stored in "ScanerData"; an
    /// empty code still raises "ScanerRead" with the previous value. Failures go to the console and
    /// the log, not to the caller.
    /// </summary>
    protected virtual void OnBarCodeScaner(string barCode)
    {
      if (!ContainsFocus || Context == null)
        return;

      try
      {
        if (!string.IsNullOrEmpty(barCode))
        {
          Context["ScanerData"] = barCode;
        }
        RaiseEvent("ScanerRead", Root);
      }
      catch (Exception exception)
      {
        ApplicationBootstrap.WriteToConsole(this,
          new Console.ConsoleMessage()
          {
            Type = Console.MessageType.Error,
            Message = exception.Message,
            Details = exception.ToString()
          });
        KApp.Context.Log.WriteError(exception);
      }
    }

    public virtual void ContextOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs p)
    {

    }

    protected override void OnResize( EventArgs e )
    {
      if (Modal)
        _wasResize = true;
      base.OnResize(e);
    }

    /// <summary>
    /// For each service method the adapter uses, adds missing param fields and copies the method's
    /// non-null values in. Saved per-user values are applied afterwards, so they override those
    /// values. Auto report preview skips the saved values.
    /// </summary>
    internal void ProcessParameters( BaseControlAdapter adapter )
    {
      foreach ( var node in adapter.GetUsedServiceMethods() )
      {
        var method = KApp.Context.Services.GetService( node.ServiceName ).CreateContext( node.Name );
        foreach ( var param in node.Params )
        {
          if ( !adapter.FormContext.HaveProperty( param.Name ) )
          {
            var field = BaseService.CreateFieldByParam( param, KApp.Context );
            if ( field != null )
            {
              adapter.FormContext.AddProperty( field );
            }
          }

          if ( !method[ param.Name ].IsNull() )
          {
            // Copies the value unless it is a DateTime during auto report preview.
            if ( !( method[ param.Name ].GetValue() is DateTime ) || !adapter.FormContext.IsAutoReportPreview )
            {
              adapter.FormContext[ param.Name ].SetValue( method[ param.Name ].GetValue() );
            }
          }
        }
      }

      if ( !( adapter.BaseMetadata is FormMetadata ) )
        return;

      var formMetadata = (FormMetadata) adapter.BaseMetadata;
      if ( KApp.Context != null && !adapter.FormContext.IsAutoReportPreview )
      {
        var parameters = KApp.Context.Repository.GetParam( formMetadata.GetType().Name, KApp.Context.Users.CurrentUser.Code, formMetadata.Name );

        if ( parameters != null )
       {
          adapter.FormContext.FillFromParametrizedObject( parameters );
          _wasStartParameters = true;
        }
      }
    }

    /// <summary>
    /// Declared params get a field if missing. The value source is chosen in priority order:
    /// constant, then localized text, then literal Value; with none, the field keeps its current
    /// value.
    /// </summary>
    internal static void ApplyDeclareParams( FormMetadata formMetadata, FormContext formContext )
    {
      if ( formMetadata == null || formContext == null || KApp.Context == null )
        return;
      foreach ( var declareParam in formMetadata.DeclareParams )
      {
        var field = BaseService.CreateFieldByParam( new ServiceMethodParamMetadata( declareParam.Name, declareParam.Type,
          declareParam.ObjectName, null, null, false, false ) { Scale = declareParam.Scale }, KApp.Context );
        if ( field == null )
          continue;
        if ( !formContext.HaveProperty( declareParam.Name ) )
          formContext.AddProperty( field );
        if ( declareParam.HaveParam( p => p.FromConstant ) )
          formContext[ field.FieldName ].SetValue( KApp.Context.Repository.GetConstants()[ declareParam.FromConstant ].GetValue() );
        else if ( declareParam.HaveParam( p => p.FromLocalization ) )
          formContext[ field.FieldName ].SetValue( LocalHelper.LocalizeText( declareParam.FromLocalization ) );
        else if ( declareParam.HaveParam( p => p.Value ) )
          formContext[ field.FieldName ].SetValue( declareParam.Value );
      }
    }

    /// <summary>
    /// Null values are stored as the "[NULL]" marker. Params absent from Context are skipped.
    /// </summary>
    protected override void OnClosed( EventArgs e )
    {
      if (KApp.Context != null)
      {
        ApplicationBootstrap.BarCodeScaner -= OnBarCodeScaner;
        if (!SkipParamsSave)
        {
          var formMetadata = Root?.BaseMetadata as FormMetadata;
          if (formMetadata != null)
          {
            if (Modal && FormBorderStyle != FormBorderStyle.FixedDialog && _wasResize)
            {
              KApp.Context.Repository.SetParam("FormSize", KApp.Context.Users.CurrentUser.Code, formMetadata.Name, 
                new FormSizeMetadata()
                {
                  Height = Height,
                  Width = Width
                });
            }
            var pars = new SavedFormParameters();

            foreach (var savedParam in formMetadata.SaveParams)
            {
              if (Context.HaveProperty(savedParam.Name))
                pars.SetParam(savedParam.Name, Context[savedParam.Name].IsNull() ? "[NULL]" : Context[savedParam.Name].GetValue());
            }

            // Writes when values were collected, or to overwrite start parameters with null when
            // none were.
            if (_wasStartParameters || pars.Parameters.Count > 0)
              KApp.Context.Repository.SetParam(formMetadata.GetType().Name, KApp.Context.Users.CurrentUser.Code, formMetadata.Name, pars.Parameters.Count > 0 ? pars : null);
          }
        }
      }
      base.OnClosed(e);
    }

    /// <summary>
    /// Pre-order walk: each adapter runs its actions before its children; results are ignored.
    /// </summary>
    protected void RaiseEvent( string eventType, BaseControlAdapter adapter )
    {
      adapter.TryToDoActions( eventType, true );
      foreach ( var child in adapter.Children )
        RaiseEvent( eventType, child );
    }

    protected override bool ProcessCmdKey( ref Message msg, Keys keyData )
    {
      // Escape, Ctrl+W and Ctrl+F4 cancel and close when the form is modal, there is no MainForm,
      // or the windows manager is visible. Otherwise they return false without passing the key to
      // the base.
      if( keyData == Keys.Escape || keyData == (Keys.Control|Keys.W) || keyData == (Keys.Control | Keys.F4) )
      {
        var mainForm = ControlsHelper.MainForm as MainForm;
        if( Modal || mainForm == null || mainForm.IsWindowsManagerVisible() )
        {
          DialogResult = DialogResult.Cancel;
          TryClose();
          return true;
        }
        return false;
      }
      if( keyData == (Keys.Control | Keys.Tab) )
      {
        CommonWindowsManager.Instance.SwitchToNextRoundWindow( this, false );
        return true;
      }
      // Exact match, so Ctrl+Shift+Tab cycles backwards while Ctrl+Tab above cycles forwards.
      if( keyData == (Keys.Control | Keys.Tab | Keys.Shift) )
      {
        CommonWindowsManager.Instance.SwitchToNextRoundWindow( this, true );
        return true;
      }
      if( CustomProcessCmdKeys?.Invoke( keyData ) ?? false )
        return true;
      return base.ProcessCmdKey( ref msg, keyData );
    }

    public void WriteToConsole( Console.ConsoleMessage message )
    {
      _consoleControl.Visible = true;
      // The designer gives the console height 0, so the first write gives it 150.
      if( _consoleControl.Height < 10 )
        _consoleControl.Height = 150;
      _consoleControl.WriteToConsole( message );
    }

    public void ActivateFirstControl()
    {
      if( _firstActivated )
      {
        // A designated start-focus control is preferred over the first tab stop; the guard is
        // cleared even when neither is found.
        var startFocusControl = ControlsHelper.FindStartFocusControl( Content ) ??
          ControlsHelper.FindFirstTabStopControl( Content );
        if( startFocusControl != null )
          startFocusControl.Focus();
        _firstActivated = false;
      }
    }

    protected void ClearErrors()
    {
      _errorProvider.Clear();
    }

    /// <summary>
    /// Switches enclosing tabs so the marked control is visible before it takes focus.
    /// </summary>
    protected void ShowErrorOn(Control ctrl, string message)
    {
      _errorProvider.SetIconAlignment( ctrl, ErrorIconAlignment.MiddleLeft );
      _errorProvider.SetError( ctrl, message );
      ChangeTabs( ctrl, null );
      ctrl.Focus();
    }

    /// <summary>
    /// Walks up the parents, carrying the nearest TabPage; on reaching its TabControl it selects
    /// that page and resets, so nested tabs open from inner to outer. Example: the control sits in
    /// page A of T1, which sits in page B of T2; T1 selects A, then T2 selects B, and the walk
    /// stops at the Form.
    /// </summary>
    private void ChangeTabs( Control ctrl, TabPage page )
    {
      if( ctrl.Parent == null || ctrl.Parent is Form )
        return;
      var tabControl = ctrl.Parent as TabControl;
      if( tabControl != null && page != null )
      {
        tabControl.SelectedTab = page;
        page = null;
      }
      page = page ?? ctrl.Parent as TabPage;
      ChangeTabs( ctrl.Parent, page );
    }

    /// <summary>
    /// With no Root there are no actions, so opening is allowed.
    /// </summary>
    public bool RaiseBeforeOpen( BaseForm baseForm )
    {
      return Root == null || Root.TryToDoActions( "BeforeOpen", baseForm: baseForm );
    }

    protected override void OnClosing( System.ComponentModel.CancelEventArgs e )
    {
      // Closing actions get this form as a parameter and cancel the close by returning false.
      if( Root != null )
      {
        // The actions run synchronously, so a service call or a dialog among them can still
        // cancel the close. A Closing action returning false cancels the close.
        var result = Root.TryToDoActions( "Closing", false, this );
        e.Cancel = !result;
      }
      base.OnClosing( e );
    }

    /// <summary>
    /// Recursive; All stops at the first failing child, so only one error is shown and focused at a
    /// time.
    /// </summary>
    protected bool Validate(BaseControlAdapter adapter)
    {
      if (adapter == null)
        return true;
      if (adapter.IsRequired() && adapter.IsEmpty())
      {
        var ctrl = (Control)adapter.GetControl();
        ctrl.Focus();
        ShowErrorOn(ctrl, "Поле обязательно для заполнения");
        return false;
      }
      return adapter.Children.All(Validate);
    }

    /// <summary>
    /// True only when the root metadata is a FormMetadata with a non-empty HelpUrl.
    /// </summary>
    internal bool HelpUpdate()
    {
      return !string.IsNullOrEmpty((Root?.BaseMetadata as FormMetadata)?.HelpUrl);
    }

    public void OpenHelp()
    {
      if( HelpUpdate() )
      {
        var formMetadata = Root?.BaseMetadata as FormMetadata;
        OpenUrl( formMetadata?.HelpUrl );
      }
    }

    /// <summary>
    /// Null or empty URLs are ignored.
    /// </summary>
    public void OpenUrl( string url = null)
    {
      if (!string.IsNullOrEmpty(url))
      {
        LinkHelper.OpenUrl(url);
      }
    }

    /// <summary>
    /// Overridable close; this version always reports true, even when a Closing action cancels the
    /// close.
    /// </summary>
    public virtual bool TryClose()
    {
      Close();
      return true;
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing && components != null )
      {
        components.Dispose();
      }
      base.Dispose( disposing );
    }

    #region Windows Form Designer generated code


    /// <summary>
    /// Docking order: the console and splitter take the bottom, and the panel fills the rest; the
    /// console starts hidden at height 0.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.ContainerPanel = new System.Windows.Forms.Panel();
      this._errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
      this._consoleControl = new Prisanix.UI.WinForms.Controls.ConsoleControl();
      this._consoleSplitter = new System.Windows.Forms.Splitter();
      ((System.ComponentModel.ISupportInitialize)(this._errorProvider)).BeginInit();
      this.SuspendLayout();
      // 
      // ContainerPanel
      // 
      this.ContainerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.ContainerPanel.Location = new System.Drawing.Point(0, 0);
      this.ContainerPanel.Name = "ContainerPanel";
      this.ContainerPanel.Size = new System.Drawing.Size(534, 489);
      this.ContainerPanel.TabIndex = 0;
      // 
      // _errorProvider
      // 
      this._errorProvider.ContainerControl = this;
      // 
      // _consoleControl
      // 
      this._consoleControl.Dock = System.Windows.Forms.DockStyle.Bottom;
      this._consoleControl.Location = new System.Drawing.Point(0, 492);
      this._consoleControl.Name = "_consoleControl";
      this._consoleControl.ShowHideButton = true;
      this._consoleControl.Size = new System.Drawing.Size(534, 0);
      this._consoleControl.TabIndex = 1;
      this._consoleControl.Visible = false;
      // 
      // _consoleSplitter
      // 
      this._consoleSplitter.Dock = System.Windows.Forms.DockStyle.Bottom;
      this._consoleSplitter.Location = new System.Drawing.Point(0, 489);
      this._consoleSplitter.Name = "_consoleSplitter";
      this._consoleSplitter.Size = new System.Drawing.Size(534, 3);
      this._consoleSplitter.TabIndex = 2;
      this._consoleSplitter.TabStop = false;
      this._consoleSplitter.Visible = false;
      // 
      // BaseForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(534, 492);
      this.Controls.Add(this.ContainerPanel);
      this.Controls.Add(this._consoleSplitter);
      this.Controls.Add(this._consoleControl);
      this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.Name = "BaseForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "BaseForm";
      ((System.ComponentModel.ISupportInitialize)(this._errorProvider)).EndInit();
      this.ResumeLayout(false);

    }
    #endregion
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Protected so derived forms can place their content in it; Content returns it by default.
    /// </summary>
    protected System.Windows.Forms.Panel ContainerPanel;
    private System.Windows.Forms.ErrorProvider _errorProvider;
    private ConsoleControl _consoleControl;
    private System.Windows.Forms.Splitter _consoleSplitter;
  }
}
