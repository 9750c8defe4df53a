/*
 * View model for a dialog that lists the attachments of a dictionary or document object and lets
 * the user add, export and delete them. Changes are staged in memory: commands edit the attachment
 * list and a separate deleted list, then call RefreshControl to push the list into the control and
 * re-evaluate what can run. Only Ok writes to the repository, saving current attachments and
 * marking deleted stored ones; Cancel just closes. Add and delete rights come from the current
 * user's role for the owner's object name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Controls.Attachments;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Dictionaries
{
	/// <summary>
	/// ViewModel attachments window.
	/// </summary>
	public partial class AttachmentsWindowViewModel : ObservableObject
	{
		/// <summary>
		/// Window dialog service.
		/// </summary>
		private readonly IDialogService _dialogs;

		/// <summary>
		/// Window.
		/// </summary>
		private readonly global::Avalonia.Controls.Window _owner;

		/// <summary>
		/// Owner object.
		/// </summary>
		private readonly BaseObject _ownerObject;

		/// <summary>
		/// New and existing attachments.
		/// </summary>
		private readonly List<AttachmentObject> _attachments = [];

		/// <summary>
		/// Deleted attachments.
		/// </summary>
		private readonly List<AttachmentObject> _deletedAttachments = [];

		/// <summary>
		/// Attachments metadata.
		/// </summary>
		private readonly AttachmentMetadata? _metadata;

		/// <summary>
		/// Initializes view model for attachments dialog window.
		/// </summary>
		/// <param name="owner">Dialog window.</param>
		/// <param name="ownerObject">Owner object for setting attachments.</param>
		/// <param name="readOnly">Read only access.</param>
		/// <param name="dialogs">Window dialog service.</param>
		public AttachmentsWindowViewModel(
			global::Avalonia.Controls.Window owner,
			BaseObject ownerObject,
			bool readOnly,
			IDialogService dialogs)
		{
			_owner = owner ?? throw new ArgumentNullException(nameof(owner));
			_ownerObject = ownerObject ?? throw new ArgumentNullException(nameof(ownerObject));
			_dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
			ReadOnly = readOnly;

			// Metadata is set only for dictionary and document owners; for any other owner it
			// stays null, and CheckFileAsync then rejects every file.
			if (ownerObject is DictionaryObject dictionaryObject)
			{
				_metadata = dictionaryObject.MetaData.AttachmentMetadata;
			}
			else if (ownerObject is DocumentObject documentObject)
			{
				_metadata = documentObject.MetaData.AttachmentMetadata;
			}

			// Attachments must be loaded before the control is built, because RefreshControl
			// passes the loaded list to it.
			LoadAttachments();

			// The control itself stays read-only; all edits go through this view model's commands.
			AttachmentsControl = new AttachmentsControl
			{
				ShowNames = true,
				ReadOnly = true
			};
			// RefreshControl also subscribes to the control's selection changes.
			RefreshControl();
		}

		/// <summary>
		/// Attachments control.
		/// </summary>
		public AttachmentsControl AttachmentsControl { get; }

		/// <summary>
		/// Gets a value indicating whether is read only.
		/// </summary>
		public bool ReadOnly { get; }

		/// <summary>
		/// Gets or sets selected attachment.
		/// </summary>
		public AttachmentObject? SelectedAttachment
		{
			// Selection has no backing field here; the control is the single source of truth.
			get => AttachmentsControl.SelectedAttachment;
			set
			{
				AttachmentsControl.SelectedAttachment = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(CanSaveAs));
				OnPropertyChanged(nameof(CanDeleteAttachment));
				SaveAsCommand.NotifyCanExecuteChanged();
				DeleteAttachmentCommand.NotifyCanExecuteChanged();
			}
		}

		/// <summary>
		/// Gets whether can add attachment.
		/// </summary>
		public bool CanAddAttachment => !ReadOnly && HasAddPermission();

		/// <summary>
		/// Gets whether can save selected attachment.
		/// </summary>
		public bool CanSaveAs => SelectedAttachment is not null;

		/// <summary>
		/// Gets whether can delete selected attachment.
		/// </summary>
		public bool CanDeleteAttachment => !ReadOnly && SelectedAttachment is not null && HasDeletePermission();

		/// <summary>
		/// Gets whether can finish the dialog with Ok.
		/// </summary>
		public bool CanOk => _ownerObject is not null && (HasAddPermission() || HasDeletePermission());

		/// <summary>
		/// Adds attachment.
		/// </summary>
		[RelayCommand(CanExecute = nameof(CanAddAttachment))]
		private async Task AddAttachment()
		{
			// Repeats the CanExecute check in case the command is invoked without it.
			if (_owner.StorageProvider is null || !CanAddAttachment)
			{
				return;
			}

			var files = await _owner.StorageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
			{
				AllowMultiple = true
			}).ConfigureAwait(true);

			// Files are added one at a time, since each may raise its own dialogs.
			foreach (var file in files)
			{
				if (file is not null)
				{
					await AddFileAsync(file).ConfigureAwait(true);
				}
			}
		}

		/// <summary>
		/// Saves attachment.
		/// </summary>
		[RelayCommand(CanExecute = nameof(CanSaveAs))]
		private async Task SaveAs()
		{
			var attachment = SelectedAttachment;
			if (attachment?.Body is null || _owner.StorageProvider is null)
			{
				return;
			}

			// For example, Name "report" with Type "pdf" suggests "report.pdf"; an empty Type
			// suggests just "report".
			var fileName = string.IsNullOrEmpty(attachment.Type)
				? attachment.Name
				: attachment.Name + "." + attachment.Type;

			var file = await _owner.StorageProvider.SaveFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerSaveOptions
			{
				SuggestedFileName = fileName
			}).ConfigureAwait(true);

			if (file is null)
			{
				return;
			}

			try
			{
				// Failures while opening or writing the file are shown to the user instead of
				// propagating.
				await using var stream = await file.OpenWriteAsync().ConfigureAwait(true);
				await stream.WriteAsync(attachment.Body).ConfigureAwait(true);
			}
			catch (Exception exception)
			{
				await _dialogs.ShowErrorAsync(exception.Message).ConfigureAwait(true);
			}
		}

		/// <summary>
		/// Deletes selected attachment.
		/// </summary>
		[RelayCommand(CanExecute = nameof(CanDeleteAttachment))]
		private async Task DeleteAttachment()
		{
			var attachment = SelectedAttachment;
			if (attachment is null || !CanDeleteAttachment)
			{
				return;
			}

			var result = await _dialogs.ConfirmAsync(L.Get("#Attachments/DeleteQuestion"), L.Get("#Delete")).ConfigureAwait(true);
			if (!result)
			{
				return;
			}

			// The removal is only staged; nothing is stored until Ok.
			_attachments.Remove(attachment);
			_deletedAttachments.Add(attachment);
			SelectedAttachment = null;
			RefreshControl();
		}

		/// <summary>
		/// Saves changes and closes the dialog.
		/// </summary>
		[RelayCommand(CanExecute = nameof(CanOk))]
		private void Ok()
		{
			if (!CanOk)
			{
				return;
			}

			// Every remaining attachment is saved, whether or not it changed.
			foreach (var attachment in _attachments)
			{
				KApp.Context.Repository.SaveChanges(attachment);
			}

			// New attachments were never stored, so they are simply dropped; stored ones are
			// flagged Deleted and their body cleared before saving.
			foreach (var deletedAttachment in _deletedAttachments.Where(a => !a.IsNew))
			{
				deletedAttachment.Deleted = true;
				deletedAttachment.Body = [];
				KApp.Context.Repository.SaveChanges(deletedAttachment);
			}

			// True tells the listener the changes were saved.
			CloseRequested?.Invoke(this, true);
		}

		/// <summary>
		/// Closes the dialog without saving changes.
		/// </summary>
		[RelayCommand]
		private void Cancel()
		{
			// Staged additions and deletions are abandoned because nothing is saved.
			CloseRequested?.Invoke(this, false);
		}

		/// <summary>
		/// Close requested event.
		/// </summary>
		public event EventHandler<bool>? CloseRequested;

		/// <summary>
		/// Attachments are looked up by the owner's object name and code; other owner types leave
		/// the list empty.
		/// </summary>
		private void LoadAttachments()
		{
			_attachments.Clear();
			if (_ownerObject is DictionaryObject dictionaryObject)
			{
				_attachments.AddRange(KApp.Context.Repository.GetAllAttachments(_ownerObject.ObjectName, dictionaryObject.Code));
				return;
			}

			if (_ownerObject is DocumentObject documentObject)
			{
				_attachments.AddRange(KApp.Context.Repository.GetAllAttachments(_ownerObject.ObjectName, documentObject.Code));
			}
		}

		private void RefreshControl()
		{
			AttachmentsControl.SetAttachments(_attachments, _ownerObject);
			// Unsubscribing first keeps exactly one handler attached, however often the control is
			// refreshed.
			AttachmentsControl.SelectionChanged -= OnSelectionChanged;
			AttachmentsControl.SelectionChanged += OnSelectionChanged;
			OnPropertyChanged(nameof(CanAddAttachment));
			OnPropertyChanged(nameof(CanOk));
			AddAttachmentCommand.NotifyCanExecuteChanged();
			OkCommand.NotifyCanExecuteChanged();
		}

		/// <summary>
		/// Raised when the user selects in the control directly, so bindings that depend on the
		/// selection are updated.
		/// </summary>
		private void OnSelectionChanged(object? sender, EventArgs e)
		{
			OnPropertyChanged(nameof(SelectedAttachment));
			OnPropertyChanged(nameof(CanSaveAs));
			OnPropertyChanged(nameof(CanDeleteAttachment));
			SaveAsCommand.NotifyCanExecuteChanged();
			DeleteAttachmentCommand.NotifyCanExecuteChanged();
		}

		private async Task AddFileAsync(global::Avalonia.Platform.Storage.IStorageFile file)
		{
			// Files without a local path are skipped without any message.
			var path = file.TryGetLocalPath();
			if (string.IsNullOrEmpty(path))
			{
				return;
			}

			var name = Path.GetFileNameWithoutExtension(path);
			// For example, "Report.PDF" gives name "Report" and type "pdf"; a file with no
			// extension gets an empty type.
			var ext = (Path.GetExtension(path) ?? string.Empty).Replace(".", string.Empty)
				.ToLowerInvariant();

			if (!await CheckFileAsync(path).ConfigureAwait(true))
			{
				return;
			}

			// FileShare.ReadWrite allows reading a file that another program still has open for
			// writing.
			var data = FileUtils.ReadAllBytes(path, FileAccess.Read, FileShare.ReadWrite);
			await AddAttachmentAsync(name, ext, data).ConfigureAwait(true);
		}

		/// <summary>
		/// Returns true only when metadata exists and the file size fits the limit; an oversized
		/// file also shows an error with its size and the limit.
		/// </summary>
		private async Task<bool> CheckFileAsync(string fileName)
		{
			if (_metadata is null)
			{
				return false;
			}

			var info = new FileInfo(fileName);
			// A file exactly MaxLength bytes long is accepted.
			if (info.Length <= _metadata.MaxLength)
			{
				return true;
			}

			await _dialogs.ShowErrorAsync(
				string.Format(L.Get("#Attachments/TooBigError"), fileName, info.Length, _metadata.MaxLength)).ConfigureAwait(true);
			return false;
		}

		private async Task AddAttachmentAsync(string name, string type, byte[] data)
		{
			// An exact, case-sensitive name match means the file replaces that attachment's type
			// and body, keeping its name, if the user answers Yes.
			var attachment = _attachments.FirstOrDefault(a => a.Name == name);
			if (attachment is not null &&
				await _dialogs.ShowAsync(L.Get("#Attachments/AttachmentAlreadyExists"), L.Get("#Warning"), Prisanix.UI.Abstractions.UiDialogButtons.YesNo) != Prisanix.UI.Abstractions.UiDialogResult.Yes)
			{
				return;
			}

			if (attachment is not null)
			{
				attachment.Type = type;
				attachment.Body = data;
				RefreshControl();
				return;
			}

			// The prompt's length limit comes from the metadata field matching the name field;
			// First throws if no field matches.
			var nameLength = ((StringField)_metadata!.Fields.First(f => f.LikeIs(_metadata.NameField))).MaxLength;
			string? attName = await _dialogs.EnterStringAsync(
				L.Get("#Attachments/EnterAttachmentName"),
				name,
				nameLength)
				.ConfigureAwait(true);
			// Keeps asking while the entered name is already taken, offering the file name each
			// time; cancelling yields null and ends the loop.
			while (attName is not null && _attachments.Any(a => a.Name == attName))
			{
				attName = await _dialogs.EnterStringAsync(
					L.Get("#Attachments/EnterAttachmentName"),
					name,
					nameLength)
					.ConfigureAwait(true);
			}

			if (attName is null)
			{
				return;
			}

			// The new attachment is created for the owner's object name but only added to the
			// in-memory list here.
			attachment = KApp.Context.Repository.CreateAttachment(_ownerObject.ObjectName);
			attachment.Owner = _ownerObject;
			attachment.Name = attName;
			attachment.Type = type;
			attachment.Body = data;
			_attachments.Add(attachment);
			RefreshControl();
		}

		/// <summary>
		/// Adding needs the role's Create permission for the owner's dictionary or document; other
		/// owner types never qualify.
		/// </summary>
		private bool HasAddPermission()
		{
			if (_ownerObject is DictionaryObject)
			{
				return KApp.Context.Users.CurrentUser.Role
					.GetDictionariesWhichCanBe(KApp.Context, DictionaryPermission.PermissionType.Create).Contains(_ownerObject.ObjectName);
			}

			return _ownerObject is DocumentObject &&
				KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Create).Contains(_ownerObject.ObjectName);
		}

		/// <summary>
		/// Deleting needs the role's Delete permission, checked the same way as adding.
		/// </summary>
		private bool HasDeletePermission()
		{
			if (_ownerObject is DictionaryObject)
			{
				return KApp.Context.Users.CurrentUser.Role
					.GetDictionariesWhichCanBe(KApp.Context, DictionaryPermission.PermissionType.Delete).Contains(_ownerObject.ObjectName);
			}

			return _ownerObject is DocumentObject &&
				KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Delete).Contains(_ownerObject.ObjectName);
		}
	}
}
