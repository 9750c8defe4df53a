/*
 * Holds the wizard's steps and shows one at a time. Each step's service form becomes a
 * MetadataFormViewModel, whose FormContent becomes CurrentPage. InitializeAsync must be called to
 * show the first step, after which StepIndex drives the visibility of Back, Forward and Finish.
 * Moving forward or finishing asks the current form's closing actions first; going back does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Services;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ServiceForms;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Wizards;

/// <summary>
/// Steps through a wizard: each <see cref="WizardStep"/> shows its service form as a page. Forward
/// and Finish leave a page only when its Closing actions agree; Finish marks the wizard finished
/// through the wizard service. A required wizard offers no Cancel and cannot be closed before it
/// is finished.
/// </summary>
public partial class WizardViewModel : ObservableObject
{
    private readonly WizardMetadata _wizard;
    private readonly IDialogService _dialogs;
    private readonly AvaloniaWindowsManager? _windows;
    private readonly AvaloniaConsoleViewModel? _console;
    private readonly List<WizardStep> _steps;
    private MetadataFormViewModel? _currentForm;
    private bool _finished;

    [ObservableProperty] private object? _currentPage;
    /// <summary>
    /// -1 means no page is shown, as before InitializeAsync or when there are no steps. Example
    /// with three steps: at 0 only Forward shows, at 1 Back and Forward, at 2 Back and Finish.
    /// </summary>
    [ObservableProperty] private int _stepIndex = -1;

    public WizardViewModel(WizardMetadata wizard, IDialogService dialogs, AvaloniaWindowsManager? windows = null,
        AvaloniaConsoleViewModel? console = null)
    {
        _wizard = wizard ?? throw new ArgumentNullException(nameof(wizard));
        _dialogs = dialogs;
        _windows = windows;
        _console = console;
        _steps = wizard.Steps.ToList();
        Title = L.Text(wizard.Name) ?? wizard.Id ?? string.Empty;
    }

    public event EventHandler? CloseRequested;

    public string Title { get; }

    public bool IsBackVisible => StepIndex > 0;

    public bool IsForwardVisible => StepIndex >= 0 && StepIndex < _steps.Count - 1;

    public bool IsFinishVisible => StepIndex == _steps.Count - 1;

    public bool IsCancelVisible => !_wizard.Required;

    public async Task InitializeAsync()
    {
        if (_steps.Count == 0)
        {
            StepIndex = -1;
            return;
        }
        await ShowStepAsync(0).ConfigureAwait(true);
    }

    partial void OnStepIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsBackVisible));
        OnPropertyChanged(nameof(IsForwardVisible));
        OnPropertyChanged(nameof(IsFinishVisible));
    }

    /// <summary>
    /// The new form is initialized before anything changes. A missing form or a refused
    /// initialization returns false and leaves the page and index as they were; only on success is
    /// the old form closed.
    /// </summary>
    private async Task<bool> ShowStepAsync(int index)
    {
        var step = _steps[index];
        var form = KApp.Context.Metadata.Forms.OfType<ServiceFormMetadata>().FirstOrDefault(f => f.Name == step.ServiceFormName);
        if (form == null)
        {
            await _dialogs.ShowErrorAsync(L.Format("#Avalonia/Document/FormNotFound", step.ServiceFormName)).ConfigureAwait(true);
            return false;
        }

        var vm = new MetadataFormViewModel(form, _dialogs, _windows!, _console);
        if (!await vm.InitializeAsync().ConfigureAwait(true))
            return false;

        _currentForm?.OnClosed();
        _currentForm = vm;
        CurrentPage = vm.FormContent;
        StepIndex = index;
        return true;
    }

    private async Task<bool> LeaveStepAsync() =>
        _currentForm == null || await _currentForm.TryClosingAsync().ConfigureAwait(true);

    [RelayCommand]
    private async Task Back()
    {
        // Going back skips the current form's closing actions.
        if (StepIndex > 0)
            await ShowStepAsync(StepIndex - 1).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task Forward()
    {
        // Does nothing on the last step or when the closing actions refuse.
        if (StepIndex < _steps.Count - 1 && await LeaveStepAsync().ConfigureAwait(true))
            await ShowStepAsync(StepIndex + 1).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task Finish()
    {
        if (!await LeaveStepAsync().ConfigureAwait(true))
            return;
        try
        {
            // With no wizard service registered, nothing is recorded, yet the wizard still counts
            // as finished. A service that throws keeps the wizard open.
            KApp.Context.Services.GetService<IWizardService>()?.FinishWizard(_wizard.Id);
        }
        catch (Exception ex)
        {
            await _dialogs.ShowErrorAsync(ex.Message).ConfigureAwait(true);
            return;
        }
        _finished = true;
        _currentForm?.OnClosed();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        if (!TryClose())
            return;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>False keeps the window open: a required wizard closes only once finished.</summary>
    public bool TryClose()
    {
        if (_wizard.Required && !_finished)
            return false;
        // The current form is closed only when the close is allowed.
        _currentForm?.OnClosed();
        return true;
    }
}
