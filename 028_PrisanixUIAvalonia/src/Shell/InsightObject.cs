/*
 * Avalonia user control whose code here only builds its XAML content when it is constructed.
 */
using Dapper;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

using Prisanix.UI.Views;
using Prisanix.Data.Core;
using Prisanix.Data.Models;
using Prisanix.UI.Module.Controls;
using Prisanix.Licensing.Core;
using Prisanix.UI.Avalonia.Services;
using Prisanix.UI.Business;
using Prisanix.UI.Business.Services;
using Prisanix.UI.Module.Controls;
using Prisanix.UI.Base;
using Prisanix.UI.Configuration;
using Prisanix.UI.Services.Builds;
using NiL.JS.Extensions;
using Serilog.Filters;
using Lazy = System.Lazy<Prisanix.Data.Core.AppDesign>;
using Serilog.Filters;
using Prisanix.Data.Core;
using Prisanix.Data.Core.Services;
using Avalonia.Media.Imaging;

namespace Prisanix.UI.Avalonia.Shell;

public partial class InsightObject: UserControl 
{
    public InsightObject()
	{
		// InitializeComponent loads the control's XAML, so any named child is available only after
		// this call.
		InitializeComponent();
  }
}
