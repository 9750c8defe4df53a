/*
 * Avalonia dialog window whose content follows its Profile property: a class-wide change handler,
 * registered in the static constructor, rebuilds the panel whenever a new profile arrives. Only
 * the Builds option replaces the content, with a BuildsDialogContent for that profile; the other
 * options leave it as it is.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;

using Prisanix.Data.Models;
using Prisanix.Termin;
using Prisanix.Licensing;
using Prisanix.Licensing.Core;
using Prisanix.UI.Base.UI;
using Prisanix.UI.Avalonia;
using Prisanix.UI.Avalonia.Managers;
using Prisanix.UI.Avalonia.Services;
using Prisanix.UI.Business;
using Prisanix.UI.Business.Services;
using Prisanix.UI.Module.Controls;

namespace Prisanix.UI.Avalonia.Views;

public partial class Dialog : Window
{
    public static readonly StyledProperty<DialogProfileCore?> ProfileProperty = AvaloniaProperty.Register<Dialog, DialogProfileCore?>(nameof(Profile));

	static Dialog()
    {
		ProfileProperty.Changed.AddClassHandler<Dialog>((item,p) => Update(item,p));
	}

	public Dialog()
	{
		InitializeComponent();
	}
	/// <summary>
	/// This sets DataContext rather than Profile, so it does not trigger the content update.
	/// </summary>
	public Dialog(DialogProfileCore profile) : this()
	{
		DataContext = profile;
	}

	public DialogProfileCore? Profile
	{
        get { return GetValue(ProfileProperty); }
		set { SetValue(ProfileProperty, value); }
	}
	private static void Update(AvaloniaObject item,AvaloniaPropertyChangedEventArgs val)
    {
		var panel = item as Dialog;
        // A null new value skips both the content change and the log entry.
        if (val.NewValue is DialogProfileCore profile
                && profile is not null)
		{
                switch (profile.Options)
                {
                    case Options.Builds:
                        // Clearing first keeps exactly one content control in the panel across
                        // repeated changes.
                        panel!.panel.Children.Clear();
                        panel!.panel.Children.Add(new BuildsDialogContent(profile));
                        break;
                    case Options.OpenProject:
                        break;
                    case Options.SaveToFile:
                        break;
                    case Options.Capturing:
                        break;
                    case Options.Comparing:
                        break;
                }
                NLogger.Architect($"DataContext PropertyChanged: {item}", val.ToString() ?? "");
        }
    }
}
