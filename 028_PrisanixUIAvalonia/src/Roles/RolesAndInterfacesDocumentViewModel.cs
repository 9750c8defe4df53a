/*
 * This view model backs a document that lists interfaces and roles. It lets the user add, edit,
 * copy, delete, export and import entries, and writes accepted changes to the configuration
 * repository of the application context. Initialize fills both lists from the user subsystem,
 * swapping in any stored config with the same code, and then selects the first entry. Editing and
 * file choice go through callbacks that the view assigns; a command whose callback is null returns
 * without doing anything. The lists are plain List instances, so the view learns of changes only
 * through the two refresh events. NotifyCommands re-evaluates command availability after the
 * selection or the lists change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Core;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Shell;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Roles;

/// <summary>
/// Document of roles and interfaces.
/// </summary>
public partial class RolesAndInterfacesDocumentViewModel : ShellDocumentViewModel
{
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Backs Interfaces and is indexed by SelectedInterfaceIndex; changes to it are not observable,
    /// so every mutation is followed by InterfacesRefreshRequested.
    /// </summary>
    private readonly List<InterfaceListItem> _interfaces = new();
    private readonly List<RoleListItem> _roles = new();

    /// <summary>
    /// Position in _interfaces, with -1 meaning no selection; the generated setter calls
    /// OnSelectedInterfaceIndexChanged only when the value actually changes.
    /// </summary>
    [ObservableProperty]
    private int _selectedInterfaceIndex = -1;

    [ObservableProperty]
    private int _selectedRoleIndex = -1;

    /// <summary>
    /// Initializes a roles and interfaces document.
    /// </summary>
    /// <param name="dialogs">Notification/confirmation dialog service.</param>
    public RolesAndInterfacesDocumentViewModel(IDialogService dialogs) : base(L.Get("#RolesAndInterfaces/Title"))
    {
        // The dialog service is required because both delete commands ask for confirmation through
        // it.
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
    }

    /// <summary>
    /// Gets the interface list.
    /// </summary>
    /// <returns>Collection of interface items.</returns>
    public List<InterfaceListItem> Interfaces => _interfaces;

    /// <summary>
    /// Gets the role list.
    /// </summary>
    /// <returns>Collection of role items.</returns>
    public List<RoleListItem> Roles => _roles;

    /// <summary>
    /// Gets or sets an asynchronous editor callback for an interface model.
    /// </summary>
    /// <returns>Returns <see cref="EditInterfaceAsync"/> result.</returns>
    public Func<Interface, Task<Interface?>>? EditInterfaceAsync { get; set; }

    /// <summary>
    /// Gets or sets an asynchronous editor callback for a role model.
    /// </summary>
    /// <returns>Returns <see cref="EditRoleAsync"/> result.</returns>
    public Func<Role, IReadOnlyList<Interface>, Task<Role?>>? EditRoleAsync { get; set; }

    /// <summary>
    /// Gets or sets the storage file opening callback.
    /// </summary>
    /// <returns>Returns <see cref="OpenFileAsync"/> result.</returns>
    public Func<string, string, Task<string?>>? OpenFileAsync { get; set; }

    /// <summary>
    /// Gets or sets the storage file saving callback.
    /// </summary>
    /// <returns>Returns <see cref="SaveFileAsync"/> result.</returns>
    public Func<string, string, string, Task<string?>>? SaveFileAsync { get; set; }

    /// <summary>
    /// Occurs when the interface items must be refreshed in the view.
    /// </summary>
    public event EventHandler? InterfacesRefreshRequested;

    /// <summary>
    /// Occurs when the role items must be refreshed in the view.
    /// </summary>
    public event EventHandler? RolesRefreshRequested;

    /// <summary>
    /// Loads the interfaces and roles from the core repository.
    /// </summary>
    public void Initialize()
    {
        // Without a context or user subsystem, the method returns early: the lists keep their
        // contents and no events are raised.
        var context = Prisanix.KApp.Context;
        if (context?.Users == null)
        {
            return;
        }

        _interfaces.Clear();
        var interfaces = context.Users.Interfaces.ToList();
        // A stored config replaces the built-in interface with the same Code; if several match,
        // the last one wins. Stored interfaces with no built-in counterpart are not added.
        var storedInterfaces = context.Repository.GetConfigs("int").OfType<Interface>().ToList();
        for (var index = 0; index < interfaces.Count; index++)
        {
            foreach (var storedInterface in storedInterfaces)
            {
                if (interfaces[index].Code == storedInterface.Code)
                {
                    interfaces[index] = storedInterface;
                }
            }
        }

        foreach (var item in interfaces)
        {
            _interfaces.Add(new InterfaceListItem(item));
        }

        // The selection goes to the first item, or to -1 when the list is empty, so the Current
        // properties never start out of range.
        SelectedInterfaceIndex = _interfaces.Count > 0 ? 0 : -1;
        InterfacesRefreshRequested?.Invoke(this, EventArgs.Empty);

        _roles.Clear();
        // Skip(1) leaves the first entry of UserRoles out of the editable list; stored roles are
        // then merged by Code in the same way as interfaces.
        var roles = context.Users.UserRoles.Skip(1).ToList();
        var storedRoles = context.Repository.GetConfigs("role").OfType<Role>().ToList();
        for (var index = 0; index < roles.Count; index++)
        {
            foreach (var storedRole in storedRoles)
            {
                if (roles[index].Code == storedRole.Code)
                {
                    roles[index] = storedRole;
                }
            }
        }

        foreach (var role in roles)
        {
            _roles.Add(new RoleListItem(role));
        }

        SelectedRoleIndex = _roles.Count > 0 ? 0 : -1;
        RolesRefreshRequested?.Invoke(this, EventArgs.Empty);
        // The explicit call is needed because the index setters raise no change when the value
        // stays the same, for example 0 before and after a reload.
        NotifyCommands();
    }

    /// <summary>
    /// The range check makes a stale index yield null, so every command guard treats it as no
    /// selection.
    /// </summary>
    private Interface? CurrentInterface => SelectedInterfaceIndex >= 0 && SelectedInterfaceIndex < _interfaces.Count
        ? _interfaces[SelectedInterfaceIndex].Interface
        : null;

    private Role? CurrentRole => SelectedRoleIndex >= 0 && SelectedRoleIndex < _roles.Count
        ? _roles[SelectedRoleIndex].Role
        : null;

    partial void OnSelectedInterfaceIndexChanged(int value)
    {
        NotifyCommands();
    }

    partial void OnSelectedRoleIndexChanged(int value)
    {
        NotifyCommands();
    }

    /// <summary>
    /// Each command with a CanExecute predicate reads the selection, so the buttons only update
    /// after this call.
    /// </summary>
    private void NotifyCommands()
    {
        EditInterfaceCommand.NotifyCanExecuteChanged();
        CopyInterfaceCommand.NotifyCanExecuteChanged();
        DeleteInterfaceCommand.NotifyCanExecuteChanged();
        SaveInterfaceToFileCommand.NotifyCanExecuteChanged();
        LoadInterfaceFromFileCommand.NotifyCanExecuteChanged();
        EditRoleCommand.NotifyCanExecuteChanged();
        CopyRoleCommand.NotifyCanExecuteChanged();
        DeleteRoleCommand.NotifyCanExecuteChanged();
        SaveRoleToFileCommand.NotifyCanExecuteChanged();
        LoadRoleFromFileCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task AddInterfaceAsync()
    {
        if (EditInterfaceAsync == null)
        {
            return;
        }

        // A fresh GUID string serves as the repository key, and the placeholder name comes from
        // the localization table.
        var model = new Interface { Code = Guid.NewGuid().ToString(), Name = L.Get("#RolesAndInterfaces/New") };
        var result = await EditInterfaceAsync(model).ConfigureAwait(true);
        // A null result means the editor was cancelled; a locked result is discarded, so nothing
        // is added or saved.
        if (result == null || result.Locked)
        {
            return;
        }

        _interfaces.Add(new InterfaceListItem(result));
        // Selecting the new last item shows it to the user and runs the selection hook.
        SelectedInterfaceIndex = _interfaces.Count - 1;
        Prisanix.KApp.Context.Repository.SaveConfig(result.Code, "int", result);
        InterfacesRefreshRequested?.Invoke(this, EventArgs.Empty);
        NotifyCommands();
    }

    [RelayCommand(CanExecute = nameof(HasInterface))]
    private async Task EditInterface()
    {
        if (!HasInterface() || EditInterfaceAsync == null)
        {
            return;
        }

        // The editor gets a deep clone so that cancelling leaves the listed model untouched.
        var result = await EditInterfaceAsync((Interface)CurrentInterface!.DeepClone()).ConfigureAwait(true);
        if (result == null || result.Locked)
        {
            return;
        }

        // The item is replaced at the same index, so the selection and command availability are
        // unchanged.
        _interfaces[SelectedInterfaceIndex] = new InterfaceListItem(result);
        Prisanix.KApp.Context.Repository.SaveConfig(result.Code, "int", result);
        InterfacesRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand(CanExecute = nameof(HasInterface))]
    private async Task CopyInterfaceAsync()
    {
        if (!HasInterface() || EditInterfaceAsync == null)
        {
            return;
        }

        // The copy is unlocked and gets a new code, so it is stored as a separate, editable
        // config.
        var model = (Interface)CurrentInterface!.DeepClone();
        model.Locked = false;
        model.Code = Guid.NewGuid().ToString();
        // L.Text turns localization keys into literal text, falling back to the stored value when
        // it returns null, so the copy carries plain names.
        model.Name = L.Text(model.Name) ?? model.Name;
        foreach (var operation in model.Operations.Items)
        {
            operation.Name = L.Text(operation.Name) ?? operation.Name;
        }

        // Ribbon names are resolved on three levels: sections, their operations, and those
        // operations' children.
        foreach (var section in model.Ribbon.Items)
        {
            section.Name = L.Text(section.Name) ?? section.Name;
            foreach (var operation in section.Items)
            {
                operation.Name = L.Text(operation.Name) ?? operation.Name;
                foreach (var childOperation in operation.Items)
                {
                    childOperation.Name = L.Text(childOperation.Name) ?? childOperation.Name;
                }
            }
        }

        var result = await EditInterfaceAsync(model).ConfigureAwait(true);
        if (result == null || result.Locked)
        {
            return;
        }

        _interfaces.Add(new InterfaceListItem(result));
        SelectedInterfaceIndex = _interfaces.Count - 1;
        Prisanix.KApp.Context.Repository.SaveConfig(result.Code, "int", result);
        InterfacesRefreshRequested?.Invoke(this, EventArgs.Empty);
        NotifyCommands();
    }

    [RelayCommand(CanExecute = nameof(CanDeleteInterface))]
    private async Task DeleteInterfaceAsync()
    {
        // Repeats the CanExecute check, because the command can be invoked without the view
        // re-querying it.
        if (!CanDeleteInterface())
        {
            return;
        }

        if (!await _dialogs.ConfirmAsync(L.Get("#RolesAndInterfaces/DeleteInterfaceQuestion"), L.Get("#Delete")).ConfigureAwait(true))
        {
            return;
        }

        // The model is captured before RemoveAt because CurrentInterface reads by index and would
        // then return the next item.
        var removed = CurrentInterface;
        _interfaces.RemoveAt(SelectedInterfaceIndex);
        if (removed?.Locked == false)
        {
            // Only unlocked interfaces have their repository entry written as null; the guard
            // already rules out locked ones.
            Prisanix.KApp.Context.Repository.SaveConfig(removed.Code, "int", null);
        }

        // Keeps the index in range: with three items and index 2, deleting leaves a count of 2 and
        // an index of 1; deleting the only item gives -1.
        if (SelectedInterfaceIndex >= _interfaces.Count)
        {
            SelectedInterfaceIndex = _interfaces.Count - 1;
        }

        InterfacesRefreshRequested?.Invoke(this, EventArgs.Empty);
        NotifyCommands();
    }

    [RelayCommand(CanExecute = nameof(HasInterface))]
    private async Task SaveInterfaceToFileAsync()
    {
        if (!HasInterface() || SaveFileAsync == null)
        {
            return;
        }

        // The suggested file name is the localized display name of the selected interface.
        var path = await SaveFileAsync(L.Text(CurrentInterface!.Name) ?? CurrentInterface!.Name, L.Get("#RolesAndInterfaces/Interfaces"), "*.int").ConfigureAwait(true);
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // Builds an XML document with an "Interfaces" root and writes the selected interface under
        // it; XmlDocument.Save replaces any existing file at the path.
        var doc = new System.Xml.XmlDocument();
        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
        doc.AppendChild(doc.CreateElement("Interfaces"));
        ParametrizedObject.WriteTree(CurrentInterface!, doc.DocumentElement!);
        doc.Save(path!);
    }

    [RelayCommand]
    private async Task LoadInterfaceFromFileAsync()
    {
        if (OpenFileAsync == null)
        {
            return;
        }

        var path = await OpenFileAsync(L.Get("#RolesAndInterfaces/Interfaces"), "*.int").ConfigureAwait(true);
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }

        using var stream = File.OpenRead(path!);
        // Loaded items are matched by Code; a locked match is skipped, while any other match is
        // removed and the loaded item is appended at the end. The selection index is left as is,
        // so it may now point to a different item.
        foreach (var iface in ParametrizedObject.LoadFromStream<Interface>(stream))
        {
            var existing = _interfaces.FirstOrDefault(i => i.Interface.Code == iface.Code);
            if (existing?.Locked == true)
            {
                continue;
            }

            if (existing != null)
            {
                _interfaces.Remove(existing);
            }

            _interfaces.Add(new InterfaceListItem(iface));
            Prisanix.KApp.Context.Repository.SaveConfig(iface.Code, "int", iface);
        }

        InterfacesRefreshRequested?.Invoke(this, EventArgs.Empty);
        NotifyCommands();
    }

    [RelayCommand]
    private async Task AddRoleAsync()
    {
        if (EditRoleAsync == null)
        {
            return;
        }

        // Role codes are Guids, unlike interface codes, and are converted with ToString for the
        // repository key.
        var model = new Role { Code = Guid.NewGuid(), Name = L.Get("#RolesAndInterfaces/New") };
        var result = await EditRoleAsync(model, GetInterfaceModels()).ConfigureAwait(true);
        if (result == null || result.Locked)
        {
            return;
        }

        _roles.Add(new RoleListItem(result));
        SelectedRoleIndex = _roles.Count - 1;
        Prisanix.KApp.Context.Repository.SaveConfig(result.Code.ToString(), "role", result);
        RolesRefreshRequested?.Invoke(this, EventArgs.Empty);
        NotifyCommands();
    }

    [RelayCommand(CanExecute = nameof(HasRole))]
    private async Task EditRole()
    {
        if (!HasRole() || EditRoleAsync == null)
        {
            return;
        }

        // As with interfaces, the editor works on a deep clone plus the current interface list.
        var result = await EditRoleAsync((Role)CurrentRole!.DeepClone(), GetInterfaceModels()).ConfigureAwait(true);
        if (result == null || result.Locked)
        {
            return;
        }

        _roles[SelectedRoleIndex] = new RoleListItem(result);
        Prisanix.KApp.Context.Repository.SaveConfig(result.Code.ToString(), "role", result);
        RolesRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand(CanExecute = nameof(HasRole))]
    private async Task CopyRoleAsync()
    {
        if (!HasRole() || EditRoleAsync == null)
        {
            return;
        }

        var model = (Role)CurrentRole!.DeepClone();
        // The loop enumerates a ToList copy so that RemoveArtifical can change Permissions during
        // the loop; the copy keeps only permissions for which IsArtifical returns false.
        foreach (var permission in model.Permissions.ToList())
        {
            if (model.IsArtifical(permission))
            {
                model.RemoveArtifical(permission);
            }
        }

        // Unlocking and a new Guid make the copy an independent role.
        model.Locked = false;
        model.Code = Guid.NewGuid();
        model.Name = L.Text(model.Name) ?? model.Name;

        var result = await EditRoleAsync(model, GetInterfaceModels()).ConfigureAwait(true);
        if (result == null || result.Locked)
        {
            return;
        }

        _roles.Add(new RoleListItem(result));
        SelectedRoleIndex = _roles.Count - 1;
        Prisanix.KApp.Context.Repository.SaveConfig(result.Code.ToString(), "role", result);
        RolesRefreshRequested?.Invoke(this, EventArgs.Empty);
        NotifyCommands();
    }

    [RelayCommand(CanExecute = nameof(CanDeleteRole))]
    private async Task DeleteRoleAsync()
    {
        if (!CanDeleteRole())
        {
            return;
        }

        if (!await _dialogs.ConfirmAsync(L.Get("#RolesAndInterfaces/DeleteRoleQuestion"), L.Get("#Delete")).ConfigureAwait(true))
        {
            return;
        }

        // The role is captured before removal for the same reason as in DeleteInterfaceAsync.
        var removed = CurrentRole;
        _roles.RemoveAt(SelectedRoleIndex);
        if (removed?.Locked == false)
        {
            Prisanix.KApp.Context.Repository.SaveConfig(removed.Code.ToString(), "role", null);
        }

        // Clamps the selection exactly as in interface deletion.
        if (SelectedRoleIndex >= _roles.Count)
        {
            SelectedRoleIndex = _roles.Count - 1;
        }

        RolesRefreshRequested?.Invoke(this, EventArgs.Empty);
        NotifyCommands();
    }

    [RelayCommand(CanExecute = nameof(HasRole))]
    private async Task SaveRoleToFileAsync()
    {
        if (!HasRole() || SaveFileAsync == null)
        {
            return;
        }

        var path = await SaveFileAsync(L.Text(CurrentRole!.Name) ?? CurrentRole!.Name, L.Get("#RolesAndInterfaces/Roles"), "*.role").ConfigureAwait(true);
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // The role is written under a "Roles" root element in a new XML file.
        var doc = new System.Xml.XmlDocument();
        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
        doc.AppendChild(doc.CreateElement("Roles"));
        ParametrizedObject.WriteTree(CurrentRole!, doc.DocumentElement!);
        doc.Save(path!);
    }

    [RelayCommand]
    private async Task LoadRoleFromFileAsync()
    {
        if (OpenFileAsync == null)
        {
            return;
        }

        var path = await OpenFileAsync(L.Get("#RolesAndInterfaces/Roles"), "*.role").ConfigureAwait(true);
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }

        using var stream = File.OpenRead(path!);
        // Roles merge by Guid Code with the same skip, replace and append rules as interface
        // import.
        foreach (var role in ParametrizedObject.LoadFromStream<Role>(stream))
        {
            var existing = _roles.FirstOrDefault(i => i.Role.Code == role.Code);
            if (existing?.Locked == true)
            {
                continue;
            }

            if (existing != null)
            {
                _roles.Remove(existing);
            }

            _roles.Add(new RoleListItem(role));
            Prisanix.KApp.Context.Repository.SaveConfig(role.Code.ToString(), "role", role);
        }

        RolesRefreshRequested?.Invoke(this, EventArgs.Empty);
        NotifyCommands();
    }

    /// <summary>
    /// Builds a new list on every call, so changes to the list itself do not touch _interfaces,
    /// though the Interface objects are the same instances.
    /// </summary>
    private IReadOnlyList<Interface> GetInterfaceModels() => _interfaces.Select(i => i.Interface).ToList();

    private bool HasInterface() => CurrentInterface != null;

    /// <summary>
    /// Evaluates to false both when nothing is selected and when the selected interface is locked.
    /// </summary>
    private bool CanDeleteInterface() => CurrentInterface?.Locked == false;

    private bool HasRole() => CurrentRole != null;

    /// <summary>
    /// Like CanDeleteInterface, this is false when nothing is selected or the selected role is
    /// locked.
    /// </summary>
    private bool CanDeleteRole() => CurrentRole?.Locked == false;
}
