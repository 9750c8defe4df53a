/*
 * Opens, creates, copies, deletes and unregisters documents from the WinForms UI. Each action is
 * gated on the current user's role permissions, admin status, document ownership and edit period.
 * The open, create and copy paths share one sequence: check permissions, find the
 * DocumentFormMetadata whose DocumentName matches the document, build a DocumentForm with
 * UiWinFormsBuider, assign the object and raise the form's events. The form is then shown through
 * CommonWindowsManager, or disposed when an event declines. Deletion and unregistration change
 * status through Repository.ProcessDocumentTo and write canceled results to the console.
 * CheckDocEditPeriod is the shared date rule for opening, deletion and unregistration.
 */
using Prisanix.UI.WinForms.Controls.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Objects;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Metadata;
using Prisanix.Events;
using Prisanix.UI;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.Users;

namespace Prisanix.UI.WinForms.Controls
{
    /// <summary>
    /// Утилита для работы с документами.
    /// </summary>
    public static class DocumentUtils
    {
        /// <summary>
        /// Открывает документ.
        /// </summary>
        /// <param name="doc">Документ для открытия.</param>
        /// <param name="baseForm">Форма, которая отображается.</param>
        public static void Open(DocumentObject doc, BaseForm baseForm)
        {
            // Проверка прав на отображение документа
            if (!KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Read).Contains(doc.MetaData.ObjectName))
                return;

            // An already open DocumentForm holding the same document code is brought to the front
            // instead of opening a second window; matching is by Object.Code alone.
            foreach (Form form in CommonWindowsManager.Instance.GetWindows())
            {
                if (form is DocumentForm)
                {
                    if (((DocumentForm)form).Object.Code == doc.Code)
                    {
                        CommonWindowsManager.Instance.SwitchToWindow((DocumentForm)form);
                        return;
                    }
                }
            }

            // This local is true when the role grants Edit permission; the form's ReadOnly is set
            // to its negation below, so true here ends as an editable form.
            var readOnly = KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Edit).Contains(doc.MetaData.ObjectName);

            // Since && binds tighter than ||, this reads as (editable but outside the edit period)
            // or (not admin and not our document); either case clears the flag and the form opens
            // read-only.
            if (readOnly && !CheckDocEditPeriod(doc.DocDateTime, doc.MetaData.ObjectName) || !KApp.Context.Users.CurrentUser.IsAdmin() && !KApp.Context.IsOurDocument(doc))
                readOnly = false;

            // The first form metadata for this document name is used; when there is none nothing
            // opens and no message is shown.
            var docFormMetadata = KApp.Context.Metadata.Forms
                .Where(f => f is DocumentFormMetadata)
                .Select(f => (DocumentFormMetadata)f)
                .FirstOrDefault(f => f.DocumentName == doc.MetaData.ObjectName);

