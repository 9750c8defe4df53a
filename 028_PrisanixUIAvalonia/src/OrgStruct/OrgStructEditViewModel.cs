/*
 * Edits an org-structure object in a dialog. Load copies the object's code, name and current flag
 * into bindable properties and, when the application metadata holds an org-structure form
 * description, builds an extra form whose context mirrors the object's fields. Ok checks the name
 * and the extra form's required fields, writes the editor values back into the object and closes
 * with it as Result, while Cancel closes with Result null. While the dialog is open, each change
 * in the form context is copied into the object and the whole context is refilled from it. Load
 * must run before Ok, which dereferences the object without a check.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Builder.Form;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ViewModels;

namespace Prisanix.UI.Avalonia.OrgStruct;

public partial class OrgStructEditViewModel : ViewModelBase
{
    /// <summary>
    /// Null when built by the parameterless constructor; it is handed on unchanged to the form
    /// runtime.
    /// </summary>
    private readonly IDialogService? _dialogs;
    private OrgStructObject? _object;
    private FormContext? _additionalContext;
    private AvaloniaFormRuntime? _additionalRuntime;
    /// <summary>
    /// Set while a context change is handled, so the refill that follows cannot re-enter the
    /// handler.
    /// </summary>
    private bool _skipContextUpdate;

    public OrgStructEditViewModel()
        : this(null)
    {
    }

    public OrgStructEditViewModel(IDialogService? dialogs)
    {
        _dialogs = dialogs;
    }

    [ObservableProperty]
    private string _code = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isCurrent;

    [ObservableProperty]
    private string _validationError = string.Empty;

    [ObservableProperty]
    private bool _hasAdditionalFields;

    [ObservableProperty]
    private Control? _additionalContent;

    public OrgStructObject? Result { get; private set; }

    public void Load(OrgStructObject item)
    {
        _object = item ?? throw new ArgumentNullException(nameof(item));
        Code = item.Code.ToString();
        Name = item.Name ?? string.Empty;
        IsCurrent = item.IsCurrent;
        ValidationError = string.Empty;
        // Cleared so a Result from an earlier Ok does not survive a new Load.
        Result = null;
        SetupAdditionalFields();
    }

    [RelayCommand]
    private void Ok()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            ValidationError = L.Get("#OrgStruct/NameRequired");
            return;
        }

        // Required extra fields are checked only when the form was built; on failure the dialog
        // stays open and ValidationError is left unchanged.
        if (_additionalRuntime != null && !_additionalRuntime.ValidateRequired())
        {
            return;
        }

        // Runs before Name and IsCurrent are assigned, so if a form field writes the same members,
        // the dialog's own values win.
        ApplyAdditionalFields();
        _object!.Name = Name.Trim();
        _object.IsCurrent = IsCurrent;
        Result = _object;
        RequestClose(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = null;
        RequestClose(false);
    }

    private void SetupAdditionalFields()
    {
        // Reset first so a repeated Load, or one without matching metadata, leaves no form from an
        // earlier call.
        HasAdditionalFields = false;
        AdditionalContent = null;
        _additionalContext = null;
        _additionalRuntime = null;

        var app = KApp.Context;
        // If several org-structure form descriptions are registered, the last one is used.
        var metadata = app?.Metadata?.Forms?.OfType<OrgStructFormMetadata>().LastOrDefault();
        if (metadata == null || app == null || _object == null)
        {
            return;
        }

        _additionalContext = new FormContext(app);
        _additionalRuntime = new AvaloniaFormRuntime(metadata, _additionalContext, _dialogs);
        AdditionalContent = AvaloniaFormBuilder.Build(_additionalRuntime, metadata);
        HasAdditionalFields = true;
        // The context is filled before the editors are synced and before the handler is attached,
        // so this first fill shows the object's values without writing back into it.
        FillByMetadata(_object.MetaData);
        _additionalRuntime.SyncAllEditorsFromContext();
        _additionalContext.PropertyChanged += OnAdditionalContextPropertyChanged;
    }

    private void ApplyAdditionalFields()
    {
        if (_additionalRuntime == null || _additionalContext == null)
        {
            return;
        }

        _additionalRuntime.SyncAllEditorsToContext();

        // Each field is copied under its FieldName and again under its DbFieldName when that name
        // differs, ignoring case.
        foreach (var field in _object!.MetaData.Fields)
        {
            CopyContextToObject(field.FieldName);
            if (!string.IsNullOrEmpty(field.DbFieldName) &&
                !string.Equals(field.DbFieldName, field.FieldName, StringComparison.OrdinalIgnoreCase))
            {
                CopyContextToObject(field.DbFieldName);
            }
        }
    }

    private void CopyContextToObject(string fieldName)
    {
        if (string.IsNullOrEmpty(fieldName) || !_additionalContext!.HaveProperty(fieldName))
        {
            return;
        }

        _object![fieldName].SetValue(_additionalContext[fieldName].GetValue());
    }

    private void OnAdditionalContextPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_object == null || _skipContextUpdate || string.IsNullOrEmpty(e.PropertyName))
        {
            return;
        }

        try
        {
            _skipContextUpdate = true;
            var field = _object.MetaData.Fields.FirstOrDefault(f => f.LikeIs(e.PropertyName));
            if (field == null)
            {
                return;
            }

            // After the changed value reaches the object, every field is refilled and the editors
            // are refreshed, so the form shows the object's current state.
            _object[field.FieldName] = _additionalContext![e.PropertyName];
            FillByMetadata(_object.MetaData);
            _additionalRuntime?.SyncAllEditorsFromContext();
        }
        finally
        {
            // Runs on every exit, including the early return when no field matches.
            _skipContextUpdate = false;
        }
    }

    private void FillByMetadata(BaseMetadata metadata)
    {
        if (metadata == null || _additionalContext == null)
        {
            return;
        }

        foreach (var field in metadata.Fields)
        {
            UpdateFormContext(field.FieldName);
        }

        // The second pass adds DbFieldName aliases after all FieldName entries, so both names
        // exist in the context.
        foreach (var field in metadata.Fields)
        {
            UpdateFormContext(field.DbFieldName);
        }
    }

    private void UpdateFormContext(string fieldName)
    {
        if (string.IsNullOrEmpty(fieldName) || _additionalContext == null)
        {
            return;
        }

        if (!_additionalContext.HaveProperty(fieldName))
        {
            // A missing context property is created as a copy of the object's field definition
            // under the requested name.
            _additionalContext.AddProperty(_object![fieldName].Field.Copy(fieldName, fieldName));
        }

        // The object's value always wins. For example, a null context with an object value of 5
        // becomes 5, and a non-null context with a null object becomes null. Nothing changes when
        // both are null or the values are equal.
        if (_additionalContext[fieldName].IsNull() && _object![fieldName].IsNull())
        {
            return;
        }

        if (!_additionalContext[fieldName].IsNull() && _object![fieldName].IsNull())
        {
            _additionalContext[fieldName] = _object[fieldName];
            return;
        }

        if (_additionalContext[fieldName].IsNull() && !_object![fieldName].IsNull())
        {
            _additionalContext[fieldName] = _object[fieldName];
            return;
        }

        if (!_additionalContext[fieldName].GetValue()!.Equals(_object![fieldName].GetValue()))
        {
            _additionalContext[fieldName] = _object[fieldName];
        }
    }
}
