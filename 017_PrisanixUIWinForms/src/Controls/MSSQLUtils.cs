/*
 * Helpers used by database setup to download and launch an SQL Server installer with a progress
 * window, and to list local SQL Server instances through WMI. DownloadAndInstall downloads
 * asynchronously and marshals every UI update to the given form with BeginInvoke. Instance listing
 * first finds the SQL Server ComputerManagement namespaces, then queries each one for engine
 * services and turns their service names into connection-style instance names. Property lookups
 * escape their values before they go into WQL queries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Windows.Forms;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls
{
    public static class MSSQLUtils
    {
        /// <summary>
        /// Saves the file under the machine-wide application data folder in a "Prisanix" subfolder
        /// and starts it only on success. On success, error or cancel alike, the progress window is
        /// hidden and disposed and complete is invoked on the form's thread.
        /// </summary>
        public static void DownloadAndInstall(Form form, string url, string file, Action complete = null)
        {
            var progress = new Progress();
            Progress.Show(progress, form);
            
            Progress.SetStatus(progress, LocalHelper.GetLocalString("#DatabaseConfig/Downloaded"), 0, 0);

            // Despite its name, tempPath holds the shared application data folder, not the temp
            // folder.
            var tempPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            var installerPath = Path.Combine(tempPath, "Prisanix", file);

            var webClient = new WebClient();
            webClient.DownloadFileCompleted += (s, e) =>
            {

                if(!e.Cancelled && e.Error == null){
                    Process.Start(installerPath);
                }

                if (e.Error != null)
                {
                    // Errors are shown through the form's thread before the completion step that
                    // was queued after them.
                    form.BeginInvoke(new Action(() =>
                    {                        
                        UiServices.Current.Dialogs.ShowError(e.Error.Message);
                        
                    }));
                }

                form.BeginInvoke(new Action(() =>
                {
                    
                    Progress.Hide(progress, form);
                    progress.Dispose();
                    complete?.Invoke();

                }));
            };

            webClient.DownloadProgressChanged += (s, e) => {

                // Only byte counts that are exact multiples of 1024 update the UI, which thins out
                // updates. For example, 2048 passes and 2050 is skipped. Values are shown in
                // kilobytes: 5,242,880 bytes gives 5120.
                if (e.BytesReceived % 1024 == 0)
                form.BeginInvoke(new Action(() =>
                {
                    
                    Progress.SetStatus(progress, LocalHelper.GetLocalString("#DatabaseConfig/Downloaded") + e.ProgressPercentage.ToString() + @"%", Convert.ToInt32(e.BytesReceived / 1024), Convert.ToInt32(e.TotalBytesToReceive / 1024));
                    Application.DoEvents();
                }));
            };

            // Returns at once. All further work happens in the two event handlers above.
            webClient.DownloadFileAsync(new Uri(url), installerPath);
        }

        /// <summary>
        /// Returns machine-qualified names with duplicates removed, since several namespaces can
        /// report the same instance. For example, service "MSSQL$SQLEXPRESS" on machine PC1 yields
        /// "PC1\SQLEXPRESS", and the default service yields "PC1".
        /// </summary>
        public static List<string> EnumerateSQLInstances()
        {
            var instances = new List<string>();

            foreach (var correctNS in GetCorrectWmiNameSpace())
            {
                // WQL (WMI Query Language) – запрос для поиска
                var query = string.Format("select * from SqlServiceAdvancedProperty where SQLServiceType = 1 and PropertyName = 'instanceID'");
                var managementObjectSearcher = new ManagementObjectSearcher(correctNS, query);

                try
                {
                    // A namespace whose query throws or returns no rows is skipped, so one broken
                    // namespace does not end the whole scan.
                    if (managementObjectSearcher.Get().Count == 0) continue;
                }
                catch (Exception)
                {
                    continue;
                }

                foreach (ManagementObject engineObject in managementObjectSearcher.Get())
                {
                    var serviceName = string.Empty;
                    var instanceName = string.Empty;
                    var version = string.Empty;
                    var sku = string.Empty;

                    //Имя службы
                    serviceName = engineObject["ServiceName"].ToString();
                    //Имя инстанса
                    instanceName = GetInstanceNameFromServiceName(serviceName);
                    //Версия
                    version = GetWmiPropertyValueForEngineService(serviceName, correctNS, "Version");
                    //Выпуск
                    sku = GetWmiPropertyValueForEngineService(serviceName, correctNS, "SKUNAME");


                    //Если Default Instance – то только MachineName, иначе полный путь к инстансу
                    instances.Add(Environment.MachineName + (instanceName == "MSSQLSERVER" ? string.Empty : "\\" + instanceName));
                }
            }

            return instances.Distinct().ToList();
        }

        /// <summary>
        /// Runs lazily, so the WMI lookup happens on first enumeration. Child namespaces of
        /// root\Microsoft\sqlserver starting with ComputerManagement are turned into full paths,
        /// e.g. "root\Microsoft\sqlserver\ComputerManagement15". A ManagementException yields
        /// nothing.
        /// </summary>
        public static IEnumerable<string> GetCorrectWmiNameSpace()
        {
            //Здесь мы проверяем все неймспейсы на наличие строки ComputerManagement
            var wmiNamespaceToUse = "root\\Microsoft\\sqlserver";
            var accessibleWmiNameSpaces = new List<string>();
            try
            {
                var wmiNameSpacesClass = new ManagementClass(new ManagementScope(wmiNamespaceToUse), new ManagementPath("__namespace"), null);
                foreach (ManagementObject obj in wmiNameSpacesClass.GetInstances())
                {
                    accessibleWmiNameSpaces.Add(obj["Name"].ToString());
                }
            }
            catch (ManagementException)
            {

            }

            foreach (var accessibleWmiNameSpace in accessibleWmiNameSpaces)
            {
                if (accessibleWmiNameSpace.StartsWith("ComputerManagement"))
                {
                    yield return wmiNamespaceToUse + "\\" + accessibleWmiNameSpace;
                }
            }
        }

        /// <summary>
        /// The default service is returned as is. Otherwise the text after the first '$' is
        /// returned, e.g. "MSSQL$DEV" gives "DEV". Without a '$', IndexOf gives -1 and the whole
        /// name comes back.
        /// </summary>
        public static string GetInstanceNameFromServiceName(string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName)) return string.Empty;
            //Если это умолчательный инстанс, то его так и возвращаем
            if (serviceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)) return serviceName;
            //Если инстанс именованный, то имя инстанса всегда следует за знаком $
            return serviceName.Substring(serviceName.IndexOf('$') + 1, serviceName.Length - serviceName.IndexOf('$') - 1);
        }

        /// <summary>
        /// Returns PropertyStrValue of the last matching row, or an empty string when nothing
        /// matches.
        /// </summary>
        public static string GetWmiPropertyValueForEngineService(string serviceName, string wmiNamespace, string propertyName)
        {
            var instanceID = string.Empty;
      
            var query = string.Format("select * from SqlServiceAdvancedProperty where SQLServiceType = 1 and PropertyName = '{0}' " +
                                        "and ServiceName = '{1}'", EscapeWql(propertyName), EscapeWql(serviceName));
            var manager = new ManagementObjectSearcher(wmiNamespace, query);
            foreach (ManagementObject obj in manager.Get())
            {
                instanceID = obj["PropertyStrValue"].ToString();
            }

            return instanceID;
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslash added before a quote is not doubled
        /// again. "O'Brien" becomes "O\'Brien". Null stays null.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
