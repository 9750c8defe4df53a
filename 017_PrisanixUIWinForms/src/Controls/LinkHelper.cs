using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Users;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls
{
	public static class LinkHelper
	{
		/// <summary>
		/// SetParent embeds a started program's main window into the application's main form.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

		/// <summary>
		/// Открывает ссылку из протокола модуля отчетов.
		/// </summary>
		/// <param name="url">Ссылка.</param>
		internal static void OpenUrl(string url)
		{
			// Exceptions are swallowed, so a URL that cannot be opened does nothing.
			try
			{
				Process.Start(new ProcessStartInfo(url));
			}
			catch (Exception){} 
		}

		public static void ProcessLink(string link)
		{
			try
			{
				// The prefix check ignores case and also matches https links.
				if (link.ToLower().StartsWith("http"))
				{
					OpenUrl(link);
					return;
				}
				if (link.ToLower().StartsWith("shell"))
				{
					try
					{
						link = link.ToLower().StartsWith("shell://") ? link.Substring("shell://".Length) : link;
						var process = Process.Start(link);
						if (process != null)
						{
							// Waits until the new process is idle for input so that its main
							// window exists before it is reparented.
							process.WaitForInputIdle();
							SetParent(process.MainWindowHandle, ControlsHelper.MainForm.Handle);
						}
					}
					catch (Exception ex)
					{
						// Launch errors are shown to the user here instead of going to the log.
						UiServices.Current.Dialogs.ShowError(ex.Message);
					}
					return;
				}


				// The selection dialogs show only the "Form" column; the extra "Name" value stored
				// in each row identifies the form to open.
				var fields = new List<Field>
					{ new StringField("Form", LocalHelper.GetLocalString("#Form"), 4096) };
				var table = new List<KDataRow>();
				string formName;
				link = link.ToLower().StartsWith("prisanix://") ? link.Substring("prisanix://".Length) : link;
				string[] mainParts = link.Split(new[] { '?' });
				string[] parts = mainParts[0].Split(new[] { '/' });
				NameValueCollection parameters = new NameValueCollection();
				if (mainParts.Length > 1)
				{
					// Pairs may be separated by & or ;. A repeated key keeps its last value, only
					// the text between the first and second = is used, and a pair with no =
					// throws, which the outer catch logs.
					foreach (var parameter in mainParts[1].Split(new[] { '&', ';' }, StringSplitOptions.RemoveEmptyEntries))
					{
						string[] param = parameter.Split(new[] { '=' });
						parameters[param[0]] = param[1];
					}
				}
				FormContext context = new FormContext(KApp.Context, null);
				if (parameters.Count > 0)
					foreach (string key in parameters.AllKeys)
						context[key].SetValue(parameters[key]);
				switch (parts[0].ToLower())
				{
					case "constants":
						using (var form = new ConstantsEditForm())
							form.ShowDialog();
						break;
					case "serviceslist":
					case "processinglist":
						{
							// Service and processing lists leave out forms marked NotForMenu and
							// sort by localized title.
							table = KApp.Context.Metadata.Forms.OfType<ServiceFormMetadata>()
								.Where(f => !f.NotForMenu).OrderBy(f => LocalHelper.LocalizeText(f.GetFormTitle()))
								.Select(f => new KDataRow(fields.Count) {
									["Form"] = LocalHelper.LocalizeText(f.GetFormTitle()), ["Name"] = f.Name}).ToList();
							int index = UiServices.Current.Dialogs.SelectFromTable(
								LocalHelper.GetLocalString("#Processings"), fields, table);
							// A negative index means nothing was chosen, so no form opens.
							if (index < 0)
								break;
							UiWinFormsBuider.ShowForm<ServiceFormMetadata>(table[index]["Name"].ToString());
							break;
						}
					case "reportlist":
						{
							table = KApp.Context.Metadata.Forms.OfType<ReportFormMetadata>()
								.OrderBy(f => LocalHelper.LocalizeText(f.GetFormTitle()))
								.Select(f => new KDataRow(fields.Count) {
									["Form"] = LocalHelper.LocalizeText(f.GetFormTitle()), ["Name"] = f.Name}).ToList();
							int index = UiServices.Current.Dialogs.SelectFromTable(
								LocalHelper.GetLocalString("#Reports"), fields, table);
							if (index < 0)
								break;
							UiWinFormsBuider.ShowForm<ReportFormMetadata>(table[index]["Name"].ToString());
							break;
						}
					case "journallist":
						{
							table = KApp.Context.Metadata.Forms.OfType<JournalFormMetadata>()
								.OrderBy(f => LocalHelper.LocalizeText(f.GetFormTitle()))
								.Select(f => new KDataRow(fields.Count) {
									["Form"] = LocalHelper.LocalizeText(f.GetFormTitle()), ["Name"] = f.Name}).ToList();
							int index = UiServices.Current.Dialogs.SelectFromTable(
								LocalHelper.GetLocalString("#Journals"), fields, table);
							if (index < 0)
								break;
							UiWinFormsBuider.ShowForm<JournalFormMetadata>(table[index]["Name"].ToString());
							break;
						}
					case "processing":
					case "service":
						// A link without a form name throws on parts[1] and is logged; a name that
						// matches no form of that kind does nothing.
						formName = parts[1];
						if (KApp.Context.Metadata.Forms.FirstOrDefault(f => f is ServiceFormMetadata && f.Name == formName) != null)
							UiWinFormsBuider.ShowForm<ServiceFormMetadata>(formName, context);
						break;
					case "report":
						formName = parts[1];
						if (KApp.Context.Metadata.Forms.FirstOrDefault(f => f is ReportFormMetadata && f.Name == formName) != null)
							UiWinFormsBuider.ShowForm<ReportFormMetadata>(formName, context);
						break;
					case "journal":
						formName = parts[1];
						if (KApp.Context.Metadata.Forms.FirstOrDefault(f => f is JournalFormMetadata && f.Name == formName) != null)
							UiWinFormsBuider.ShowForm<JournalFormMetadata>(formName, context);
						break;
					case "eventlog":
						ControlsHelper.ShowEventLog();
						break;
					case "userslist":
						// Administration windows open only for admin users; everyone else gets an
						// error message.
						if (KApp.Context.Users.CurrentUser.IsAdmin())
						{ 
							var form = new UsersForm {AppContext = KApp.Context};
							CommonWindowsManager.Instance.ShowForm(form);
						}
						else
							UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#ForAdminFunction"));
						break;
					case "optionsandservice":
						if (KApp.Context.Users.CurrentUser.IsAdmin())
						{
							var form = new OptionsAndServiceForm { AppContext = KApp.Context };
							CommonWindowsManager.Instance.ShowForm(form);
						}
						else
							UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#ForAdminFunction"));
						break;
					case "orgstruct":
						if (KApp.Context.Users.CurrentUser.IsAdmin())
						{
							var form = new StructTreeForm() {AppContext = KApp.Context};
							CommonWindowsManager.Instance.ShowForm(form);
						}
						else
							UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#ForAdminFunction"));
						break;
					case "rolesandinterfaces":
						if (KApp.Context.Users.CurrentUser.IsAdmin())
						{ 
							var form = new RolesAndInterfacesForm{ AppContext = KApp.Context };
							CommonWindowsManager.Instance.ShowForm(form);
						}
						else
							UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#ForAdminFunction"));
						break;
					case "modulesmanager":
						if (KApp.Context.Users.CurrentUser.IsAdmin())
						{ 
							var form = new ModulesManagerForm { AppContext = KApp.Context };
							CommonWindowsManager.Instance.ShowForm(form);
						}
						else
							UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#ForAdminFunction"));
						break;
					case "dictionaries":
						// Only dictionaries that the current role may read are offered.
						var allowedDictionaries = KApp.Context.Users.CurrentUser.Role
							.GetDictionariesWhichCanBe(KApp.Context, DictionaryPermission.PermissionType.Read).ToList();
						fields = new List<Field>
						{                                                               
							new StringField("DictTitle", LocalHelper.GetLocalString("#Dictionary"), 4096),
							new StringField("Form", LocalHelper.GetLocalString("#Form"), 4096) };
						foreach (var form in KApp.Context.Metadata.Forms.OfType<DictionaryListFormMetadata>()
										.OrderBy(f => f.Name))
						{
							// A form is listed only if its dictionary is allowed and has metadata;
							// the Form column shows the dictionary title when the form title
							// equals the dictionary's object name.
							if (allowedDictionaries.Any(d => d == form.DictionaryName))
							{
								var dict = KApp.Context.Metadata.Dictionaries.FirstOrDefault(d => d.ObjectName == form.DictionaryName);
								if (dict != null)
								{
									// When localization yields null, the dictionary's object name
									// is shown instead.
									var dictTitle = LocalHelper.LocalizeText(dict.LocalName) ?? dict.ObjectName;
									var row = new KDataRow(fields.Count) { ["ObjectName"] = dict.ObjectName, ["DictTitle"] = dictTitle,
										["Form"] = form.GetFormTitle() == dict.ObjectName ? dictTitle : LocalHelper.LocalizeText(form.GetFormTitle()), ["FormName"] = form.Name };
									table.Add(row);
								}
							}
						}
						int res = UiServices.Current.Dialogs.SelectFromTable(
							LocalHelper.GetLocalString("#Dictionaries"), fields, table);
						if (res < 0)
							break;
						DictionaryUtils.ShowDictionaryListForm(table[res]["ObjectName"].ToString(), table[res]["FormName"].ToString());
						break;
					default:
						// The remaining commands need at least three segments, as in
						// dictionary/Name/list or document/Type/action; shorter or unknown links
						// do nothing.
						if (parts.Length < 3)
							break;
						switch (parts[0].ToLower())
						{
							case "dictionary":
								switch (parts[2].ToLower())
								{
									case "list":
										// An optional fourth segment names the list form to use;
										// without it null is passed.
										var dictFormName = parts.Length == 4 ? parts[3] : null;
										DictionaryUtils.ShowDictionaryListForm(parts[1], dictFormName);
										break;
								}
								break;
							case "document":
								switch (parts[2].ToLower())
								{
									case "open":
										var docEnter = parts.Length == 4 ? parts[3] : null;
										Guid docId;
										// A missing or malformed document id makes the link do
										// nothing.
										if (!Guid.TryParse(docEnter, out docId))
											break;
										DocumentUtils.Open(docId);
										break;
									default:
										// Any action other than open enters the document type
										// named in parts[1] with the query context.
										DocumentUtils.Enter(parts[1], null, context);
										break;
								}
								break;
						}
						break;
				}
			}
			catch(Exception ex)
			{
				// Any failure while resolving or opening the link is logged instead of thrown.
				KApp.Context.Log.WriteError(ex);
			}
		}
	}
}
