using Avalonia.Controls;

namespace Prisanix.UI.Avalonia.Controls.Period;

/// <summary>Hosts a <see cref="PeriodControl"/> whose DataContext is a <see cref="PeriodViewModel"/>.</summary>
public class Period : ContentControl
{
}
