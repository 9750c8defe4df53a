using System;

namespace Shtrih
{
    using Prisanix;
    using Prisanix.Devices;
    using Prisanix.Devices.Printers;
    using Prisanix.Log;

    /// <summary>
    /// Штрих драйвер версии 4
    /// </summary>
    [DeviceDriver(Name = DriverName, Type = DeviceType.FiscalPrinter, Identifier = "Shtrih", ConfigFormName = "ShtrihForm")]
    public partial class ShtrihFiscalPrinter : TapePrinterDevice
    {
        private const string DriverName = "Штрих драйвер версии 4";
        // Пароль оператора
        private const string OperatorPassword = "30";
        // Стандартная ширина ленты для Штриха
        private const int DefaultShtrihTapeWidth = 32;
        // Тип шрифта
        private const int DefaultFont = 1;
        // Значение возвращаемое функцией ResultCode, если принтер готов к печати документов
        private const int PrinterIsReady = 0;
        // Значение возвращаемое функцией GetShiftStatus, если смена была открыта (менее 24 часов)
        private const int ShiftOpened = 2;
        // Значение возвращаемое функцией GetShiftStatus, если смена была открыта (более 24 часов)
        private const int ShiftGreat24Hours = 3;
        // Значение возвращаемое функцией GetShiftStatus, если смена была закрыта
        private const int ShiftClosed = 4;
        // Разрешенное число в одной строке документа
        private const int StringMaxLenght = 64;

        private readonly int[] NormalModes = { 0, 2, 4 };

        // Параметры операции печати фискального документа
        private const int ParamCashierName = 1021;
        private const int ParamCashierInn = 1203;
        private const int ParamClientName = 1227;
        private const int ParamClientInn = 1228;
        private const int ParamClientAddress = 1008;
        private const int ParamGoodCode = 1162;
        // Параметры операций работы с чеками коррекции
        private const int ParamCorrectDescription = 1177;
        private const int ParamCorrectBasisDate = 1178;
        private const int ParamCorrectBasisNumber = 1179;
        // Чек коррекции - тип чека: продажа
        private const int CorrectionReceiptSale = 1;
        // Чек коррекции - тип чека: возврат
        private const int CorrectionReceiptRefund = 3;

        private readonly dynamic _driverObj = null;


        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="deviceConfig">Параметры устройства</param>
        public ShtrihFiscalPrinter(DeviceConfig deviceConfig)
        {
            // The vendor driver is late-bound through its ProgID, so every member access on it is
            // resolved at run time and a missing member fails only when the line runs.
            var prog = Type.GetTypeFromProgID("AddIn.DrvFR");
            if (prog != null)
                _driverObj = Activator.CreateInstance(prog);
            // Password and font must be set before GetFontMetrics, because the metrics are
            // reported for the current FontType.
            _driverObj.Password = OperatorPassword;
            _driverObj.FontType = DefaultFont;
            _driverObj.GetFontMetrics();
            // Characters per tape line are the printable width divided by one character's width
            // for the selected font; for example, 384 / 12 gives 32. If the metrics call fails,
            // the standard width of 32 is used.
            TapeWidth = _driverObj.ResultCode == PrinterIsReady
                ? _driverObj.PrintWidth / _driverObj.CharWidth
                : DefaultShtrihTapeWidth;
        }

        private void CheckResultCode(string message, string addData = null)
        {
            // Any non-zero ResultCode is treated as a failure, and the exception text carries both
            // the code and the driver's description.
            if (_driverObj.ResultCode != PrinterIsReady)
            {
                // The extra data is logged only when it is present, and the exception is thrown
                // whether or not a log context exists.
                if (!String.IsNullOrEmpty(addData))
                    KApp.Context?.Log.Write(LogType.Error, DriverName, message, new StringData(addData));
                throw new ApplicationException($@"{message}: {_driverObj.ResultCode} {_driverObj.ResultCodeDescription}");
            }
        }
        
        /// <summary>
        /// Проверяет, фискализирован ли принтер
        /// </summary>
        public override bool IsFiscalized()
        {
            // The device counts as fiscalized only when the driver reports a non-empty INN.
            return !String.IsNullOrEmpty(_driverObj.INN);
        }
    }
}
