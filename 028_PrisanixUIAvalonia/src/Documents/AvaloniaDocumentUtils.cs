/*
 * Static helpers that open, create, copy, delete and unregister documents in the Avalonia shell,
 * checking each action against the current user's role and reading everything else from
 * KApp.Context's repository and metadata. Both OpenAsync overloads apply the same steps: a read
 * check, then a switch to an existing window for the same code, then a read-only decision, then a
 * form lookup, and finally ShowDocumentAsync. ShowDocumentAsync builds a
 * DocumentFormDocumentViewModel and shows it only if its initialization succeeds. Creation paths
 * make a new document, can seed its fields, and return its code once it is shown. Status changes
 * go through ProcessDocumentTo on a clone, and admins may retry a sequence-control cancel after
 * confirming.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prisanix;
using Prisanix.Events;
using Prisanix.Users;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Documents
{
	/// <summary>
	/// Holds no state of its own; every call re-reads the context, so results follow the current
	/// user and metadata at call time.
	/// </summary>
	public static class AvaloniaDocumentUtils
	{
		/// <summary>
		/// Returns the first document form bound to the given document name, in Forms order, and
		/// ignores any later matches. It returns null for an empty name or when the context,
		/// metadata or form list is absent.
		/// </summary>
		public static DocumentFormMetadata FindForm(string documentName)
		{
			if (String.IsNullOrEmpty(documentName) || KApp.Context?.Metadata?.Forms == null)
			{
				return null;
			}
			return KApp.Context.Metadata.Forms.OfType<DocumentFormMetadata>().FirstOrDefault(f => f.DocumentName == documentName);
		}

		/// <summary>
		/// The checks run in a fixed order: no user gives false, an admin gives true, and a date
		/// before the constants' ClosedDate gives false. Otherwise the date must lie within an hour
		/// window on either side of NowDateTime. Example: with a period of 24, a document dated 30
		/// hours ago fails (30 &gt; 24), while one dated 10 hours ahead passes the window.
		/// </summary>
		public static bool CheckDocEditPeriod(DateTime dateTime, string docName)
		{
			User user = KApp.Context?.Users?.CurrentUser;
			if (user == null)
			{
				return false;
			}
			if (user.IsAdmin())
			{
				return true;
			}
			ConstantsObject constants = KApp.Context.Repository.GetConstants();
			if (dateTime < constants.ClosedDate)
			{
				return false;
			}
			DocumentPermission permission = user.Role.Permissions.OfType<DocumentPermission>().FirstOrDefault(p => p.ObjectName == docName);
			// A period on the document-specific permission overrides the role period. Only the
			// role period treats a value of 0 or less as unlimited, so a per-permission period has
			// no such shortcut.
			bool allowed = permission != null && permission.HasDocEditPeriod
				? Math.Abs(dateTime.Subtract(KApp.Context.NowDateTime).TotalHours) <= permission.DocEditPeriod
				: user.Role.DocEditPeriod <= 0 || Math.Abs(dateTime.Subtract(KApp.Context.NowDateTime).TotalHours) <= user.Role.DocEditPeriod;
			// The future-date limit applies only when a document-specific permission exists. The
			// cutoff is the start of tomorrow, so any time today passes: at 10:00, a date of 23:30
			// today is allowed and 00:00 tomorrow is not.
			if (allowed && permission != null && !permission.AllowFutureDate)
			{
				allowed = dateTime < KApp.Context.NowDateTime.Date.AddDays(1);
			}
			return allowed;
		}

		/// <summary>
		/// Loads only the header first, to resolve the type and check rights before fetching the
		/// full document. A missing header, type or read right ends the call silently. Any
		/// exception is written to the console, if given, and shown in a dialog.
		/// </summary>
		public static async Task OpenAsync(Guid code, AvaloniaWindowsManager windows, IDialogService dialogs, AvaloniaConsoleViewModel console = null, ShellDocumentViewModel parentDocument = null)
		{
			try
			{
				DocumentHeaderObject docHeader = KApp.Context.Repository.GetDocumentHeader(code);
				if (docHeader == null)
				{
					return;
				}
				DocumentMetadata docMetadata = KApp.Context.Metadata.GetDocumentByType(docHeader.TypeId);
				if (docMetadata == null)
				{
					return;
				}
				if (!CanRead(docMetadata.ObjectName))
				{
					return;
				}

				// already open — switch to it instead of opening a second instance
				DocumentFormDocumentViewModel existing = windows.Windows.OfType<DocumentFormDocumentViewModel>().FirstOrDefault(d => d.Object?.Code == code);
				if (existing != null)
				{
					windows.SwitchTo(existing);
					return;
				}

				// The document opens read-only unless the user can edit this type and the date
				// passes CheckDocEditPeriod. Non-admins are further limited to documents that
				// IsOurDocument accepts.
				bool readOnly = !(CanEdit(docMetadata.ObjectName) && CheckDocEditPeriod(docHeader.DocDateTime, docMetadata.ObjectName));
				if (!readOnly && !IsAdmin() && !KApp.Context.IsOurDocument(docHeader))
				{
					readOnly = true;
				}

				DocumentFormMetadata form = FindForm(docMetadata.ObjectName);
				if (form == null)
				{
					await dialogs.ShowErrorAsync(L.Format("#Avalonia/Document/FormNotFound", docMetadata.ObjectName)).ConfigureAwait(true);
					return;
				}

				DocumentObject doc = KApp.Context.Repository.GetDocument(code);
				if (doc == null)
				{
					await dialogs.ShowErrorAsync(L.Format("#Avalonia/Document/FormNotFound", code)).ConfigureAwait(true);
					return;
				}

				// A false result means InitializeAsync failed, so no window is shown. The user
				// gets no dialog, only a console warning.
				if (!await ShowDocumentAsync(form, doc, windows, dialogs, console, readOnly, parentDocument).ConfigureAwait(true))
				{
					console?.WriteWarning("Document form '" + form.Name + "' did not open (BeforeOpen canceled?).", null);
				}
			}
			catch (Exception e)
			{
				console?.WriteError(e.Message, e.ToString());
				await dialogs.ShowErrorAsync(e.Message).ConfigureAwait(true);
			}
		}

		/// <summary>
		/// Performs the same checks for an already loaded document, but has no try/catch, so
		/// exceptions reach the caller. A null document is ignored, and the result of
		/// ShowDocumentAsync is discarded.
		/// </summary>
		public static async Task OpenAsync(DocumentObject doc, AvaloniaWindowsManager windows, IDialogService dialogs, AvaloniaConsoleViewModel console = null, ShellDocumentViewModel parentDocument = null)
		{
			if (doc == null)
			{
				return;
			}
			string documentName = doc.MetaData.ObjectName;
			if (!CanRead(documentName))
			{
				return;
			}

			// already open — switch to it instead of opening a second instance
			DocumentFormDocumentViewModel existing = windows.Windows.OfType<DocumentFormDocumentViewModel>().FirstOrDefault(d => d.Object?.Code == doc.Code);
			if (existing != null)
			{
				windows.SwitchTo(existing);
				return;
			}

			bool readOnly = !(CanEdit(documentName) && CheckDocEditPeriod(doc.DocDateTime, documentName));
			if (!readOnly && !IsAdmin() && !KApp.Context.IsOurDocument(doc))
			{
				readOnly = true;
			}

			DocumentFormMetadata form = FindForm(documentName);
			if (form == null)
			{
				await dialogs.ShowErrorAsync(L.Format("#Avalonia/Document/FormNotFound", documentName)).ConfigureAwait(true);
				return;
			}

			await ShowDocumentAsync(form, doc, windows, dialogs, console, readOnly, parentDocument).ConfigureAwait(true);
		}

		/// <summary>
		/// Passes Guid.Empty as the base code, so the new document is entered without being based
		/// on another one.
		/// </summary>
		public static async Task<Guid?> EnterAsync(string documentName, AvaloniaWindowsManager windows, IDialogService dialogs, AvaloniaConsoleViewModel console = null, Core.ExecutionContext initContext = null, ShellDocumentViewModel parentDocument = null)
		{
			return await EnterOnAsync(documentName, Guid.Empty, windows, dialogs, console, initContext, parentDocument).ConfigureAwait(true);
		}

		/// <summary>
		/// Finds the document types whose forms list the base document's type in EnterOnDocuments.
		/// Names are kept in first-seen order without duplicates, then filtered to those the user
		/// may create. A missing header or type, or any exception, yields an empty sequence.
		/// </summary>
		public static IEnumerable<string> GetEnterOnDocuments(Guid onDocCode)
		{
			try
			{
				DocumentHeaderObject header = KApp.Context.Repository.GetDocumentHeader(onDocCode);
				if (header == null)
				{
					return Array.Empty<string>();
				}
				DocumentMetadata docMetadata = KApp.Context.Metadata.GetDocumentByType(header.TypeId);
				if (docMetadata == null)
				{
					return Array.Empty<string>();
				}
				List<string> docNames = new List<string>();
				foreach (DocumentFormMetadata form in KApp.Context.Metadata.Forms.OfType<DocumentFormMetadata>().Where(f => f.EnterOnDocuments.Any(e => e.Name == docMetadata.ObjectName)))
				{
					if (!docNames.Contains(form.DocumentName))
					{
						docNames.Add(form.DocumentName);
					}
				}
				return docNames.Where(CanCreate).ToList();
			}
			catch
			{
				return Array.Empty<string>();
			}
		}

		/// <summary>
		/// With no candidates it returns null, and with one it enters it directly. With several, it
		/// shows a picker sorted by internal name. The result is the new document's code, or null
		/// if nothing was created or shown.
		/// </summary>
		public static async Task<Guid?> EnterOnAsync(Guid onDocCode, AvaloniaWindowsManager windows, IDialogService dialogs, AvaloniaConsoleViewModel console = null, ShellDocumentViewModel parentDocument = null)
		{
			List<string> docNames = GetEnterOnDocuments(onDocCode).ToList();
			if (docNames.Count == 0)
			{
				return null;
			}

			if (docNames.Count == 1)
			{
				return await EnterOnAsync(docNames[0], onDocCode, windows, dialogs, console, null, parentDocument).ConfigureAwait(true);
			}

			var rows = docNames.OrderBy(d => d).Select(doc =>
			{
				DocumentMetadata metadata = KApp.Context.Metadata.Documents.FirstOrDefault(m => m.ObjectName == doc);
				// Displays the localized LocalName and falls back to the internal name when L.Text
				// returns null.
				return new EnterOnPickerRow { Document = doc, DocumentName = L.Text(metadata?.LocalName) ?? doc };
			}).Cast<object>().ToList();

			SelectFromTableColumn[] cols = new[]
			{
				new SelectFromTableColumn(nameof(EnterOnPickerRow.DocumentName), L.Get("#Document"), 320)
			};

			int index = await dialogs.SelectFromTableAsync(L.Get("#Journal/NewDocument"), cols, rows).ConfigureAwait(true);
			// Any index outside the row list, such as a negative value, is treated as a cancelled
			// choice.
			if (index < 0 || index >= rows.Count)
			{
				return null;
			}
			EnterOnPickerRow chosen = (EnterOnPickerRow)rows[index];
			return await EnterOnAsync(chosen.Document, onDocCode, windows, dialogs, console, null, parentDocument).ConfigureAwait(true);
		}

		/// <summary>
		/// Requires the create right and a form. The new document always opens editable, and
		/// onDocCode is passed to InitializeAsync. Its code is returned only if the window was
		/// actually shown.
		/// </summary>
		public static async Task<Guid?> EnterOnAsync(string documentName, Guid onDocCode, AvaloniaWindowsManager windows, IDialogService dialogs, AvaloniaConsoleViewModel console = null, Core.ExecutionContext initContext = null, ShellDocumentViewModel parentDocument = null)
		{
			if (!CanCreate(documentName))
			{
				return null;
			}

			DocumentFormMetadata form = FindForm(documentName);
			if (form == null)
			{
				await dialogs.ShowErrorAsync(L.Format("#Avalonia/Document/FormNotFound", documentName)).ConfigureAwait(true);
				return null;
			}

			DocumentObject docObj = KApp.Context.Repository.CreateDocument(documentName);
			if (initContext != null)
			{
				foreach (string propertyName in initContext.GetProperyNames())
				{
					// Context properties that match no field by LikeIs are skipped, so extra
					// values in initContext do no harm.
					if (docObj.MetaData.Fields.Any(f => f.LikeIs(propertyName)))
					{
						docObj[propertyName].SetValue(initContext[propertyName].GetValue());
					}
				}
			}

			return await ShowDocumentAsync(form, docObj, windows, dialogs, console, false, parentDocument, onDocCode).ConfigureAwait(true)
				? docObj.Code
				: null;
		}

		/// <summary>
		/// Builds a new document of the source's type, filled from the source's header and table
		/// rows. It returns null without a message when the source, the create right or the form is
		/// missing.
		/// </summary>
		public static async Task<Guid?> CopyAsync(Guid from, AvaloniaWindowsManager windows, IDialogService dialogs, AvaloniaConsoleViewModel console = null)
		{
			DocumentObject sourceDoc = KApp.Context.Repository.GetDocument(from);
			if (sourceDoc == null)
			{
				return null;
			}

			DocumentMetadata sourceMetadata = sourceDoc.MetaData;
			if (!CanCreate(sourceMetadata.ObjectName))
			{
				return null;
			}
			DocumentFormMetadata sourceFormMetadata = FindForm(sourceMetadata.ObjectName);
			if (sourceFormMetadata == null)
			{
				return null;
			}

			CommonDocumentMetadata common = KApp.Context.Metadata.CommonDocuments;
			DocumentObject newDoc = KApp.Context.Repository.CreateDocument(sourceMetadata.ObjectName);
			// The common amount field is copied on its own, before the general field loop.
			newDoc[common.AmountField].SetValue(sourceDoc[common.AmountField].GetValue());

			// Combines the document's own fields with the common non-system fields; Union drops
			// any duplicates. The document-code field is skipped so the copy keeps the code it was
			// created with.
			foreach (Field field in sourceMetadata.Fields.Union(common.Fields.Except(common.SystemFields)))
			{
				if (field.DbFieldName != common.DocCodeField)
				{
					newDoc[field.FieldName].SetValue(sourceDoc[field.FieldName].GetValue());
				}
			}

			// Tables are paired by index, which holds because both documents share the same
			// metadata. Each source row adds one new row.
			for (int i = 0; i < sourceMetadata.Tables.Count; i++)
			{
				DocumentTableIterator sourceIter = sourceDoc.Tables[i].CreateIterator();
				while (sourceIter.Read())
				{
					newDoc.Tables[i].Add();
					foreach (Field tableField in sourceMetadata.Tables[i].Fields)
					{
						// The row-number and owner fields are not copied from the source row.
						if (tableField.DbFieldName != sourceMetadata.Tables[i].DocTableNumberField &&
							tableField.DbFieldName != sourceMetadata.Tables[i].DocTableOwnerField)
						{
							newDoc.Tables[i][tableField.FieldName].SetValue(sourceIter[tableField.FieldName].GetValue());
						}
					}
				}
			}

			// Unlike ShowDocumentAsync, this path opens the copy editable with no parent document.
			// It also runs the form's "CopyObject" actions after initialization. If either step
			// returns false, nothing is shown and null is returned.
			DocumentFormDocumentViewModel document = new DocumentFormDocumentViewModel(sourceFormMetadata, newDoc, dialogs, windows, console);
			if (!await document.InitializeAsync().ConfigureAwait(true) ||
				!await document.Form.Runtime.TryDoActionsAsync("CopyObject").ConfigureAwait(true))
			{
				return null;
			}

			windows.Show(document);
			return newDoc.Code;
		}

		/// <summary>
		/// Moves the document to Unregistered, with the admin retry prompt for sequence-control
		/// cancels. A cancel shows its reason, or a generic warning, and returns null. On success
		/// it returns the processed document from the result.
		/// </summary>
		public static async Task<DocumentObject> UnregistAsync(DocumentObject doc, IDialogService dialogs)
		{
			if (doc == null)
			{
				return null;
			}
			try
			{
				EventResult result = await ProcessWithSequencePromptAsync(doc, DocumentStatus.Unregistered, dialogs, "#Document/UnregQuestionWithWarning").ConfigureAwait(true);
				if (result.Canceled)
				{
					await dialogs.ShowErrorAsync(result.CancelReason ?? L.Get("#Warning")).ConfigureAwait(true);
					return null;
				}
				return (DocumentObject)((ObjectEventResult)result).Object;
			}
			catch (Exception e)
			{
				await dialogs.ShowErrorAsync(e.Message).ConfigureAwait(true);
				return null;
			}
		}

		/// <summary>
		/// Toggles the deletion mark: a Deleted document goes back to Unregistered, and any other
		/// status becomes Deleted. When confirmation is requested and dialogs is null, it returns
		/// null without any change.
		/// </summary>
		public static async Task<DocumentObject> DeleteAsync(DocumentObject doc, IDialogService dialogs, bool showAskMessage = true)
		{
			if (doc == null)
			{
				return null;
			}
			try
			{
				if (showAskMessage)
				{
					if (dialogs == null)
					{
						return null;
					}
					string question = doc.Status == DocumentStatus.Deleted
						? L.Get("#Document/UnmarkForDeleteQuestion")
						: L.Get("#Document/MarkForDeleteQuestion");
					if (!await dialogs.ConfirmAsync(question, L.Get("#Delete")).ConfigureAwait(true))
					{
						return null;
					}
				}
				DocumentStatus newStatus = doc.Status == DocumentStatus.Deleted ? DocumentStatus.Unregistered : DocumentStatus.Deleted;
				// The repository receives doc.Clone() rather than doc itself, so callers should
				// use the returned object.
				EventResult result = KApp.Context.Repository.ProcessDocumentTo(doc.Clone(), newStatus);
				if (result.Canceled)
				{
					await dialogs.ShowErrorAsync(result.CancelReason ?? L.Get("#Warning")).ConfigureAwait(true);
					return null;
				}
				return (DocumentObject)((ObjectEventResult)result).Object;
			}
			catch (Exception e)
			{
				await dialogs.ShowErrorAsync(e.Message).ConfigureAwait(true);
				return null;
			}
		}

		/// <summary>
		/// enterOnCode defaults to Guid.Empty when the document is not entered on another one.
		/// </summary>
		private static async Task<bool> ShowDocumentAsync(DocumentFormMetadata form, DocumentObject doc, AvaloniaWindowsManager windows, IDialogService dialogs, AvaloniaConsoleViewModel console, bool readOnly, ShellDocumentViewModel parentDocument, Guid enterOnCode = default)
		{
			DocumentFormDocumentViewModel document = new DocumentFormDocumentViewModel(form, doc, dialogs, windows, console, readOnly);
			if (!await document.InitializeAsync(enterOnCode).ConfigureAwait(true))
			{
				return false;
			}
			windows.Show(document, parentDocument);
			return true;
		}

		/// <summary>
		/// Shows the names returned by GetActualRegisterNames in an actions view. A null or empty
		/// result shows an information dialog instead of opening a window.
		/// </summary>
		public static async Task ShowActionsAsync(Guid code, AvaloniaWindowsManager windows, IDialogService dialogs)
		{
			if (windows == null) throw new ArgumentNullException(nameof(windows));
			if (dialogs == null) throw new ArgumentNullException(nameof(dialogs));
			string[] programNames = KApp.Context.Repository.GetActualRegisterNames(code);
			if (programNames == null || programNames.Length == 0)
			{
				await dialogs.ShowInfoAsync(L.Get("#Document/DocDoesNotHaveActions")).ConfigureAwait(true);
				return;
			}
			windows.Show(new DocumentActionsDocumentViewModel(code, programNames, windows));
		}

		/// <summary>
		/// The read, edit and create checks each test membership in the set of document names the
		/// role grants for one permission type.
		/// </summary>
		private static bool CanRead(string documentName)
		{
			return KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Read).Contains(documentName);
		}

		private static bool CanEdit(string documentName)
		{
			return KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Edit).Contains(documentName);
		}

		private static bool CanCreate(string documentName)
		{
			return KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Create).Contains(documentName);
		}

		/// <summary>
		/// Makes a first attempt with the default call. If it is cancelled with a
		/// SequenceControlEventResult and the user is an admin who confirms, it retries with false
		/// as the third argument. In every other case the first result is returned unchanged.
		/// </summary>
		internal static async Task<EventResult> ProcessWithSequencePromptAsync(DocumentObject doc, DocumentStatus target, IDialogService dialogs, string questionId)
		{
			EventResult result = KApp.Context.Repository.ProcessDocumentTo(doc.Clone(), target);
			User user = KApp.Context.Users?.CurrentUser;
			if (result.Canceled && result is SequenceControlEventResult && user != null && user.IsAdmin())
			{
				bool force = dialogs != null && await dialogs.ConfirmAsync(L.Get(questionId), L.Get("#Warning")).ConfigureAwait(true);
				if (force)
				{
					result = KApp.Context.Repository.ProcessDocumentTo(doc.Clone(), target, false);
				}
			}
			return result;
		}

		private static bool IsAdmin()
		{
			return KApp.Context.Users.CurrentUser.IsAdmin();
		}

		/// <summary>
		/// A picker row: Document keeps the internal name used to create the document, and
		/// DocumentName is the only column shown.
		/// </summary>
		private sealed class EnterOnPickerRow
		{
			public string Document { get; set; }
			public string DocumentName { get; set; }
		}
	}
}
