using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Prisanix.UI.Avalonia.EventLog;

public partial class EventLogView : UserControl
{
	public EventLogView()
	{
		InitializeComponent();
	}
}
