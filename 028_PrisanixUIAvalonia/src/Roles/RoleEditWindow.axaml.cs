/*
 * Wires the role editor window to a view model: it builds the view model with a dialog service
 * that receives this window, gives the marker and permission lists their own data contexts, and
 * maps each refresh event to the matching grid's RefreshStates. Callers use Load to fill the
 * editor, then read Result, which comes straight from the view model.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Roles
{
    /// <summary>
    /// Avalonia-редактор записи роли: интерфейсы, наборы прав, маркеры
    /// и права доступа к константам, справочникам и документам.
    /// </summary>
    public partial class RoleEditWindow : Window
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public RoleEditWindow()
        {
            // This must run first, because the named controls used below only exist after the
            // markup is loaded.
            InitializeComponent();

            ViewModel = new RoleEditViewModel(new AvaloniaDialogService(this));
            DataContext = ViewModel;

            // Списки маркеров и прав получают собственные контексты данных:
            MarkersList.DataContext = ViewModel.MarkerChecks;
            ConstantPermissionsList.DataContext = ViewModel.ConstantPermissions;
            DictionaryPermissionsList.DataContext = ViewModel.DictionaryPermissions;
            DocumentPermissionsList.DataContext = ViewModel.DocumentPermissions;

            // Each handler ignores the event arguments and only makes its grid re-read its states.
            ViewModel.InterfacesRefreshRequested += (_, _) => InterfacesGrid.RefreshStates();
            ViewModel.PermissionsSetsRefreshRequested += (_, _) => PermissionsSetsGrid.RefreshStates();
            ViewModel.ConstantsRefreshRequested += (_, _) => ConstantsGrid.RefreshStates();
            ViewModel.DictionariesRefreshRequested += (_, _) => DictionariesGrid.RefreshStates();
            ViewModel.DocumentsRefreshRequested += (_, _) => DocumentsGrid.RefreshStates();
            ViewModel.DictionaryPropertiesRefreshRequested += (_, _) => DictPropertiesGrid.RefreshStates();
            ViewModel.DocumentPropertiesRefreshRequested += (_, _) => DocPropertiesGrid.RefreshStates();
            ViewModel.CloseRequested += (_, result) =>
            {
                // With a value, the window closes and returns that value as its dialog result;
                // with null, it closes with no result.
                if (result.HasValue)
                    Close(result.Value);
                else
                    Close();
            };
        }

        /// <summary>
        /// Модель представления окна.
        /// </summary>
        public RoleEditViewModel ViewModel { get; }

        /// <summary>
        /// Результат диалога.
        /// </summary>
        public Role Result => ViewModel.Result;

        /// <summary>
        /// Загрузка состояния под диалог.
        /// </summary>
        public void Load(Role role, List<Interface> interfaces)
        {
            // Load only passes its arguments to the view model.
            ViewModel.Load(role, interfaces);
        }
    }
}
