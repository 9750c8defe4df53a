using Prisanix.Core;

namespace Prisanix.UI.Abstractions;

/// <summary>
/// Builds UI controls from FormMetadata, and shows built forms.
/// </summary>
public interface IUiBuilder
{
    /// <summary>
    /// Creates the UI root object for <paramref name="form"/>.
    /// </summary>
    object BuildForm(FormMetadata form, ExecutionContext context);

    /// <summary>
    /// Shows a built form owned by <paramref name="ownerForm"/>.
    /// </summary>
    void ShowForm(string formType, string formName, ExecutionContext initContext, object ownerForm, bool isModal = false);
}

/// <summary>
/// Bag of UI services.
/// </summary>
public interface IUiServices
{
    IDialogService Dialogs { get; }
    IUiBuilder Builder { get; }
    IControlHost Host { get; }
}
