/*
 * Connects the CellReport library to the application's localization, resources, user markers and
 * currency formatting, and opens, prints and reacts to reports. RegisterCellReportResolvers
 * installs static callbacks that the other private methods serve. ShowReport builds a view form
 * with a display presenter, restores the user's saved default printer and saves changes to it, and
 * shows the form either as a dialog or through CommonWindowsManager. ReportAction turns clickable
 * report cells into opening a document or dictionary entry.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CellReport;
using CellReport.Core.Contents;
using CellReport.Core.Expressions;
using CellReport.Presenters.WinForms;
using CellReport.Core;
using CellReport.Localization;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using CellReportCore = CellReport.Core;

[assembly: Prisanix.Core.HaveParametrizedObject]

namespace Prisanix.UI.WinForms.Controls
{
    internal static class ReportHelper
    {
        /// <summary>
        /// Each call adds another subscription to the static events, so it is meant to run once at
        /// startup.
        /// </summary>
        public static void RegisterCellReportResolvers()
        {
            MarkerResolver.OnResolve += MarkerResolverOnResolve;
            FileResolver.OnResolve += FileResolverOnOnResolve;
            LocalizationManager.LocalResolver += LocalResolver;
            TemplateLocalizer.Resolver += TemplateLocalizerResolver;
            CellReportCore.CurrencyToString.Converter = CurrencyToStringConverter;
        }

        private static string LocalResolver(string id)
        {
            return LocalHelper.GetLocalString(id);
        }

        private static string TemplateLocalizerResolver(string key, string culture)
        {
            // A null or empty key is returned unchanged, without a lookup.
            if (string.IsNullOrEmpty(key)) return key;

            return LocalHelper.GetLocalString(key);
        }

        /// <summary>
        /// If the application converter rejects the input, the amount falls back to current-culture
        /// N2 plus the currency code, e.g. 1234.5 and "USD" give "1,234.50 USD" under an English
        /// culture.
        /// </summary>
        private static string CurrencyToStringConverter(decimal val, string currency, string culture)
        {
            try
            {
                return Prisanix.Core.CurrencyToString.GetString(val, currency, culture);
            }
            catch (ArgumentOutOfRangeException)
            {
                return val.ToString("N2") + " " + currency;
            }

        }

        /// <summary>
        /// Returns null when there is no application context, the resource comes back null, or the
        /// resource is empty.
        /// </summary>
        private static byte[] FileResolverOnOnResolve(string fileName)
        {
            if (KApp.Context == null) return null;
            var bytes = KApp.Context.Resources.GetResourceAsBytes(fileName);
            return bytes is { Length: 0 } ? null : bytes;
        }

        /// <summary>
        /// True only when a current user exists and has a marker whose name matches exactly.
        /// </summary>
        private static bool MarkerResolverOnResolve(string arg)
        {
            return KApp.Context != null && KApp.Context.Users.CurrentUser != null && KApp.Context.Users.CurrentUser.GetAllMarkers().Any(m => m.Name == arg);
        }

        /// <summary>
        /// The printer-change handler is attached only if a context exists when the report is
        /// shown. It saves the new printer under the current user code and the report's document
        /// name.
        /// </summary>
        public static ViewReportForm ShowReport(this ReportDocument report, Form parentForm)
        {
            report.FitDocument();

            var nameExpression = new DocumentNameExpression();
            var viewReportForm = new ViewReportForm { Text = nameExpression.GetValue(report.Manager)?.ToString() ?? string.Empty };
            var defaultPrinterName = GetDefaultPrinterName(report.Manager.Properties.DocumentName);
            var displayPresenter = new DisplayPresenter(report.Manager, viewReportForm, defaultPrinterName);
            
            if (KApp.Context != null) {

                displayPresenter.PresentControl.DefaultPrinterNameChanged += (s, e) =>
                {
                    var metadata = new DefaultPrinterNameMetadata {DefaultPrinterName = displayPresenter.PresentControl.DefaultPrinterName };
                    KApp.Context.Repository.SetParam("DefaultPrinterNameMetadata", KApp.Context.Users.CurrentUser.Code, report.Manager.Properties.DocumentName, metadata);

                };
            }


            DpiHelper.AdjustForm(viewReportForm, false, false);
            displayPresenter.Action += ReportAction;
            

            MainForm mainForm = ControlsHelper.MainForm as MainForm;

            // When the main form's window manager is hidden, the report opens as a modal dialog at
            // half the main form's size. Otherwise it is hosted as a window after parentForm.
            if (mainForm != null && !mainForm.IsWindowsManagerVisible())
            {
                viewReportForm.StartPosition = FormStartPosition.CenterScreen;
                viewReportForm.Width = mainForm.Width / 2;
                viewReportForm.Height = mainForm.Height / 2;
                viewReportForm.ShowDialog(mainForm);
            }
            else CommonWindowsManager.Instance.ShowForm(viewReportForm, parentForm);

            return viewReportForm;
        }

        /// <summary>
        /// Null when there is no context, no current user, or no saved setting for this document
        /// name.
        /// </summary>
        private static string GetDefaultPrinterName(string formName)
        {
            string defaultPrinterName = null;
            if (KApp.Context == null || KApp.Context.Users.CurrentUser == null) return defaultPrinterName;
            var metadata = KApp.Context.Repository.GetParam("DefaultPrinterNameMetadata", KApp.Context.Users.CurrentUser.Code, formName) as DefaultPrinterNameMetadata;
            if (metadata != null) defaultPrinterName = metadata.DefaultPrinterName;
            return defaultPrinterName;
        }

        /// <summary>
        /// Prints to the saved default printer through a temporary view form that is disposed
        /// afterwards.
        /// </summary>
        public static void PrintReport(this ReportDocument report)
        {
            report.FitDocument();

            using (var form = new ViewReportForm())
            {
                var defaultPrinterName = GetDefaultPrinterName(report.Manager.Properties.DocumentName);
                new DisplayPresenter(report.Manager, form, defaultPrinterName);
                try
                {
                    new PrintPresenter(report.Manager).Print(defaultPrinterName);
                }
                catch (Exception)
                {
                    //или ошибка или пустой отчет, но мы его скрыли
                }
            }
        }

        /// <summary>
        /// Needs both "Type" and "Code" parameters. A document type, either matched by metadata or
        /// by the fixed Cyrillic type name, is opened by Guid. A dictionary type is opened by
        /// integer id.
        /// </summary>
        public static void ReportAction(CellReport.Core.Cell cell, ActionContent content, ActionType type)
        {
            var typeParam = content.GetParams().FirstOrDefault(p => p.Name == "Type");
            var codeParam = content.GetParams().FirstOrDefault(p => p.Name == "Code");

            if (typeParam == null || codeParam == null) return;

            var metadata = KApp.Context.Metadata.All.FirstOrDefault(m => m.ObjectName == (typeParam.Value as string));

            if (typeParam.Value as string == "Документ" || metadata is DocumentMetadata || metadata is CommonDocumentMetadata)
            {
                DocumentUtils.Open(DataConverter.ToGuid(codeParam.Value));
            }
            else if (metadata is DictionaryMetadata)
            {
                var id = DataConverter.ToInt32(codeParam.Value);
                DictionaryUtils.Open(typeParam.Value.ToString(), id);
            }
        }

        /// <summary>
        /// Per-user, per-document setting stored under the "DefaultPrinterNameMetadata" parameter
        /// key. Its value is kept under the alias "DefaultPrinterName".
        /// </summary>
        [Serializable]
        [ParametrizedAlias("DefaultPrinterName")]
        public class DefaultPrinterNameMetadata : ParametrizedObject
        {
            public string DefaultPrinterName { get => GetParameter<string>("DefaultPrinterName"); set => SetParameter(value, "DefaultPrinterName"); }
        }


    }
}
