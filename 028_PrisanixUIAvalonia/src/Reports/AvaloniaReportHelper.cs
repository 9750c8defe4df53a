/*
 * Connects the CellReport engine to the application and loads report templates packaged as
 * Avalonia assets. RegisterResolvers wires CellReport's static hooks for markers, files,
 * localisation and currency wording to the application context, and only does so once. The printer
 * helpers keep a default printer name per user and per document name as a repository parameter.
 * PrintReport uses that stored name when it prints through the Avalonia presenter.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Platform;
using CellReport;

namespace Prisanix.UI.Avalonia.Reports
{
    public static class AvaloniaReportHelper
    {
        /// <summary>
        /// Guards against subscribing the same handlers twice to CellReport's static events.
        /// </summary>
        private static bool _resolversRegistered;

        public static void RegisterResolvers()
        {
            if (_resolversRegistered)
                return;

            CellReport.Core.MarkerResolver.OnResolve += MarkerResolverOnResolve;
            CellReport.Core.FileResolver.OnResolve += FileResolverOnResolve;
            CellReport.Localization.LocalizationManager.LocalResolver += LocalResolver;
            CellReport.Core.TemplateLocalizer.Resolver += TemplateLocalizerResolver;
            CellReport.Core.CurrencyToString.Converter = CurrencyToStringConverter;

            _resolversRegistered = true;
        }

        public static ReportDocument LoadEmbeddedTemplate(string avaresPath)
        {
            if (string.IsNullOrWhiteSpace(avaresPath))
                throw new ArgumentException("Template path is required.", nameof(avaresPath));

            using var stream = AssetLoader.Open(new Uri(avaresPath.StartsWith("avares://", StringComparison.OrdinalIgnoreCase)
                ? avaresPath
                : "avares://Prisanix.UI.Avalonia/" + avaresPath.TrimStart('/')));
            // The asset is copied into memory so the asset stream can be disposed before
            // returning, and the report reads from position 0.
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            return new ReportDocument(copy);
        }

        public static ReportDocument LoadEventLogTemplate()
            => LoadEmbeddedTemplate("Assets/Reports/Log.tcrp");

        /// <summary>
        /// Returns null when there is no repository or current user, or when nothing is stored for
        /// this document name.
        /// </summary>
        public static string GetDefaultPrinterName(string documentName)
        {
            var repository = global::Prisanix.KApp.Context?.Repository;
            var user = global::Prisanix.KApp.Context?.Users?.CurrentUser;
            if (repository == null || user == null)
                return null;

            if (repository.GetParam(nameof(DefaultPrinterNameMetadata), user.Code, documentName) is DefaultPrinterNameMetadata value)
                return value.DefaultPrinterName;

            return null;
        }

        public static void SaveDefaultPrinterName(string documentName, string printerName)
        {
            var repository = global::Prisanix.KApp.Context?.Repository;
            var user = global::Prisanix.KApp.Context?.Users?.CurrentUser;
            // An empty document name is not stored, so it can never key a saved printer.
            if (repository == null || user == null || string.IsNullOrEmpty(documentName))
                return;

            repository.SetParam(
                nameof(DefaultPrinterNameMetadata),
                user.Code,
                documentName,
                new DefaultPrinterNameMetadata { DefaultPrinterName = printerName });
        }

        /// <summary>
        /// Printing failures are logged, not thrown. A report without a Manager is ignored.
        /// </summary>
        public static void PrintReport(ReportDocument report)
        {
            if (report?.Manager == null)
                return;

            report.FitDocument();
            // The document name, or an empty string when it evaluates to null, picks the stored
            // printer. With nothing stored, the printer name passed on is null.
            var printerName = GetDefaultPrinterName(new CellReport.Core.Expressions.DocumentNameExpression().GetValue(report.Manager)?.ToString() ?? string.Empty);
            try
            {
                var presenter = new CellReport.Avalonia.AvaloniaPrintPresenter(report.Manager);
                presenter.BuildPages();
                // At least one page is requested even if BuildPages produced none.
                var pages = Math.Max(presenter.PageCount, 1);
                presenter.PrintPages(1, pages, printerName, 1);
            }
            catch (Exception exception)
            {
                global::Prisanix.KApp.Context?.Log?.WriteError(exception);
            }
        }

        /// <summary>
        /// Adds the leading '#' used by localisation keys, so "Title" is looked up as "#Title".
        /// </summary>
        private static string LocalResolver(string id)
            => Localization.L.Get(id.StartsWith("#", StringComparison.Ordinal) ? id : "#" + id);

        private static string TemplateLocalizerResolver(string key, string culture)
        {
            if (string.IsNullOrEmpty(key))
                return key;
            return Localization.L.Get(key);
        }

        /// <summary>
        /// An empty byte array is returned as null, the same as a missing resource.
        /// </summary>
        private static byte[] FileResolverOnResolve(string fileName)
        {
            var bytes = global::Prisanix.KApp.Context?.Resources.GetResourceAsBytes(fileName);
            return bytes == null || bytes.Length == 0 ? null : bytes;
        }

        /// <summary>
        /// True only when the current user has a marker whose name matches exactly. Without a user
        /// it is false.
        /// </summary>
        private static bool MarkerResolverOnResolve(string arg)
        {
            var user = global::Prisanix.KApp.Context?.Users?.CurrentUser;
            return user?.GetAllMarkers().Any(m => m.Name == arg) ?? false;
        }

        private static string CurrencyToStringConverter(decimal val, string currency, string culture)
        {
            try
            {
                return global::Prisanix.Core.CurrencyToString.GetString(val, currency, culture);
            }
            catch (ArgumentOutOfRangeException)
            {
                return $"{val:N2} {currency}";
            }
        }

        [Serializable]
        [global::Prisanix.Core.ParametrizedAlias("DefaultPrinterName")]
        public class DefaultPrinterNameMetadata : global::Prisanix.Core.ParametrizedObject
        {
            /// <summary>
            /// The value lives in the base class's parameter store under the property's name, so it
            /// is persisted with the parameter object.
            /// </summary>
            public string DefaultPrinterName
            {
                get => GetParameter<string>(nameof(DefaultPrinterName));
                set => SetParameter(value, nameof(DefaultPrinterName));
            }
        }
    }
}
