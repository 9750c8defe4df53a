/*
 * Backs a dialog that lists pending database configuration changes and lets the user accept or
 * cancel them, storing the choice in Accepted before invoking the Close callback the host assigns.
 * An optional backup first asks for a save path through the owner window's storage provider. It
 * then runs the system service's backup on a worker thread while IsBusy disables the backup
 * command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Database;
using Prisanix.Services;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.DatabaseUpdate
{
    public partial class DatabaseUpdateViewModel : ObservableObject
    {
        private readonly IDialogService _dialogs;

        [ObservableProperty]
        private bool _isBusy;

        public DatabaseUpdateViewModel(IDialogService dialogs, IReadOnlyList<ConfigActionInfo> changes)
        {
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
            Changes = new ObservableCollection<ConfigActionInfo>(changes ?? Array.Empty<ConfigActionInfo>());
            // Evaluated once: if the context, its services or the system service is missing,
            // backup stays disabled for the dialog's lifetime.
            CanBackup = KApp.Context?.Services?.GetService<ISystemService>()?.CanDoBackup() ?? false;
        }

        public ObservableCollection<ConfigActionInfo> Changes { get; }

        public bool CanBackup { get; }

        public bool Accepted { get; private set; }

        public Action? Close { get; set; }

        [RelayCommand]
        private void Accept()
        {
            Accepted = true;
            Close?.Invoke();
        }

        [RelayCommand]
        private void Cancel()
        {
            Accepted = false;
            Close?.Invoke();
        }

        [RelayCommand(CanExecute = nameof(CanBackupNow))]
        private async Task BackupAsync()
        {
            // Guards calls that reach the method without consulting the command's CanExecute.
            if (!CanBackupNow())
            {
                return;
            }

            var path = await PickBackupPathAsync().ConfigureAwait(true);
            // Null when the owner has no storage provider, the picker is dismissed or the chosen
            // file has no local path, and nothing is backed up then.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            IsBusy = true;
            try
            {
                // The backup runs off the UI thread, and ConfigureAwait(true) resumes on the
                // captured context so IsBusy and the dialogs are handled there.
                await Task.Run(() =>
                {
                    var svc = KApp.Context.Services.GetService<ISystemService>();
                    svc.DoBackup(path);
                }).ConfigureAwait(true);

                await _dialogs.ShowInfoAsync(L.Get("#DatabaseUpdate/OperationComplete")).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A failure in the backup or in the info dialog shows only its message, and
                // finally still clears IsBusy.
                await _dialogs.ShowErrorAsync(ex.Message).ConfigureAwait(true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private bool CanBackupNow() => CanBackup && !IsBusy;

        /// <summary>
        /// Re-evaluates CanBackupNow so the backup command turns off while a backup runs and back
        /// on afterwards.
        /// </summary>
        partial void OnIsBusyChanged(bool value) => BackupCommand.NotifyCanExecuteChanged();

        private async Task<string?> PickBackupPathAsync()
        {
            var owner = _dialogs.Owner;
            if (owner?.StorageProvider == null)
            {
                return null;
            }

            var version = KApp.Context?.Metadata?.AppDescription?.Version ?? string.Empty;
            // Uses local day.month.year and hour.minute; with version 1.2 the name ends _1.2.bak,
            // and with no version it ends _.bak.
            var suggestedName = $"Backup_{DateTime.Now:dd.MM.yyyy HH.mm}_{version}.bak";

            var storage = owner.StorageProvider;
            var options = new FilePickerSaveOptions
            {
                Title = L.Get("#DatabaseUpdate/CreateBackup"),
                SuggestedFileName = suggestedName,
                DefaultExtension = "bak",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType(L.Get("#DatabaseUpdate/CreateBackup"))
                    {
                        Patterns = new[] { "*.bak", "*.zip" }
                    }
                }
            };

            var file = await storage.SaveFilePickerAsync(options).ConfigureAwait(true);
            return file?.TryGetLocalPath();
        }
    }
}
