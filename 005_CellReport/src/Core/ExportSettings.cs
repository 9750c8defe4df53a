using System;

namespace CellReport.Core
{
#if SERVER
    using System.Xml.Linq;
#else
    using System.Xml.Linq;
#endif

    /// <summary>
    /// Параметры экспорта файлов
    /// </summary>
    [Serializable]
    public class ExportSettings : NotifyPropertyChanged
    {
        private bool _runExcelAfterExport = true;

        /// <summary>
        /// После выгрузки файла запускать Приложение Excel
        /// </summary>
        public bool RunExcelAfterExport
        {
            get { return _runExcelAfterExport; }
            set
            {
                if (_runExcelAfterExport != value)
                {
                    _runExcelAfterExport = value;

                    OnPropertyChanged("RunExcelAfterExport");
                }
            }
        }

        public ExportSettings()
        {
            RunExcelAfterExport = true;
        }

        internal static ExportSettings Parse(XElement element)
        {
            ExportSettings result = new ExportSettings();

            if (element != null)
            {
                if (element.Attribute("RunExcelAfterExport") != null)
                {
                    result.RunExcelAfterExport = bool.Parse(element.Attribute("RunExcelAfterExport").Value);
                }
            }

            return result;
        }

        internal XElement Serialize()
        {
            return new XElement("ExportSettings",
                new XAttribute("RunExcelAfterExport", RunExcelAfterExport));
        }
    }
}
