using System;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ViewModels;

namespace Prisanix.UI.Avalonia.Forms;

/// <summary>
/// Диалог «О программе»: иконка, версия, ссылки и кнопки License/OK.
/// Привязан к <see cref="AboutViewModel"/>; логику просмотра и закрытия
/// вычисляет ViewModel, окно только отображает данные и решает, что
/// делать с результатом.
/// </summary>
public partial class AboutWindow : Window
{
   public AboutWindow()
   {
      InitializeComponent();

      ViewModel = new AboutViewModel();
      DataContext = ViewModel;

      // The view model only raises the request; this window does the closing.
      ViewModel.CloseRequested += (_, _) => Close();
      // The license dialog opens modally, owned by this window, which stays open but blocked until
      // it closes.
      ViewModel.LicenseRequested += async (_, _) =>
         await new LicenseWindow().ShowDialog(this);
   }

   /// <summary>
   /// ViewModel окна «О программе».
   /// </summary>
   public AboutViewModel ViewModel { get; }
}