            if (docFormMetadata != null)
            {
                // The built form is cast with as, so a form of another type is skipped silently.
                var form = UiWinFormsBuider.BuildForm(docFormMetadata) as DocumentForm;
                if (form != null)
                {
                    form.Object = (DocumentObject)doc;
                    form.ReadOnly = !readOnly;
                    // RaiseBeforeOpen lets the form refuse to open; a refused form is disposed
                    // because it was never passed to the window manager.
                    if (form.RaiseBeforeOpen(baseForm))
                        CommonWindowsManager.Instance.ShowForm(form);
                    else
                        form.Dispose();
                }
            }
        }

        /// <summary>
        /// Fails, with an error dialog, only for a non-admin user whose date is before the
        /// constants' ClosedDate; with no KApp.Context it passes. The code-based Open calls it
        /// before the window search, so a non-admin is refused even for an already open document.
        /// </summary>
        private static bool CheckClosePeriodDate(DateTime date)
        {
            if (KApp.Context != null)
            {
                var constants = KApp.Context.Repository.GetConstants();
                if (date < constants.ClosedDate && !KApp.Context.Users.CurrentUser.IsAdmin())
                {
                    UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#Document/DocDateLessThanClosedPeriod"));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Открывает документ.
        /// </summary>
        /// <param name="code">Код документа.</param>
        /// <param name="baseForm">Форма, которая отображается.</param>
        public static void Open(Guid code, BaseForm baseForm = null)
        {
            // Any exception from loading, checking or building is caught and written to the
            // console as an error with no owning form, so callers never see it.
            try
            {
                // Only the header is read for the checks; the full document is fetched after a
                // form has been built.
                DocumentHeaderObject headerDoc = KApp.Context.Repository.GetDocumentHeader(code);
                if (headerDoc == null)
                    return;

                // The header's TypeId selects the metadata; a missing header or unknown type ends
                // the call silently.
                DocumentMetadata docMetadata = KApp.Context.Metadata.GetDocumentByType(headerDoc.TypeId);
                if (docMetadata == null)
                    return;

                // Проверка прав на отображение документа
                if (!KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Read).Contains(docMetadata.ObjectName) ||
                    !CheckClosePeriodDate(headerDoc.DocDateTime))
                    return;

                foreach (Form form in CommonWindowsManager.Instance.GetWindows())
                {
                    if (form is DocumentForm)
                    {
                        if (((DocumentForm)form).Object.Code == code)
                        {
                            CommonWindowsManager.Instance.SwitchToWindow((DocumentForm)form);
                            return;
                        }
                    }
                }

                // As in the other Open, true means the role allows Edit, and the form receives the
                // negated value.
                bool readOnly = KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Edit).Contains(docMetadata.ObjectName);

                // The period and ownership checks use the header's date and the header itself
                // rather than a loaded document.
                if (readOnly && !CheckDocEditPeriod(headerDoc.DocDateTime, docMetadata.ObjectName) || !KApp.Context.Users.CurrentUser.IsAdmin() && !KApp.Context.IsOurDocument(headerDoc))
                    readOnly = false;

                var docFormMetadata = KApp.Context.Metadata.Forms
                    .Where(f => f is DocumentFormMetadata)
                    .Select(f => (DocumentFormMetadata)f)
                    .FirstOrDefault(f => f.DocumentName == docMetadata.ObjectName);

                if (docFormMetadata != null)
                {
                    var form = UiWinFormsBuider.BuildForm(docFormMetadata) as DocumentForm;
                    if (form != null)
                    {
                        // Each opening loads the document again by code from the repository.
                        form.Object = KApp.Context.Repository.GetDocument(code);
                        form.ReadOnly = !readOnly;
                        if (form.RaiseBeforeOpen(baseForm))
                            CommonWindowsManager.Instance.ShowForm(form);
                        else
                            form.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationBootstrap.WriteToConsole(null, new ConsoleMessage() { Type = MessageType.Error, Message = ex.Message, Details = ex.ToString() });
            }
        }

        /// <summary>
        /// Создает новый документ.
        /// </summary>
        /// <param name="docName">Название документа.</param>
        /// <param name="baseForm">Форма, которая его отображает.</param>
        /// <param name="initContext">Контекст с начальными значениеями свойств.</param>
        public static Guid? Enter(string docName, BaseForm baseForm, FormContext initContext = null)
        {
            // Guid.Empty tells EnterOn there is no base document, so RaiseCreateObject runs
            // instead of RaiseCreateObjectOn.
            return EnterOn(docName, Guid.Empty, baseForm, initContext);
        }

        /// <summary>
        /// Returns the document names whose form metadata lists the given document's type in
        /// EnterOnDocuments and which the role may Create. Example: if the Invoice and Payment
        /// forms both list Order and the role may create only Invoice, an Order code yields just
        /// Invoice.
        /// </summary>
        public static IEnumerable<string> GetEnterOnDocuments(Guid onDocCode)
        {
            try
            {
                var doc = KApp.Context.Repository.GetDocumentHeader(onDocCode);
                var metadata = KApp.Context.Metadata.GetDocumentByType(doc.TypeId);

                List<string> allDocs = new List<string>();
                // Several forms may name the same document, so names are de-duplicated, keeping
                // first-seen order.
                foreach (var f in KApp.Context.Metadata.Forms.OfType<DocumentFormMetadata>().Where(f => f.EnterOnDocuments.Any(e => e.Name == metadata.ObjectName)))
                    if (!allDocs.Contains(f.DocumentName))
                        allDocs.Add(f.DocumentName);

                List<string> docs = new List<string>();
                foreach (var docName in allDocs)
                    if (KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Create).Contains(docName))
                        docs.Add(docName);

                return docs;
            }
            catch (Exception)
            {
            }

            // Any exception above, such as one raised when no header is found for the code, ends
            // in this empty result instead of propagating.
            return new string[0];
        }

        public static Guid? EnterOn(Guid onDocCode, BaseForm baseForm)
        {
            var docs = GetEnterOnDocuments(onDocCode).ToList();
            // With exactly one candidate no dialog is shown and that document is entered directly.
            if (docs.Count == 1)
                return EnterOn(docs[0], onDocCode, baseForm, null);

            // The selection dialog gets a single column definition, the localized document name.
            var fields = new List<Field>()
            {
                new StringField("DocumentName", LocalHelper.GetLocalString("#Document"), 4096),
            };

            // Rows are sorted by internal name. Each keeps that name under Document for use after
            // selection, and shows the localized LocalName, falling back to the internal name when
            // metadata or localized text is missing.
            var data = docs.OrderBy(d => d).Select(doc => 
            {
                var docMetadata = KApp.Context.Metadata.Documents.FirstOrDefault(m => m.ObjectName == doc);
                return new KDataRow(fields.Count)
                {
                    ["Document"] = doc,
                    ["DocumentName"] = LocalHelper.LocalizeText(docMetadata?.LocalName) ?? doc
                };
            }).ToList();

            // With no creatable candidates there is nothing to choose, so null is returned without
            // a dialog.
            if (data.Count == 0)
                return null;

            // The returned index points into the already sorted data list; a negative value is
            // treated as cancel and yields null.
            int result = UiServices.Current.Dialogs.SelectFromTable(LocalHelper.GetLocalString("#Journal/NewDocument"), fields, data, 0, null);
            if (result >= 0)
                return EnterOn(data[result]["Document"].ToString(), onDocCode, baseForm, null);
            return null;
        }

        public static Guid? EnterOn(string docName, Guid onDocCode, BaseForm baseForm, FormContext initContext = null)
        {
            // Create permission is checked again here, so callers that skip GetEnterOnDocuments
            // are still gated.
            if (!KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Create).Contains(docName))
                return null;

            var docFormMetadata = KApp.Context.Metadata.Forms
                .Where(f => f is DocumentFormMetadata)
                .Select(f => (DocumentFormMetadata)f)
                .FirstOrDefault(f => f.DocumentName == docName);

            if (docFormMetadata != null)
            {
                // The new document is created before its form exists, and it is only shown once
                // the events below succeed.
                DocumentObject doc = KApp.Context.Repository.CreateDocument(docName);

                // Initial values are copied only for context properties that match a document
                // field via LikeIs; other properties are ignored.
                if (initContext != null)
                    foreach (string properyName in initContext.GetProperyNames())
                    {
                        if (doc.MetaData.Fields.Any(f => f.LikeIs(properyName)))
                            doc[properyName].SetValue(initContext[properyName].GetValue());
                    }

                var form = UiWinFormsBuider.BuildForm(docFormMetadata) as DocumentForm;
                if (form != null)
                {
                    form.Object = doc;

                    // A non-empty onDocCode selects RaiseCreateObjectOn, letting the form fill the
                    // new document from that base. The chosen create event and RaiseBeforeOpen
                    // must both return true before the form is shown.
                    if (onDocCode == Guid.Empty && form.RaiseCreateObject(baseForm) ||
                        onDocCode != Guid.Empty && form.RaiseCreateObjectOn(onDocCode, baseForm))
                    {
                        if (form.RaiseBeforeOpen(baseForm))
                        {
                            CommonWindowsManager.Instance.ShowForm(form);
                            // The new code is returned only when the form is shown; every declined
                            // path falls through to Dispose and null.
                            return doc.Code;
                        }
                    }
                    form.Dispose();
                }
            }
            return null;
        }

        /// <summary>
        /// Копирует документ.
        /// </summary>
        /// <param name="from">Код исходного документа.</param>
        /// <param name="baseForm">Форма, которая его отображает.</param>
        public static Guid Copy(Guid from, BaseForm baseForm)
        {
            // Every failure returns Guid.Empty: a missing source, no Create permission, no form
            // metadata, or a declining event.
            DocumentObject document = KApp.Context.Repository.GetDocument(from);
            if (document == null)
                return Guid.Empty;

            var metadata = document.MetaData;
            if (!KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Create).Contains(metadata.ObjectName))
                return Guid.Empty;

            var docFormMetadata = KApp.Context.Metadata.Forms
                .Where(f => f is DocumentFormMetadata)
                .Select(f => (DocumentFormMetadata)f)
                .FirstOrDefault(f => f.DocumentName == metadata.ObjectName);

            if (docFormMetadata != null)
            {
                CommonDocumentMetadata m = KApp.Context.Metadata.CommonDocuments;
                DocumentObject doc = KApp.Context.Repository.CreateDocument(metadata.ObjectName);
                // The common amount field is copied on its own, outside the field loop below.
                doc[m.AmountField].SetValue(document[m.AmountField].GetValue());

                // Copies the type's own fields plus the common non-system fields, skipping the
                // document code field so the copy keeps the code CreateDocument gave it; the skip
                // compares DbFieldName while values move by FieldName.
                foreach (var field in metadata.Fields.Union(m.Fields.Except(m.SystemFields)))
                {
                    if (field.DbFieldName != m.DocCodeField)
                        doc[field.FieldName].SetValue(document[field.FieldName].GetValue());
                }

                // Tabular parts are matched by index, so the source, the new document and the
                // metadata must list their tables in the same order.
                for (int i = 0; i < metadata.Tables.Count; i++)
                {
                    DocumentTableIterator iterator = document.Tables[i].CreateIterator();
                    while (iterator.Read())
                    {
                        // Each source row adds a target row, and values are set on that current
                        // row; row number and owner fields are skipped so the new rows belong to
                        // the copy.
                        doc.Tables[i].Add();
                        foreach (var field in metadata.Tables[i].Fields)
                        {
                            if (field.DbFieldName != metadata.Tables[i].DocTableNumberField &&
                                field.DbFieldName != metadata.Tables[i].DocTableOwnerField)
                                doc.Tables[i][field.FieldName].SetValue(iterator[field.FieldName].GetValue());
                        }
                    }
                }

                var form = UiWinFormsBuider.BuildForm(docFormMetadata) as DocumentForm;
                if (form != null)
                {
                    form.Object = doc;
                    // RaiseCopyObject receives the source code; a false result disposes the form
                    // and cancels the whole copy.
                    if (!form.RaiseCopyObject(from, baseForm))
                    {
                        form.Dispose();
                        return Guid.Empty;
                    }

                    if (form.RaiseBeforeOpen(baseForm))
                        CommonWindowsManager.Instance.ShowForm(form);
                    else
                    {
                        form.Dispose();
                        return Guid.Empty;
                    }

                    return doc.Code;
                }
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Проверяет, доступен ли док. для редактирования за текущие даты.
        /// </summary>
        public static bool CheckDocEditPeriod(DateTime dateTime, string docName)
        {
            // Decides whether a document dated dateTime may be edited now by the current user;
            // admins always may.
            User currentUser = KApp.Context.Users.CurrentUser;

            // Админу можно все
            if (currentUser.IsAdmin())
                return true;

            // Проверки прав

            ConstantsObject constants = KApp.Context.Repository.GetConstants();
            // For non-admins, dates before the closed date fail regardless of any period setting.
            if (dateTime < constants.ClosedDate)
                return false;

            // A document-specific permission with HasDocEditPeriod overrides the role-wide period;
            // both are hours measured in either direction from KApp.Context.NowDateTime.
            var docPerm = currentUser.Role.Permissions.OfType<DocumentPermission>().FirstOrDefault(p => p.ObjectName == docName);
            bool result;
            // Example: with a period of 48, a document dated 30 hours ago passes, and so does one
            // 30 hours ahead, while one 72 hours ago fails. A role period of zero or less means no
            // limit, but a per-document period of zero allows only the current moment.
            if (docPerm?.HasDocEditPeriod == true)
                result = Math.Abs(dateTime.Subtract(KApp.Context.NowDateTime).TotalHours) <= docPerm.DocEditPeriod;
            else
                result = currentUser.Role.DocEditPeriod <= 0 || Math.Abs(dateTime.Subtract(KApp.Context.NowDateTime).TotalHours) <= currentUser.Role.DocEditPeriod;

            // Without AllowFutureDate on the per-document permission, the date must fall before
            // the start of tomorrow: late tonight passes, just after midnight fails. With no
            // per-document permission, future dates are not restricted here.
            if (result && docPerm!=null && !docPerm.AllowFutureDate)
                result = dateTime < KApp.Context.NowDateTime.Date.AddDays(1);

            return result;
        }

        /// <summary>
        /// Wraps CheckDocEditPeriod for the delete and unregister paths, writing a localized
        /// warning to the form's console when the period has passed.
        /// </summary>
        private static bool CheckEditPeriod(BaseForm form, DocumentObject doc)
        {
            if (!CheckDocEditPeriod(doc.DocDateTime, doc.MetaData.ObjectName))
            {
                // Документ вне периода для ред.
                string s = LocalHelper.GetLocalString("#Document/DocumentEditingPeriodExceeded");
                ApplicationBootstrap.WriteToConsole(form, new ConsoleMessage() { Type = MessageType.Warning, Message = s });
                return false;
            }
            return true;
        }

        public static void Delete(Guid[] codes, BaseForm baseForm)
        {
            // All codes are filtered before any confirmation, so missing documents and ones the
            // user may not delete are dropped silently, apart from edit-period warnings.
            List<DocumentObject> forDelete = new List<DocumentObject>();
            foreach (Guid code in codes)
            {
                var doc = (DocumentObject)KApp.Context.Repository.GetDocument(code);
                if (doc != null)
                {
                    var hasDocDeletionPermission = KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Delete).Contains(doc.MetaData.ObjectName);
                    // Admins bypass the Delete permission, the edit period and ownership; others
                    // need all three, checked left to right, so a missing permission skips the
                    // period warning.
                    if (KApp.Context.Users.CurrentUser.IsAdmin() ||
                        (hasDocDeletionPermission && CheckEditPeriod(baseForm, doc) && KApp.Context.IsOurDocument(doc)))
                    {
                        forDelete.Add(doc);
                    }
                }
            }

            // Only the first document in the batch asks for confirmation; the rest follow that
            // answer silently. If the first is cancelled, none are processed.
            bool first = true;
            foreach (var doc in forDelete)
            {
                if (first && !ConfirmDelete(doc))
                    return;
                // Each document passes its permission gate again inside Delete, without a prompt
                // of its own.
                Delete(doc, baseForm, false);
                first = false;
            }
        }

        /// <summary>
        /// Draft and Actual documents get the mark question, and marked ones get the unmark
        /// question; false when it is answered No. Other statuses proceed without asking.
        /// </summary>
        private static bool ConfirmDelete(DocumentObject doc)
        {
            // Only an explicit No returns false; any other dialog result counts as consent.
            // Deleted documents get the unmark question, Unregistered and Registered ones the mark
            // question.
            switch (doc.Status)
            {
                case DocumentStatus.Deleted:
                    return UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Document/UnmarkForDeleteQuestion"),
                        LocalHelper.GetLocalString("#Delete"), UiDialogButtons.YesNo, UiMessageIcon.Question) != UiDialogResult.No;
                case DocumentStatus.Unregistered:
                case DocumentStatus.Registered:
                    return UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Document/MarkForDeleteQuestion"),
                        LocalHelper.GetLocalString("#Delete"), UiDialogButtons.YesNo, UiMessageIcon.Question) != UiDialogResult.No;
            }
            return true;
        }

        /// <summary>
        /// Удаляет документ.
        /// </summary>
        public static DocumentObject Delete(DocumentObject doc, BaseForm baseForm, bool showAskMessage = true)
        {
            // This is the same gate as the batch delete, recomputed because this overload is also
            // called directly.
            var hasDocDeletionPermission = KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Delete).Contains(doc.MetaData.ObjectName);
            if (KApp.Context.Users.CurrentUser.IsAdmin() || (hasDocDeletionPermission && CheckEditPeriod(baseForm, doc) && KApp.Context.IsOurDocument(doc)))
            {
                if (showAskMessage && !ConfirmDelete(doc))
                    return null;

                // The status change runs only for document types that have form metadata;
                // otherwise null is returned.
                if (KApp.Context.Metadata.Forms
                .Where(f => f is DocumentFormMetadata)
                .Select(f => (DocumentFormMetadata)f)
                .FirstOrDefault(f => f.DocumentName == doc.MetaData.ObjectName) != null)
                {
                    // Deletion toggles status: a Deleted document returns to Unregistered, and any
                    // other status becomes Deleted.
                    var result = KApp.Context.Repository.ProcessDocumentTo(doc,
                        doc.Status == DocumentStatus.Deleted ? DocumentStatus.Unregistered :
                        DocumentStatus.Deleted, true); 

                    // On cancel, the CancelReason is written as a warning, followed by the
                    // result's own messages, and null is returned. On success the result's Object
                    // is returned as the updated document.
                    if (result.Canceled)
                    {
                        ApplicationBootstrap.WriteToConsole(baseForm, new ConsoleMessage() { Message = result.CancelReason, 
                                                                                             Type = MessageType.Warning });
                        foreach (var m in result.Console.GetMessages())
                            ApplicationBootstrap.WriteToConsole(baseForm, m);
                        return null;
                    }
                    else
                        return (DocumentObject)((ObjectEventResult)result).Object;
                }
            }
            return null;
        }

        public static DocumentObject Unregist(Guid code, BaseForm baseForm)
        {
            // A code with no document returns null without any dialog.
            var doc = KApp.Context.Repository.GetDocument(code);
            if (doc == null)
                return null;
            return Unregist(doc, baseForm);
        }

        /// <summary>
        /// Снимает документ с регистрации.
        /// </summary>
        public static DocumentObject Unregist(DocumentObject doc, BaseForm baseForm)
        {
            var hasDocUnregPermission = KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.UnRegistration).Contains(doc.MetaData.ObjectName);

            // Only an explicit No stops here; the permission, period and ownership checks are
            // evaluated after this question.
            if (UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Document/UnregQuestion"),
                LocalHelper.GetLocalString("#Warning"), UiDialogButtons.YesNo, UiMessageIcon.Question) == UiDialogResult.No)
                return null;
            if (KApp.Context.Users.CurrentUser.IsAdmin() || (hasDocUnregPermission && 
                CheckEditPeriod(baseForm, doc) && KApp.Context.IsOurDocument(doc)))
            {
                if (KApp.Context.Metadata.Forms
                    .Where(f => f is DocumentFormMetadata)
                    .Select(f => (DocumentFormMetadata)f)
                    .FirstOrDefault(f => f.DocumentName == doc.MetaData.ObjectName) != null)
                {
                    // Each attempt passes a new Clone of the document rather than doc itself.
                    var result = KApp.Context.Repository.ProcessDocumentTo(doc.Clone(), DocumentStatus.Unregistered, true);

                    // Admins get a second chance when sequence control canceled the attempt. The
                    // reasons are shown, and on Yes the call is repeated with the last argument
                    // false; any other answer returns null.
                    if (result.Canceled && KApp.Context.Users.CurrentUser.IsAdmin() && result is SequenceControlEventResult)
                    {
                        WriteToConsole(baseForm, result, MessageType.Warning);
                        if (UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Document/UnregQuestionWithWarning"),
                            LocalHelper.GetLocalString("#Warning"), UiDialogButtons.YesNo, UiMessageIcon.Warning) == UiDialogResult.Yes)
                                result = KApp.Context.Repository.ProcessDocumentTo(doc.Clone(), DocumentStatus.Unregistered, false);
                        else
                            return null;
                    }

                    // Reached by a non-admin cancel, a cancel of another result type, or a
                    // repeated attempt that is still canceled.
                    if (result.Canceled)
                    {
                        WriteToConsole(baseForm, result, MessageType.Warning);
                        return null;
                    }

                    // On success the result's messages are still forwarded to the console before
                    // the unregistered document is returned.
                    foreach (var m in result.Console.GetMessages())
                        ApplicationBootstrap.WriteToConsole(baseForm, m);

                    return (DocumentObject)((ObjectEventResult)result).Object;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the cancel reason with the given type, then each collected message with its own
        /// type.
        /// </summary>
        private static void WriteToConsole(BaseForm baseForm, EventResult result, MessageType type)
        {
            ApplicationBootstrap.WriteToConsole(baseForm, new ConsoleMessage()
            {
                Message = result.CancelReason,
                Type = type
            });
            foreach (var m in result.Console.GetMessages())
                ApplicationBootstrap.WriteToConsole(baseForm, m);
        }

        /// <summary>
        /// Отображает регистры, созданные данным документом
        /// </summary>
        public static void ShowActions(Guid code)
        {
            // With no register names an alert is shown instead of opening the actions form.
            var regNames = KApp.Context.Repository.GetActualRegisterNames(code);

            if (regNames.Length == 0)
            {
                UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#Document/DocDoesNotHaveActions"));
                return;
            }

            var form = new DocumentActionsForm() { DocumentCode = code, RegNames = regNames };
            CommonWindowsManager.Instance.ShowForm(form);
        }
    }
}
