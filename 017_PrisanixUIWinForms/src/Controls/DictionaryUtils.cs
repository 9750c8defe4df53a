/*
 * Static helpers that create, copy, open and mark for deletion dictionary items in the WinForms
 * UI, and check a chosen item against selector filters. Every public method except
 * CheckDictionarySelect first checks the current user's role for the needed permission on the
 * dictionary name. NewElement and NewGroup go through New and CreateElementWithPermissions. New,
 * Copy and both Open overloads end in ShowForm, which picks or builds the edit form, raises its
 * events and returns the item code depending on how the form was shown. Delete goes to the system
 * service, and ShowDictionaryListForm opens a named list form.
 */
using System.Collections.Generic;
using PermissionType = Prisanix.Users.DictionaryPermission.PermissionType;
using System.Linq;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Services;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Builder;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls
{
    public static class DictionaryUtils
    {
        /// <summary>
        /// Returns true only when dict passes both filters. At the first failing check it shows an
        /// information dialog saying what must be selected and returns false. Status is checked
        /// before type, so a deleted group under NotDeleted and Elements reports only the status
        /// message. Any filter value without a case here passes that check.
        /// </summary>
        public static bool CheckDictionarySelect(DictionaryStatusFilter status, DictionaryTypeFilter type, DictionaryObject dict)
        {
            switch (status)
            {
                case DictionaryStatusFilter.Deleted:
                    if (!dict.IsDeleted)
                    {
                        UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Dictionary/Selector/NeedToSelectDeleted"), LocalHelper.GetLocalString("#Dictionary/Selector/Select"), UiDialogButtons.Ok, UiMessageIcon.Information);
                        return false;
                    }

                    break;

                case DictionaryStatusFilter.NotDeleted:
                    if (dict.IsDeleted)
                    {
                        UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Dictionary/Selector/NeedToSelectNotDeleted"), LocalHelper.GetLocalString("#Dictionary/Selector/Select"), UiDialogButtons.Ok, UiMessageIcon.Information);
                        return false;
                    }

                    break;
            }

            switch (type)
            {
                case DictionaryTypeFilter.Elements:
                    if (dict.IsGroup)
                    {
                        UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Dictionary/Selector/NeedToSelectElement"), LocalHelper.GetLocalString("#Dictionary/Selector/Select"), UiDialogButtons.Ok, UiMessageIcon.Information);
                        return false;
                    }

                    break;

                case DictionaryTypeFilter.Groups:
                    if (!dict.IsGroup)
                    {
                        UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Dictionary/Selector/NeedToSelectGroup"), LocalHelper.GetLocalString("#Dictionary/Selector/Select"), UiDialogButtons.Ok, UiMessageIcon.Information);
                        return false;
                    }

                    break;
            }

            return true;
        }

        /// <summary>
        /// Создает новый элемент справочника.
        /// </summary>
        /// <param name="dictName">
        /// Имя создаваемого справочника.
        /// </param>
        /// <param name="parentCode">
        /// Код родительского элемента.
        /// </param>
        /// <param name="modal">
        /// Создавать в модальном режиме или нет.
        /// </param>
        /// <returns>
        /// Код созданного элемента или <code>null</code> если элемент не создан.
        /// </returns>
        public static int? NewElement(string dictName, int? parentCode, bool modal, KDataRow initData, BaseForm baseForm)
        {
            // Same path as NewGroup but with isGroup false. The result follows ShowForm: non-modal
            // returns the code at once, modal only after OK.
            return New(false, dictName, parentCode, modal, initData, baseForm);
        }

        /// <summary>
        /// Создает новую группу в справочнике.
        /// </summary>
        /// <param name="dictName">
        /// Имя создаваемого справочника.
        /// </param>
        /// <param name="parentCode">
        /// Код родительского элемента.
        /// </param>
        /// <param name="modal">
        /// Создавать в модальном режиме или нет.
        /// </param>
        /// <returns>
        /// Код созданного элемента или <code>null</code> если элемент не создан.
        /// </returns>
        public static int? NewGroup(string dictName, int? parentCode, bool modal, KDataRow initData, BaseForm baseForm)
        {
            return New(true, dictName, parentCode, modal, initData, baseForm);
        }

		/// <summary>
		/// Returns null, without any message, when the role cannot create items in dictName. The
		/// parent is looked up by code in the same dictionary.
		/// </summary>
		public static DictionaryObject CreateElementWithPermissions(string dictName, int? parentCode, KDataRow initData = null)
		{
			if (KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context, PermissionType.Create).Contains(dictName))
			{
				DictionaryObject obj = KApp.Context.Repository.CreateDictionaryItem(dictName);
				if (parentCode != null)
				{
					obj.Parent = KApp.Context.Repository.GetDictionaryItem(dictName, (int)parentCode);
				}
				if (initData != null)
				{
					// Only fields reported as changed in initData are copied, so other fields keep
					// the values CreateDictionaryItem gave them.
					foreach (string fieldName in initData.GetChangedFields())
					{
						obj[fieldName].SetValue(initData[fieldName]);
					}
				}
				return obj;
			}
			return null;
		}

		/// <summary>
		/// IsGroup is set after creation and before ShowForm because ShowForm chooses the form
		/// metadata by IsGroup. Null is returned when the permission check in
		/// CreateElementWithPermissions fails.
		/// </summary>
		private static int? New(bool isGroup, string dictName, int? parentCode, bool modal, KDataRow initData, BaseForm baseForm)
        {
            int? result = null;

			DictionaryObject obj = CreateElementWithPermissions(dictName, parentCode, initData);
			if (obj != null)
            {
                obj.IsGroup = isGroup;
                result = ShowForm(baseForm, obj, modal, false);
            }

            return result;
        }

        /// <summary>
        /// Returns obj.Code when a non-modal form is shown or a modal form closes with OK. Returns
        /// null when an existing window is activated, no form is built, an event handler refuses,
        /// or the dialog closes any other way.
        /// </summary>
        private static int? ShowForm(BaseForm baseForm, DictionaryObject obj, bool modal, bool readOnly)
        {
            if (!modal)
            {
                // In non-modal mode, an already open DictionaryForm with the same dictionary name
                // and code is brought to the front instead of opening a second one. This path
                // returns null, not the code.
                foreach (System.Windows.Forms.Form openForm in CommonWindowsManager.Instance.GetWindows())
                {
                    if (openForm is DictionaryForm && ((DictionaryForm)openForm).Object.Code == obj.Code && ((DictionaryForm)openForm).Object.MetaData.ObjectName == obj.MetaData.ObjectName)
                    {
                        CommonWindowsManager.Instance.SwitchToWindow((DictionaryForm)openForm);
                        return null;
                    }
                }
            }

            int? code = null;

            // Takes the first DictionaryFormMetadata for this dictionary whose Type fits the item:
            // All fits anything, Elements only non-groups, Groups only groups. For example, with
            // metadata listed as Groups then All, an element skips Groups and gets All, so list
            // order decides between several matches.
            DictionaryFormMetadata form_meta = KApp.Context.Metadata.Forms.Where(f => f is DictionaryFormMetadata).Select(f => (DictionaryFormMetadata)f)
                                                         .Where(f =>
                                                         {
                                                             if (f.DictionaryName == obj.MetaData.ObjectName)
                                                             {
                                                                 if (f.Type == DictionaryType.All)
                                                                     return true;

                                                                 if (f.Type == DictionaryType.Elements && !obj.IsGroup)
                                                                     return true;

                                                                 if (f.Type == DictionaryType.Groups && obj.IsGroup)
                                                                     return true;
                                                             }

                                                             return false;
                                                         })
                                                         .FirstOrDefault();

			// With no matching metadata a DefaultDictionaryForm is used. If the builder's result
			// is not a DictionaryForm, the as-cast yields null and nothing is shown.
			DictionaryForm form = form_meta != null ? UiWinFormsBuider.BuildForm(form_meta) as DictionaryForm : new DefaultDictionaryForm();

            if (form != null)
            {
                // Object and ReadOnly are assigned before the events are raised, so handlers see
                // the item and the mode.
                form.Object = obj;
                form.ReadOnly = readOnly;

                // Raised on every ShowForm call, including Open of an existing item. A false
                // result from this or from RaiseBeforeOpen disposes the form and returns null.
                if (!form.RaiseCreateObject(baseForm))
                {
                    form.Dispose();
                    return code;
                }

                if (!form.RaiseBeforeOpen(baseForm))
                {
                    form.Dispose();
                    return code;
                }

                // Non-modal: the code is taken before the window is shown, without waiting for the
                // user.
                if (!modal)
                {
                    code = obj.Code;
                    CommonWindowsManager.Instance.ShowForm(form);
                }
                else
                {
                    // The dialog is registered as modal and owned by the current top modal window.
                    // The code is read only after OK, so it reflects obj as the form left it, and
                    // the form is disposed whatever the result.
                    CommonWindowsManager.AddModal(form);
                    if (form.ShowDialog(CommonWindowsManager.GetTopModal()) == System.Windows.Forms.DialogResult.OK)
                    {
                        code = obj.Code;
                    }

                    form.Dispose();
                }
            }

            return code;
        }

        /// <summary>
        /// Создает копию строки в справочнике.
        /// </summary>
        /// <param name="dictName">
        /// Имя справочника.
        /// </param>
        /// <param name="code">
        /// Код элемента для копирования.
        /// </param>
        /// <param name="modal">
        /// Открывать в модальном режиме или нет.
        /// </param>
        /// <returns>
        /// Код нового элемента или <code>null</code>, если копия не создана или в модальном режиме операция была отменена пользователем.
        /// </returns>
        public static int? Copy(string dictName, int code, bool modal, BaseForm baseForm)
        {
			// Copying needs Create permission. Missing dictionary metadata or a missing source
			// item returns null.
			if (KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context, PermissionType.Create).Contains(dictName))
            {
                DictionaryMetadata meta = KApp.Context.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == dictName);
                if (meta == null)
                    return default(int?);

                DictionaryObject copy = KApp.Context.Repository.GetDictionaryItem(dictName, code);
                if (copy != null)
                {
                    DictionaryObject obj = KApp.Context.Repository.CreateDictionaryItem(dictName);

                    // Every metadata field except the code field, matched with LikeIs, is copied
                    // from the source item. The new item therefore keeps its own code, then opens
                    // through ShowForm like a new item.
                    foreach (Field field in meta.Fields.Where(f =>!f.LikeIs(DictionaryMetadata.CodeFieldName)))
                    {
                            obj[field.FieldName].SetValue(copy[field.FieldName].GetValue());
                    }

                    return ShowForm(baseForm, obj, modal, false);
                }
            }

            return null;
        }

        /// <summary>
        /// Помечает строку справочника на удаление или снимает пометку.
        /// </summary>
        /// <param name="dictName">
        /// Имя справочника.
        /// </param>
        /// <param name="code">
        /// Код элемента.
        /// </param>
        /// <returns>false, если на вопрос ответили «Нет».</returns>
        public static bool Delete(string dictName, int code, BaseForm form, bool showAskMessage = true)
        {
			// Without Delete permission the method does nothing and returns true, as it does for a
			// missing item. Only declining the confirmation yields false.
			if (KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context, PermissionType.Delete).Contains(dictName))
            {
                DictionaryObject obj = KApp.Context.Repository.GetDictionaryItem(dictName, code);
                if (obj == null)
                    return true;

                // An item already marked as deleted gets the unmark wording instead of the mark
                // wording.
                string question = LocalHelper.GetLocalString("#Dictionary/MarkForDeleteQuestion");
                if (obj.IsDeleted)
                    question = LocalHelper.GetLocalString("#Dictionary/UnmarkForDeleteQuestion");

                // With showAskMessage false the dialog is skipped and the service is called
                // directly.
                if (!showAskMessage || UiServices.Current.Dialogs.Confirm(question, LocalHelper.GetLocalString("#Delete")))
                {
                    BaseService service = KApp.Context.Services.GetService("SystemService");
                    service.ToProxy<ISystemService>().DeleteDictionary(dictName, code);
                    // A canceled service result is written as an error to the given form's
                    // console. The method still returns true in that case.
                    if (service.LastResult.Canceled)
                    {
                        form.WriteToConsole(new ConsoleMessage { Type = MessageType.Error, Message = service.LastResult.CancelReason, Details = service.LastResult.CancelReasonDetails });
                    }
                }
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Открывает элемент для просмотра или редактирования.
        /// </summary>
        /// <param name="dict">
        /// Элемент справочника для открытия.
        /// </param>
        public static void Open(DictionaryObject dict, bool modal, bool readOnly, BaseForm baseForm)
        {
            // A null item or a role without Read permission makes this a no-op. Lacking Edit
            // permission forces read-only whatever readOnly says, and the code returned by
            // ShowForm is discarded.
            if (dict == null)
                return;

            if (KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context,PermissionType.Read).Contains(dict.MetaData.ObjectName))
            {
                bool canWrite = KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context,PermissionType.Edit).Contains(dict.MetaData.ObjectName);
                ShowForm(baseForm, dict, modal, !canWrite || readOnly);
            }
        }

        /// <summary>
        /// Открывает элемент для просмотра или редактирования.
        /// </summary>
        /// <param name="dictName">
        /// Имя справочника.
        /// </param>
        /// <param name="code">
        /// Код элемента для открытия.
        /// </param>
        public static void Open(string dictName, int code, bool modal = false, bool readOnly = false, BaseForm baseForm = null)
        {
            // Same permission rules as the other overload. The item is loaded by code only after
            // the Read check, and a missing item makes this a no-op.
            if (KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context,PermissionType.Read).Contains(dictName))
            {
                bool canWrite = KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context,PermissionType.Edit).Contains(dictName);
                DictionaryObject dict = KApp.Context.Repository.GetDictionaryItem(dictName, code);
                if (dict == null)
                    return;

                ShowForm(baseForm, dict, modal, !canWrite || readOnly);
            }
        }

        public static void ShowDictionaryListForm(string dictName, string formName)
        {
            if (KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(KApp.Context, PermissionType.Read).Contains(dictName))
            {
                // A null or empty formName falls back to dictName, so formName "" with dictName
                // "X" looks for a list form named "X" bound to dictionary X. If no such
                // DictionaryListFormMetadata exists, nothing is shown and no message appears.
                string ourFormName = string.IsNullOrEmpty(formName) ? dictName : formName;
                if ((KApp.Context.Metadata.Forms.Where(f => f is DictionaryListFormMetadata).Select(f => (DictionaryListFormMetadata)f)
                                                      .FirstOrDefault(f => f.DictionaryName == dictName && f.Name == ourFormName)) != null)
                {
                    // The form is opened by name only; the lookup above serves just to confirm it
                    // exists for this dictionary.
                    UiWinFormsBuider.ShowForm<DictionaryListFormMetadata>(ourFormName, null);
                }
            }
        }
    }
}
