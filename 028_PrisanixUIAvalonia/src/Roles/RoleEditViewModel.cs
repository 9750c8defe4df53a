/*
 * Edits one role in a dialog: its name, document edit period, markers, ordered interfaces and
 * permission sets, and read/edit/create-style rights on constants, dictionaries, documents and
 * their fields. Load copies the role into observable lists and checked-list view models, and
 * selection-index change handlers reload the matching permission panel from the role. Checkbox and
 * radio changes flow back through the Apply methods, which write flag values straight into the
 * role's child objects. Two suppress flags stop a panel's Apply methods from writing while its
 * Load method is setting the controls. Ok writes the markers and edit period, sets Result and
 * closes. Cancel sets Result to null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Avalonia.Controls.CheckedListBox;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ViewModels;
using Prisanix.Users;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Prisanix.UI.Avalonia.Roles;

public partial class RoleEditViewModel : ViewModelBase
{
    /// <summary>
    /// Dialog service used only by the two add commands to show a pick-one table.
    /// </summary>
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Role being edited; set by Load, and every edit writes into its child objects directly rather
    /// than into a copy.
    /// </summary>
    private Role _role;
    /// <summary>
    /// Catalog of interfaces passed to Load; used for display names and for the add picker, but
    /// never changed here.
    /// </summary>
    private List<Interface> _interfaces = new();
    /// <summary>
    /// Markers shown in MarkerChecks, in the same order as the check items; Ok maps checked texts
    /// back to these entries by rebuilding each one's display text.
    /// </summary>
    private List<MarkerDescription> _markerSources = new();
    /// <summary>
    /// Non-system constant fields in the same order as Constants, so SelectedConstantIndex indexes
    /// both.
    /// </summary>
    private List<Field> _constantsList = new();
    /// <summary>
    /// Set while a Load method fills the permission checks; ApplyConstantPermissions,
    /// ApplyDictionaryPermissions and ApplyDocumentPermissions return while it is set, so the role
    /// is not rewritten from half-set controls.
    /// </summary>
    private bool _suppressPermissionUi;
    /// <summary>
    /// Same guard for the field-level radio flags, read by ApplyDictPropertyPermission and
    /// ApplyDocPropertyPermission.
    /// </summary>
    private bool _suppressPropertyUi;

    /// <summary>
    /// Builds the four checked lists and fixes their item order, then wires the permission lists to
    /// their Apply methods.
    /// </summary>
    public RoleEditViewModel(IDialogService dialogs)
    {
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        MarkerChecks = new CheckedListBoxViewModel();
        ConstantPermissions = new CheckedListBoxViewModel();
        DictionaryPermissions = new CheckedListBoxViewModel();
        DocumentPermissions = new CheckedListBoxViewModel();
        // Item order here is not cosmetic: the Apply methods turn an item's position into a flag
        // bit as 2 to the power of the index, so reordering these lists changes the bits written.
        ConstantPermissions.SetItems(new[]
        {
            L.Get("#RolesAndInterfaces/Read"),
            L.Get("#RolesAndInterfaces/Edit")
        });
        DictionaryPermissions.SetItems(new[]
        {
            L.Get("#RolesAndInterfaces/Read"),
            L.Get("#RolesAndInterfaces/Edit"),
            L.Get("#RolesAndInterfaces/Create"),
            L.Get("#RolesAndInterfaces/Delete"),
            L.Get("#RolesAndInterfaces/AddAttachments"),
            L.Get("#RolesAndInterfaces/ReadAttachments"),
            L.Get("#RolesAndInterfaces/DeleteAttachments")
        });
        DocumentPermissions.SetItems(new[]
        {
            L.Get("#RolesAndInterfaces/Read"),
            L.Get("#RolesAndInterfaces/Edit"),
            L.Get("#RolesAndInterfaces/Create"),
            L.Get("#RolesAndInterfaces/Delete"),
            L.Get("#RolesAndInterfaces/Reg"),
            L.Get("#RolesAndInterfaces/Unreg"),
            L.Get("#RolesAndInterfaces/AddAttachments"),
            L.Get("#RolesAndInterfaces/ReadAttachments"),
            L.Get("#RolesAndInterfaces/DeleteAttachments")
        });
        // Markers are not wired here; their checks are read only when Ok runs.
        ConstantPermissions.CheckedItemsChanged += (_, _) => ApplyConstantPermissions();
        DictionaryPermissions.CheckedItemsChanged += (_, _) => ApplyDictionaryPermissions();
        DocumentPermissions.CheckedItemsChanged += (_, _) => ApplyDocumentPermissions();
    }

    /// <summary>
    /// Rows bound by the view; each one is rebuilt from the role by the Update and Load methods.
    /// </summary>
    public ObservableCollection<RoleInterfaceRow> Interfaces { get; } = new();
    public ObservableCollection<RolePermissionsSet> PermissionsSets { get; } = new();
    public ObservableCollection<Field> Constants { get; } = new();
    public ObservableCollection<DictionaryMetadata> Dictionaries { get; } = new();
    public ObservableCollection<DocumentMetadata> Documents { get; } = new();
    public ObservableCollection<PropertyFieldRow> DictionaryProperties { get; } = new();
    public ObservableCollection<PropertyFieldRow> DocumentProperties { get; } = new();
    public CheckedListBoxViewModel MarkerChecks { get; }
    public CheckedListBoxViewModel ConstantPermissions { get; }
    public CheckedListBoxViewModel DictionaryPermissions { get; }
    public CheckedListBoxViewModel DocumentPermissions { get; }

    /// <summary>
    /// RoleName writes through to the role on every change; DocEditPeriod is copied back only in
    /// Ok.
    /// </summary>
    [ObservableProperty] private string _roleName = string.Empty;
    [ObservableProperty] private decimal _docEditPeriod;
    [ObservableProperty] private bool _canEdit = true;

    /// <summary>
    /// Each index is -1 when nothing is selected; the changed handlers at the end of the class use
    /// them to refresh commands or reload a permission panel.
    /// </summary>
    [ObservableProperty] private int _selectedInterfaceIndex = -1;
    [ObservableProperty] private int _selectedPermissionsSetIndex = -1;
    [ObservableProperty] private int _selectedConstantIndex = -1;
    [ObservableProperty] private int _selectedDictionaryIndex = -1;
    [ObservableProperty] private int _selectedDocumentIndex = -1;
    [ObservableProperty] private int _selectedDictPropertyIndex = -1;
    [ObservableProperty] private int _selectedDocPropertyIndex = -1;

    /// <summary>
    /// Enabled only when the selected dictionary or document has a permission entry, since field
    /// rights are stored under that entry.
    /// </summary>
    [ObservableProperty] private bool _dictPropertyPanelEnabled;
    [ObservableProperty] private bool _docPropertyPanelEnabled;
    /// <summary>
    /// The three flags per panel act as one choice: common (no flags), read only, or access denied.
    /// A flag's handler applies the choice only when it turns true.
    /// </summary>
    [ObservableProperty] private bool _dictPropertyAsCommon = true;
    [ObservableProperty] private bool _dictPropertyReadOnly;
    [ObservableProperty] private bool _dictPropertyAccessDenied;
    /// <summary>
    /// Cleared for the dictionary's name field, and for a document's number and date fields, so
    /// those fields cannot be denied from this panel.
    /// </summary>
    [ObservableProperty] private bool _dictPropertyAccessDeniedEnabled = true;
    [ObservableProperty] private bool _docPropertyAsCommon = true;
    [ObservableProperty] private bool _docPropertyReadOnly;
    [ObservableProperty] private bool _docPropertyAccessDenied;
    [ObservableProperty] private bool _docPropertyAccessDeniedEnabled = true;

    /// <summary>
    /// Null until Ok succeeds; the caller reads it after the dialog closes to tell accept from
    /// cancel.
    /// </summary>
    public Role? Result { get; private set; }

    /// <summary>
    /// Raised after the matching collection or its data changes, for views that need an explicit
    /// redraw.
    /// </summary>
    public event EventHandler? InterfacesRefreshRequested;
    public event EventHandler? PermissionsSetsRefreshRequested;
    public event EventHandler? ConstantsRefreshRequested;
    public event EventHandler? DictionariesRefreshRequested;
    public event EventHandler? DocumentsRefreshRequested;
    public event EventHandler? DictionaryPropertiesRefreshRequested;
    public event EventHandler? DocumentPropertiesRefreshRequested;

    /// <summary>
    /// Must be called before any command or Apply method; most of them return early or report false
    /// while _role is null.
    /// </summary>
    public void Load(Role role, List<Interface>? interfaces)
    {
        _role = role ?? throw new ArgumentNullException(nameof(role));
        // Copied into a new list so the caller's list can change without affecting this dialog;
        // null gives an empty catalog.
        _interfaces = interfaces?.ToList() ?? new List<Interface>();
        Result = null;
        CanEdit = !_role.Locked;
        RoleName = _role.Name ?? string.Empty;
        DocEditPeriod = _role.DocEditPeriod;
        // Lists are filled before the selection indexes are set below, because setting an index
        // triggers the panel load that reads them.
        InitMetadataLists();
        UpdateInterfaces();
        UpdatePermissionsSets();
        UpdateMarkers();
        // Selecting the first item raises the changed handler, which loads that item's permission
        // checks; an empty list leaves -1 and the panel cleared.
        SelectedConstantIndex = Constants.Count > 0 ? 0 : -1;
        SelectedDictionaryIndex = Dictionaries.Count > 0 ? 0 : -1;
        SelectedDocumentIndex = Documents.Count > 0 ? 0 : -1;
        NotifyCommands();
    }

    /// <summary>
    /// Refills the constant, dictionary and document lists from the application metadata; a missing
    /// context or metadata gives empty lists.
    /// </summary>
    private void InitMetadataLists()
    {
        var app = KApp.Context;
        Constants.Clear();
        // System-defined constants are left out, so both Constants and _constantsList hold only
        // user fields, in metadata order.
        _constantsList = app?.Metadata?.Constants?.Fields.Where(f => !f.SystemDefined).ToList() ?? new List<Field>();
        foreach (var field in _constantsList)
        {
            Constants.Add(field);
        }
        ConstantsRefreshRequested?.Invoke(this, EventArgs.Empty);

        Dictionaries.Clear();
        foreach (var metadata in app?.Metadata?.Dictionaries ?? Enumerable.Empty<DictionaryMetadata>())
        {
            Dictionaries.Add(metadata);
        }
        DictionariesRefreshRequested?.Invoke(this, EventArgs.Empty);

        Documents.Clear();
        foreach (var metadata in app?.Metadata?.Documents ?? Enumerable.Empty<DocumentMetadata>())
        {
            Documents.Add(metadata);
        }
        DocumentsRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Null when the index is -1 or past the end, which every dictionary panel method checks for
    /// first.
    /// </summary>
    private DictionaryMetadata? CurrentDictionary => SelectedDictionaryIndex >= 0 && SelectedDictionaryIndex < Dictionaries.Count ? Dictionaries[SelectedDictionaryIndex] : null;
    /// <summary>
    /// Finds the role's permission entry for the selected dictionary by ObjectName; null means the
    /// role has no rights stored for it.
    /// </summary>
    private DictionaryPermission? CurrentDictionaryPermission
    {
        get
        {
            var metadata = CurrentDictionary;
            return _role?.GetChildren<DictionaryPermission>().FirstOrDefault(p => p.ObjectName == metadata?.ObjectName);
        }
    }

    private DocumentMetadata? CurrentDocument => SelectedDocumentIndex >= 0 && SelectedDocumentIndex < Documents.Count ? Documents[SelectedDocumentIndex] : null;
    private DocumentPermission? CurrentDocumentPermission
    {
        get
        {
            var metadata = CurrentDocument;
            return _role?.GetChildren<DocumentPermission>().FirstOrDefault(p => p.ObjectName == metadata?.ObjectName);
        }
    }

    /// <summary>
    /// Rebuilds the interface rows in Order order and renumbers Order to 0..n-1, which the add and
    /// move commands depend on.
    /// </summary>
    private void UpdateInterfaces()
    {
        var oldIndex = SelectedInterfaceIndex;
        // Renumbering closes gaps: orders 3, 7, 9 become 0, 1, 2, so moving by one swaps
        // neighbours and a new item added with Order = Count lands last.
        var interfacesOrdered = _role.Interfaces.OrderBy(i => i.Order).ToList();
        for (var i = 0; i < interfacesOrdered.Count; i++)
        {
            interfacesOrdered[i].Order = i;
        }

        Interfaces.Clear();
        foreach (var roleInterface in interfacesOrdered)
        {
            // Shows the catalog name if the code is known, otherwise the raw code; L.Text then
            // localizes it, falling back to the unlocalized text.
            var name = _interfaces.FirstOrDefault(i => i.Code == roleInterface.Code)?.Name ?? roleInterface.Code;
            Interfaces.Add(new RoleInterfaceRow(roleInterface, L.Text(name) ?? name));
        }

        // Keeps the previous selection in range: old index -1 with three rows gives 0, old index 5
        // with three rows gives 2, and no rows gives -1.
        SelectedInterfaceIndex = Interfaces.Count == 0 ? -1 : Math.Min(Math.Max(oldIndex, 0), Interfaces.Count - 1);
        InterfacesRefreshRequested?.Invoke(this, EventArgs.Empty);
        NotifyCommands();
    }

    /// <summary>
    /// Same rebuild and 0..n-1 renumbering as UpdateInterfaces, for the role's permission sets.
    /// </summary>
    private void UpdatePermissionsSets()
    {
        var oldIndex = SelectedPermissionsSetIndex;
        var sets = _role.PermissionsSets.OrderBy(i => i.Order).ToList();
        for (var i = 0; i < sets.Count; i++)
        {
            sets[i].Order = i;
        }

        PermissionsSets.Clear();
        foreach (var set in sets)
        {
            PermissionsSets.Add(set);
        }

        SelectedPermissionsSetIndex = PermissionsSets.Count == 0 ? -1 : Math.Min(Math.Max(oldIndex, 0), PermissionsSets.Count - 1);
        PermissionsSetsRefreshRequested?.Invoke(this, EventArgs.Empty);
        NotifyCommands();
    }

    /// <summary>
    /// Lists every marker defined for users and checks those the role already holds, matched by
    /// Name.
    /// </summary>
    private void UpdateMarkers()
    {
        _markerSources = KApp.Context?.Users?.Markers?.ToList() ?? new List<MarkerDescription>();
        var sourceItems = new List<string>();
        var checkedItems = new List<string>();
        foreach (var marker in _markerSources)
        {
            // The display text is also the key Ok uses to map checks back, so Ok must build it the
            // same way.
            var text = L.Text(marker.LocalName) ?? marker.LocalName ?? marker.Name;
            sourceItems.Add(text);
            if (_role.Markers.Any(rp => rp.Name == marker.Name))
            {
                checkedItems.Add(text);
            }
        }

        MarkerChecks.SetItems(sourceItems);
        MarkerChecks.SetCheckedItems(checkedItems);
    }

    /// <summary>
    /// Shows the Read and Edit checks stored for the selected constant; an out-of-range index or
    /// missing role clears the checks.
    /// </summary>
    private void LoadConstantPermissionsUi()
    {
        // Returns at once when called while a constant load is already running.
        if (_suppressPermissionUi || _role == null || SelectedConstantIndex < 0 || SelectedConstantIndex >= _constantsList.Count)
        {
            ConstantPermissions.SetCheckedItems(Array.Empty<string>());
            return;
        }

        // Raised flag makes ApplyConstantPermissions ignore change events while the checks are set
        // here.
        _suppressPermissionUi = true;
        try
        {
            var constantField = _constantsList[SelectedConstantIndex];
            // All constant rights live in one ConstantsPermission child, with one
            // PropertyPermission per constant keyed by field name.
            var permission = _role.GetChildren<ConstantsPermission>().FirstOrDefault();
            var property = permission?.Properties.FirstOrDefault(p => p.Name == constantField.FieldName);
            var checkedItems = new List<string>();
            if (property != null)
            {
                if (property.Type.HasFlag(PropertyPermission.PermissionType.Read))
                {
                    checkedItems.Add(L.Get("#RolesAndInterfaces/Read"));
                }

                if (property.Type.HasFlag(PropertyPermission.PermissionType.Edit))
                {
                    checkedItems.Add(L.Get("#RolesAndInterfaces/Edit"));
                }
            }

            ConstantPermissions.SetCheckedItems(checkedItems);
        }
        finally
        {
            _suppressPermissionUi = false;
        }
    }

    /// <summary>
    /// Rewrites the selected constant's rights from the checked items, creating the shared entry
    /// and the field entry when needed.
    /// </summary>
    private void ApplyConstantPermissions()
    {
        if (_suppressPermissionUi || _role == null || !CanEdit || SelectedConstantIndex < 0 || SelectedConstantIndex >= _constantsList.Count)
        {
            return;
        }

        // First edit for any constant adds the shared ConstantsPermission to the role.
        var permission = _role.GetChildren<ConstantsPermission>().FirstOrDefault();
        if (permission == null)
        {
            permission = new ConstantsPermission(new Dictionary<string, object>());
            _role.ChildObjects.Add(permission);
        }

        var constantField = _constantsList[SelectedConstantIndex];
        var property = permission.Properties.FirstOrDefault(p => p.Name == constantField.FieldName);
        if (property == null)
        {
            property = new PropertyPermission(constantField.FieldName, PropertyPermission.PermissionType.None);
            permission.ChildObjects.Add(property);
        }

        // Type is reset and rebuilt from scratch, so unchecking an item clears its bit.
        property.Type = PropertyPermission.PermissionType.None;
        var checkedValues = ConstantPermissions.CheckedValues;
        foreach (var value in checkedValues)
        {
            // Position in AllValues picks the bit: Read at index 0 gives 1, Edit at index 1 gives
            // 2, so both checked give 3.
            var index = ConstantPermissions.AllValues.ToList().IndexOf(value);
            if (index >= 0)
            {
                property.Type = (PropertyPermission.PermissionType)((int)property.Type | Convert.ToInt32(Math.Pow(2, index)));
            }
        }

        // A field with no rights is dropped rather than kept as None, and the shared entry is
        // dropped once it has no fields left, so a role with no constant rights has no
        // ConstantsPermission child.
        if (property.Type == PropertyPermission.PermissionType.None)
        {
            permission.ChildObjects.Remove(property);
        }

        if (permission.ChildObjects.Count == 0)
        {
            _role.ChildObjects.Remove(permission);
        }

        ConstantsRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Loads the selected dictionary's rights into the checks and rebuilds its field list; with no
    /// dictionary selected the panel is cleared and disabled.
    /// </summary>
    private void LoadDictionaryPermissionsUi()
    {
        if (_role == null || CurrentDictionary == null)
        {
            DictionaryPermissions.SetCheckedItems(Array.Empty<string>());
            DictPropertyPanelEnabled = false;
            DictionaryProperties.Clear();
            DictionaryPropertiesRefreshRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Guards the checks being set below, and the field list reload that follows, from
        // ApplyDictionaryPermissions.
        _suppressPermissionUi = true;
        try
        {
            var permission = CurrentDictionaryPermission;
            var checkedItems = new List<string>();
            if (permission != null)
            {
                if (permission.Type.HasFlag(DictionaryPermission.PermissionType.Read)) checkedItems.Add(L.Get("#RolesAndInterfaces/Read"));
                if (permission.Type.HasFlag(DictionaryPermission.PermissionType.Edit)) checkedItems.Add(L.Get("#RolesAndInterfaces/Edit"));
                if (permission.Type.HasFlag(DictionaryPermission.PermissionType.Create)) checkedItems.Add(L.Get("#RolesAndInterfaces/Create"));
                if (permission.Type.HasFlag(DictionaryPermission.PermissionType.Delete)) checkedItems.Add(L.Get("#RolesAndInterfaces/Delete"));
                if (permission.Type.HasFlag(DictionaryPermission.PermissionType.AddAttachments)) checkedItems.Add(L.Get("#RolesAndInterfaces/AddAttachments"));
                if (permission.Type.HasFlag(DictionaryPermission.PermissionType.ReadAttachments)) checkedItems.Add(L.Get("#RolesAndInterfaces/ReadAttachments"));
                if (permission.Type.HasFlag(DictionaryPermission.PermissionType.DeleteAttachments)) checkedItems.Add(L.Get("#RolesAndInterfaces/DeleteAttachments"));
            }

            DictionaryPermissions.SetCheckedItems(checkedItems);
            // Field rights can be edited only once the dictionary itself has an entry to hold
            // them.
            DictPropertyPanelEnabled = permission != null;

            DictionaryProperties.Clear();
            // Shows non-obsolete fields, skipping system fields except the dictionary's name
            // field, sorted by display name.
            foreach (var row in CurrentDictionary.Fields.Where(f => !f.IsObsolete)
                         .Where(f => !f.SystemDefined || f.LikeIs(CurrentDictionary.NameField))
                         .Select(f => new PropertyFieldRow
                         {
                             Name = L.Text(f.LocalName ?? f.FieldName) ?? f.FieldName,
                             Metadata = CurrentDictionary,
                             FieldName = f.FieldName
                         })
                         .OrderBy(r => r.Name))
            {
                DictionaryProperties.Add(row);
            }

            // Setting the index raises its handler only when the value changes; the explicit load
            // below covers the case where it was already 0.
            SelectedDictPropertyIndex = DictionaryProperties.Count > 0 ? 0 : -1;
            DictionaryPropertiesRefreshRequested?.Invoke(this, EventArgs.Empty);
            // Reads the first field's stored rights into the radio flags, or does nothing when
            // there are no fields or no dictionary entry.
            LoadDictPropertyPermissionUi();
        }
        finally
        {
            _suppressPermissionUi = false;
        }
    }

    /// <summary>
    /// Rewrites the selected dictionary's rights from the checks; seven items map to bits 1, 2, 4
    /// and so on up to 64 by position.
    /// </summary>
    private void ApplyDictionaryPermissions()
    {
        if (_suppressPermissionUi || _role == null || !CanEdit || CurrentDictionary == null)
        {
            return;
        }

        var permission = CurrentDictionaryPermission;
        if (permission == null)
        {
            // First check on a dictionary with no entry creates one, which also enables the field
            // panel below.
            permission = new DictionaryPermission(CurrentDictionary.ObjectName, DictionaryPermission.PermissionType.None);
            _role.ChildObjects.Add(permission);
        }

        // Reset then OR each checked bit: Read (0) and Delete (3) checked give 1 | 8 = 9.
        permission.Type = DictionaryPermission.PermissionType.None;
        var checkedValues = DictionaryPermissions.CheckedValues;
        foreach (var value in checkedValues)
        {
            var index = DictionaryPermissions.AllValues.ToList().IndexOf(value);
            if (index >= 0)
            {
                permission.Type = (DictionaryPermission.PermissionType)((int)permission.Type | Convert.ToInt32(Math.Pow(2, index)));
            }
        }

        // Unchecking every item removes the entry, and with it any field rights stored under it.
        if (permission.Type == DictionaryPermission.PermissionType.None)
        {
            _role.ChildObjects.Remove(permission);
        }

        // Panel state follows the computed type, so clearing all checks disables field editing at
        // once.
        DictPropertyPanelEnabled = permission.Type != DictionaryPermission.PermissionType.None;
        DictionariesRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Copies the selected field's stored rights into the radio flags; Read maps to read only,
    /// Denied to access denied, neither to common.
    /// </summary>
    private void LoadDictPropertyPermissionUi()
    {
        if (_role == null || CurrentDictionaryPermission == null || SelectedDictPropertyIndex < 0 || SelectedDictPropertyIndex >= DictionaryProperties.Count)
        {
            return;
        }

        _suppressPropertyUi = true;
        try
        {
            var fieldName = DictionaryProperties[SelectedDictPropertyIndex].FieldName;
            // GetPropertyPermission gives the field's rights object for this dictionary; its Type
            // is read here only.
            var type = _role.GetPropertyPermission(CurrentDictionary!, fieldName).Type;
            var readOnly = type.HasFlag(PropertyPermission.PermissionType.Read);
            var denied = type.HasFlag(PropertyPermission.PermissionType.Denied);
            DictPropertyAsCommon = !readOnly && !denied;
            DictPropertyReadOnly = readOnly;
            DictPropertyAccessDenied = denied;
            var nameField = CurrentDictionary!.GetFieldByAllNames(CurrentDictionary.NameField);
            // Name field may be read only but not denied, so the denied choice is disabled for it.
            DictPropertyAccessDeniedEnabled = fieldName != nameField?.FieldName;
        }
        finally
        {
            _suppressPropertyUi = false;
        }
    }

    /// <summary>
    /// Writes the radio choice to the selected field: read only sets Read, access denied sets
    /// Denied, common leaves None.
    /// </summary>
    private void ApplyDictPropertyPermission()
    {
        if (_suppressPropertyUi || _role == null || !CanEdit || CurrentDictionaryPermission == null || SelectedDictPropertyIndex < 0 || SelectedDictPropertyIndex >= DictionaryProperties.Count)
        {
            return;
        }

        var fieldName = DictionaryProperties[SelectedDictPropertyIndex].FieldName;
        // Returned object may not be attached to the dictionary entry yet, which is why it is
        // added below when no property of that name exists.
        var property = _role.GetPropertyPermission(CurrentDictionary!, fieldName);
        property.Type = PropertyPermission.PermissionType.None;
        if (DictPropertyReadOnly) property.Type |= PropertyPermission.PermissionType.Read;
        if (DictPropertyAccessDenied) property.Type |= PropertyPermission.PermissionType.Denied;

        // Adding before the None check keeps one path: a new entry is attached and then removed
        // again if it carries no rights.
        if (CurrentDictionaryPermission.Properties.All(p => p.Name != property.Name))
        {
            CurrentDictionaryPermission.ChildObjects.Add(property);
        }

        // Common access is stored as no entry at all, not as a None entry.
        if (property.Type == PropertyPermission.PermissionType.None)
        {
            CurrentDictionaryPermission.ChildObjects.Remove(property);
        }

        DictionaryPropertiesRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Same as LoadDictionaryPermissionsUi for documents, with nine rights and fields drawn from
    /// both the document and its common metadata.
    /// </summary>
    private void LoadDocumentPermissionsUi()
    {
        if (_role == null || CurrentDocument == null)
        {
            DocumentPermissions.SetCheckedItems(Array.Empty<string>());
            DocPropertyPanelEnabled = false;
            DocumentProperties.Clear();
            DocumentPropertiesRefreshRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        _suppressPermissionUi = true;
        try
        {
            var permission = CurrentDocumentPermission;
            var checkedItems = new List<string>();
            if (permission != null)
            {
                if (permission.Type.HasFlag(DocumentPermission.PermissionType.Read)) checkedItems.Add(L.Get("#RolesAndInterfaces/Read"));
                if (permission.Type.HasFlag(DocumentPermission.PermissionType.Edit)) checkedItems.Add(L.Get("#RolesAndInterfaces/Edit"));
                if (permission.Type.HasFlag(DocumentPermission.PermissionType.Create)) checkedItems.Add(L.Get("#RolesAndInterfaces/Create"));
                if (permission.Type.HasFlag(DocumentPermission.PermissionType.Delete)) checkedItems.Add(L.Get("#RolesAndInterfaces/Delete"));
                if (permission.Type.HasFlag(DocumentPermission.PermissionType.Registration)) checkedItems.Add(L.Get("#RolesAndInterfaces/Reg"));
                if (permission.Type.HasFlag(DocumentPermission.PermissionType.UnRegistration)) checkedItems.Add(L.Get("#RolesAndInterfaces/Unreg"));
                if (permission.Type.HasFlag(DocumentPermission.PermissionType.AddAttachments)) checkedItems.Add(L.Get("#RolesAndInterfaces/AddAttachments"));
                if (permission.Type.HasFlag(DocumentPermission.PermissionType.ReadAttachments)) checkedItems.Add(L.Get("#RolesAndInterfaces/ReadAttachments"));
                if (permission.Type.HasFlag(DocumentPermission.PermissionType.DeleteAttachments)) checkedItems.Add(L.Get("#RolesAndInterfaces/DeleteAttachments"));
            }

            DocumentPermissions.SetCheckedItems(checkedItems);
            DocPropertyPanelEnabled = permission != null;

            // Number and date fields are system fields that stay listed, so they are looked up by
            // any of their names first.
            var numberField = CurrentDocument.CommonMetaData.GetFieldByAllNames(CurrentDocument.CommonMetaData.NumberField);
            var docDateTimeField = CurrentDocument.CommonMetaData.GetFieldByAllNames(CurrentDocument.CommonMetaData.DocDateTimeField);
            var props = CurrentDocument.CommonMetaData.Fields.Where(f => !f.IsObsolete)
                .Where(f => !f.SystemDefined || f.LikeIs(numberField?.FieldName) || f.LikeIs(docDateTimeField?.FieldName))
                .Select(f => new PropertyFieldRow
                {
                    Name = L.Text(f.LocalName ?? f.FieldName) ?? f.FieldName,
                    Metadata = CurrentDocument,
                    FieldName = f.FieldName
                });

            DocumentProperties.Clear();
            // The document's own non-system fields are merged with the common fields; Union drops
            // rows equal under PropertyFieldRow's equality, then all rows sort by display name.
            foreach (var prop in CurrentDocument.Fields.Where(f => !f.SystemDefined).Select(f => new PropertyFieldRow
                     {
                         Name = L.Text(f.LocalName ?? f.FieldName) ?? f.FieldName,
                         Metadata = CurrentDocument,
                         FieldName = f.FieldName
                     }).Union(props).OrderBy(r => r.Name))
            {
                DocumentProperties.Add(prop);
            }

            SelectedDocPropertyIndex = DocumentProperties.Count > 0 ? 0 : -1;
            DocumentPropertiesRefreshRequested?.Invoke(this, EventArgs.Empty);
            LoadDocPropertyPermissionUi();
        }
        finally
        {
            _suppressPermissionUi = false;
        }
    }

    private void ApplyDocumentPermissions()
    {
        if (_suppressPermissionUi || _role == null || !CanEdit || CurrentDocument == null)
        {
            return;
        }

        var permission = CurrentDocumentPermission;
        if (permission == null)
        {
            permission = new DocumentPermission(CurrentDocument.ObjectName, DocumentPermission.PermissionType.None);
            _role.ChildObjects.Add(permission);
        }

        permission.Type = DocumentPermission.PermissionType.None;
        var checkedValues = DocumentPermissions.CheckedValues;
        foreach (var value in checkedValues)
        {
            var index = DocumentPermissions.AllValues.ToList().IndexOf(value);
            if (index >= 0)
            {
                permission.Type = (DocumentPermission.PermissionType)((int)permission.Type | Convert.ToInt32(Math.Pow(2, index)));
            }
        }

        if (permission.Type == DocumentPermission.PermissionType.None)
        {
            _role.ChildObjects.Remove(permission);
        }

        DocPropertyPanelEnabled = permission.Type != DocumentPermission.PermissionType.None;
        DocumentsRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Same as LoadDictPropertyPermissionUi for document fields, using the common metadata to find
    /// the number and date fields.
    /// </summary>
    private void LoadDocPropertyPermissionUi()
    {
        if (_role == null || CurrentDocumentPermission == null || SelectedDocPropertyIndex < 0 || SelectedDocPropertyIndex >= DocumentProperties.Count)
        {
            return;
        }

        _suppressPropertyUi = true;
        try
        {
            var fieldName = DocumentProperties[SelectedDocPropertyIndex].FieldName;
            var numberField = CurrentDocument!.CommonMetaData.GetFieldByAllNames(CurrentDocument.CommonMetaData.NumberField);
            var docDateTimeField = CurrentDocument.CommonMetaData.GetFieldByAllNames(CurrentDocument.CommonMetaData.DocDateTimeField);
            var type = _role.GetPropertyPermission(CurrentDocument!, fieldName).Type;
            var readOnly = type.HasFlag(PropertyPermission.PermissionType.Read);
            var denied = type.HasFlag(PropertyPermission.PermissionType.Denied);
            DocPropertyAsCommon = !readOnly && !denied;
            DocPropertyReadOnly = readOnly;
            DocPropertyAccessDenied = denied;
            // Number and date fields cannot be denied; every other field can.
            DocPropertyAccessDeniedEnabled = fieldName != numberField?.FieldName && fieldName != docDateTimeField?.FieldName;
        }
        finally
        {
            _suppressPropertyUi = false;
        }
    }

    /// <summary>
    /// Same write rule as ApplyDictPropertyPermission, against the selected document's entry.
    /// </summary>
    private void ApplyDocPropertyPermission()
    {
        if (_suppressPropertyUi || _role == null || !CanEdit || CurrentDocumentPermission == null || SelectedDocPropertyIndex < 0 || SelectedDocPropertyIndex >= DocumentProperties.Count)
        {
            return;
        }

        var fieldName = DocumentProperties[SelectedDocPropertyIndex].FieldName;
        var property = _role.GetPropertyPermission(CurrentDocument!, fieldName);
        property.Type = PropertyPermission.PermissionType.None;
        if (DocPropertyReadOnly) property.Type |= PropertyPermission.PermissionType.Read;
        if (DocPropertyAccessDenied) property.Type |= PropertyPermission.PermissionType.Denied;

        if (CurrentDocumentPermission.Properties.All(p => p.Name != property.Name))
        {
            CurrentDocumentPermission.ChildObjects.Add(property);
        }

        if (property.Type == PropertyPermission.PermissionType.None)
        {
            CurrentDocumentPermission.ChildObjects.Remove(property);
        }

        DocumentPropertiesRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Re-queries every command's CanExecute; called after loads, list rebuilds and selection
    /// changes, since the generated commands do not watch these values.
    /// </summary>
    private void NotifyCommands()
    {
        OkCommand.NotifyCanExecuteChanged();
        AddInterfaceCommand.NotifyCanExecuteChanged();
        DeleteInterfaceCommand.NotifyCanExecuteChanged();
        UpInterfaceCommand.NotifyCanExecuteChanged();
        DownInterfaceCommand.NotifyCanExecuteChanged();
        AddPermissionsSetCommand.NotifyCanExecuteChanged();
        DeletePermissionsSetCommand.NotifyCanExecuteChanged();
        UpPermissionsSetCommand.NotifyCanExecuteChanged();
        DownPermissionsSetCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Accepts the dialog: replaces the role's markers with the checked ones, stores the edit
    /// period, sets Result and closes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOk))]
    private void Ok()
    {
        if (_role == null || !CanOk())
        {
            return;
        }

        // Existing markers are removed first so the checked set fully replaces them; ToList avoids
        // changing the collection being enumerated.
        foreach (var marker in _role.Markers.ToList())
        {
            _role.ChildObjects.Remove(marker);
        }

        // Each source's display text is rebuilt as in UpdateMarkers and compared to the checked
        // texts to find which markers to add by Name.
        var checkedMarkers = new HashSet<string>(MarkerChecks.CheckedValues);
        for (var i = 0; i < _markerSources.Count; i++)
        {
            var text = L.Text(_markerSources[i].LocalName) ?? _markerSources[i].LocalName ?? _markerSources[i].Name;
            if (checkedMarkers.Contains(text))
            {
                _role.ChildObjects.Add(new MarkerDescription(_markerSources[i].Name));
            }
        }

        // Convert.ToInt32 on a decimal rounds to the nearest integer, ties to even: 2.5 gives 2,
        // 3.5 gives 4.
        _role.DocEditPeriod = Convert.ToInt32(DocEditPeriod);
        Result = _role;
        RequestClose(true);
    }

    /// <summary>
    /// Null role or locked role both give false.
    /// </summary>
    private bool CanOk() => _role?.Locked == false;

    /// <summary>
    /// Closes without setting Result, so the caller sees null.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        Result = null;
        RequestClose(false);
    }

    /// <summary>
    /// Offers only catalog interfaces the role lacks, and appends the picked one at the end of the
    /// order.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditRole))]
    private async Task AddInterfaceAsync()
    {
        if (!CanEditRole()) return;
        var rows = _interfaces.Where(i => _role.Interfaces.All(ri => ri.Code != i.Code))
            .Select(i => new NamedPickerRow { Name = L.Text(i.Name) ?? i.Name, Code = i.Code })
            .ToList();
        var selected = await _dialogs.SelectFromTableAsync(
            L.Get("#RolesAndInterfaces/Interfaces"),
            new[] { new SelectFromTableColumn("Name", L.Get("#Name"), 320) },
            rows);
        // A negative index means nothing was picked.
        if (selected < 0) return;
        // Order equals the current count, one past the renumbered 0..n-1 range, so the new
        // interface sorts last.
        _role.ChildObjects.Add(new RoleInterface(rows[selected].Code, _role.Interfaces.Count()));
        UpdateInterfaces();
    }

    /// <summary>
    /// Removes the interface at the selected row; the same Order sort as UpdateInterfaces keeps row
    /// index and list index aligned.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteInterface))]
    private void DeleteInterface()
    {
        if (!CanDeleteInterface()) return;
        _role.ChildObjects.Remove(_role.Interfaces.OrderBy(i => i.Order).ToList()[SelectedInterfaceIndex]);
        UpdateInterfaces();
    }

    /// <summary>
    /// Swaps the selected interface with the one above by adjusting Order: with orders 0, 1, 2 and
    /// row 2 selected, row 2 becomes 1 and row 1 becomes 2, then the list is re-sorted and
    /// renumbered.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpInterface))]
    private void UpInterface()
    {
        if (!CanUpInterface()) return;
        var list = _role.Interfaces.OrderBy(i => i.Order).ToList();
        list[SelectedInterfaceIndex].Order--;
        list[SelectedInterfaceIndex - 1].Order++;
        SelectedInterfaceIndex--;
        UpdateInterfaces();
    }

    /// <summary>
    /// Mirror of UpInterface: the selected item gains one and the one below loses one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownInterface))]
    private void DownInterface()
    {
        if (!CanDownInterface()) return;
        var list = _role.Interfaces.OrderBy(i => i.Order).ToList();
        list[SelectedInterfaceIndex].Order++;
        list[SelectedInterfaceIndex + 1].Order--;
        SelectedInterfaceIndex++;
        UpdateInterfaces();
    }

    /// <summary>
    /// Offers permission sets defined for users that the role lacks, matched by Name, and appends
    /// the picked one last.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditRole))]
    private async Task AddPermissionsSetAsync()
    {
        if (!CanEditRole()) return;
        // Picker Code carries the set's Name, which RolePermissionsSet is created from.
        var items = KApp.Context?.Users?.PermissionsSets;
        var rows = (items ?? Enumerable.Empty<PermissionsSet>())
            .Where(set => _role.PermissionsSets.All(rp => rp.Name != set.Name))
            .Select(i => new NamedPickerRow { Name = L.Text(i.Name) ?? i.Name, Code = i.Name })
            .ToList();
        var selected = await _dialogs.SelectFromTableAsync(
            L.Get("#RolesAndInterfaces/PermissionsSets"),
            new[] { new SelectFromTableColumn("Name", L.Get("#Name"), 320) },
            rows);
        if (selected < 0) return;
        _role.ChildObjects.Add(new RolePermissionsSet(rows[selected].Code, _role.PermissionsSets.Count()));
        UpdatePermissionsSets();
    }

    /// <summary>
    /// Same removal by sorted index as DeleteInterface, for permission sets.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeletePermissionsSet))]
    private void DeletePermissionsSet()
    {
        if (!CanDeletePermissionsSet()) return;
        _role.ChildObjects.Remove(_role.PermissionsSets.OrderBy(i => i.Order).ToList()[SelectedPermissionsSetIndex]);
        UpdatePermissionsSets();
    }

    /// <summary>
    /// Same Order swap as UpInterface, for permission sets.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpPermissionsSet))]
    private void UpPermissionsSet()
    {
        if (!CanUpPermissionsSet()) return;
        var list = _role.PermissionsSets.OrderBy(i => i.Order).ToList();
        list[SelectedPermissionsSetIndex].Order--;
        list[SelectedPermissionsSetIndex - 1].Order++;
        SelectedPermissionsSetIndex--;
        UpdatePermissionsSets();
    }

    /// <summary>
    /// Same Order swap as DownInterface, for permission sets.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownPermissionsSet))]
    private void DownPermissionsSet()
    {
        if (!CanDownPermissionsSet()) return;
        var list = _role.PermissionsSets.OrderBy(i => i.Order).ToList();
        list[SelectedPermissionsSetIndex].Order++;
        list[SelectedPermissionsSetIndex + 1].Order--;
        SelectedPermissionsSetIndex++;
        UpdatePermissionsSets();
    }

    /// <summary>
    /// Every list command also requires an unlocked role; moving up needs a row above, moving down
    /// a row below.
    /// </summary>
    private bool CanEditRole() => _role?.Locked == false;
    private bool CanDeleteInterface() => CanEditRole() && SelectedInterfaceIndex >= 0 && _role.Interfaces.Any();
    private bool CanUpInterface() => CanEditRole() && SelectedInterfaceIndex > 0;
    /// <summary>
    /// With three interfaces, down is allowed for rows 0 and 1 only.
    /// </summary>
    private bool CanDownInterface() => CanEditRole() && SelectedInterfaceIndex >= 0 && SelectedInterfaceIndex < _role.Interfaces.Count() - 1;
    private bool CanDeletePermissionsSet() => CanEditRole() && SelectedPermissionsSetIndex >= 0 && _role.PermissionsSets.Any();
    private bool CanUpPermissionsSet() => CanEditRole() && SelectedPermissionsSetIndex > 0;
    private bool CanDownPermissionsSet() => CanEditRole() && SelectedPermissionsSetIndex >= 0 && SelectedPermissionsSetIndex < _role.PermissionsSets.Count() - 1;

    /// <summary>
    /// Keeps the role's name in step with the text box on every keystroke.
    /// </summary>
    partial void OnRoleNameChanged(string value)
    {
        if (_role != null) _role.Name = value;
    }

    /// <summary>
    /// List selection changes only alter which commands are available.
    /// </summary>
    partial void OnSelectedInterfaceIndexChanged(int value) => NotifyCommands();
    partial void OnSelectedPermissionsSetIndexChanged(int value) => NotifyCommands();
    /// <summary>
    /// Each selection change reloads the panel for the new item from the role.
    /// </summary>
    partial void OnSelectedConstantIndexChanged(int value) => LoadConstantPermissionsUi();
    partial void OnSelectedDictionaryIndexChanged(int value) => LoadDictionaryPermissionsUi();
    partial void OnSelectedDocumentIndexChanged(int value) => LoadDocumentPermissionsUi();
    partial void OnSelectedDictPropertyIndexChanged(int value) => LoadDictPropertyPermissionUi();
    partial void OnSelectedDocPropertyIndexChanged(int value) => LoadDocPropertyPermissionUi();
    /// <summary>
    /// Only the option that became true applies, so a radio group switching from one flag to
    /// another writes the field once, not for the flag being cleared.
    /// </summary>
    partial void OnDictPropertyAsCommonChanged(bool value) { if (value) ApplyDictPropertyPermission(); }
    partial void OnDictPropertyReadOnlyChanged(bool value) { if (value) ApplyDictPropertyPermission(); }
    partial void OnDictPropertyAccessDeniedChanged(bool value) { if (value) ApplyDictPropertyPermission(); }
    partial void OnDocPropertyAsCommonChanged(bool value) { if (value) ApplyDocPropertyPermission(); }
    partial void OnDocPropertyReadOnlyChanged(bool value) { if (value) ApplyDocPropertyPermission(); }
    partial void OnDocPropertyAccessDeniedChanged(bool value) { if (value) ApplyDocPropertyPermission(); }
}
