/*
 * Drives a cash register printer through a late-bound COM object created from the "AddIn.FPrnM45"
 * ProgID, held as dynamic so every property and call is resolved at run time. The driver works in
 * a set-then-call pattern: properties such as Mode, Summ or AttrNumber are assigned first, and a
 * following method reads them. A document runs as OpenDocument, then PrintLine, RegistrationLine
 * and PaymentLine calls, then CloseDocument, and all of them branch on CurrentDocument.Type from
 * the base class. Values set during OpenDocument, such as the Summ for cash-in and cash-out, are
 * used later by CloseDocument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Prisanix.Devices;
using Prisanix.Devices.Printers;

namespace Atol
{
    /// <summary>
    /// Поддержка драйвера Атол версии 8
    /// </summary>
    [DeviceDriver(Name = "Атол драйвер версии 8", Identifier = "Atol", Type = DeviceType.FiscalPrinter, ConfigFormName = "AtolForm", IsObsolete = true)]
    public class AtolDriverV8FiscalPrinter : TapePrinterDevice
    {
        /// <summary>
        /// Кассир
        /// </summary>
        private const int ParamCashierName = 1021;

        /// <summary>
        /// ИНН кассира
        /// </summary>
        private const int ParamCashierInn = 1203;

        /// <summary>
        /// Имя клиента
        /// </summary>
        private const int ParamClientName = 1227;

        /// <summary>
        /// ИНН клиента
        /// </summary>
        private const int ParamClientInn = 1228;

        /// <summary>
        /// Адрес покупателя (клиента)
        /// </summary>
        private const int ParamClientAddress = 1008;

        /// <summary>
        /// Нет денег
        /// </summary>
        private const int ErrorNoCash = -3800;

        /// <summary>
        /// Нет бумаги
        /// </summary>
        private const int ErrorNoPaper = -3807;

        /// <summary>
        /// Вызываемый метод не может быть выполнен в текущем режиме
        /// </summary>
        private const int ErrorImproperMode = -16;        

        /// <summary>
        /// Объект драйвера
        /// </summary>
        private readonly dynamic _driverObj;

        /// <summary>
        /// Номер налога на рейстрации в ФН
        /// </summary>
        private int _taxNumber;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="deviceConfig">Конфигурация устройства</param>
        public AtolDriverV8FiscalPrinter(DeviceConfig deviceConfig)
        {
            // Tax slot applied to every registered item; it falls back to 4 when the configuration
            // has no "TaxNumber" entry.
            _taxNumber = deviceConfig.HaveParam("TaxNumber")
                ? deviceConfig.GetParam<int>("TaxNumber")
                : 4;

            // Returns null when the ProgID is not registered on the machine.
            var type = Type.GetTypeFromProgID("AddIn.FPrnM45");
            if (type != null)
            {
                _driverObj = Activator.CreateInstance(type);
            }

            // A nonzero CheckState is answered by cancelling the receipt first; if cancelling
            // fails, the device is disabled before the settings below are applied.
            if (_driverObj.CheckState != 0)
            {
                if (_driverObj.CancelCheck() != 0)
                {
                    _driverObj.DeviceEnabled = false;
                }
            }

            // TapeWidth is get-only, so it can be assigned only in the constructor; here it takes
            // the line length the driver reports.
            TapeWidth = _driverObj.CharLineLength;

            _driverObj.AttrPrint = 1;
            _driverObj.DeviceEnabled = true;

            _driverObj.Password = "30";

            // A negative status stops construction and puts the driver's status code in the
            // message.
            if (_driverObj.GetStatus() < 0)
            {
                throw new ApplicationException("Ошибка ККТ: " + _driverObj.GetStatus());
            }
        }

        /// <summary>
        /// Фискализирован
        /// </summary>
        /// <returns></returns>
        public override bool IsFiscalized()
        {
            return _driverObj.Fiscal;
        }

        /// <summary>
        /// Вернуть информацию об устройстве
        /// </summary>
        /// <returns>Информация об устройстве</returns>
        public override string GetDeviceInfo()
        {
            var fiscalized = IsFiscalized() ? "фискализирован" : "";
            // Builds three lines of text: description and version, then model name with the fiscal
            // mark (empty when not fiscalized), then the FFD versions.
            return string.Format("{0} {1}" + Environment.NewLine, _driverObj.DeviceDescription, _driverObj.Version) +
                "Устройство: " + GetDeviceName() + " " + fiscalized + Environment.NewLine + GetFfdVersion();
        }

        /// <summary>
        /// Получить модель устройства из настроек
        /// </summary>
        /// <returns></returns>
        private string GetDeviceName()
        {
            // DeviceSettings is split into lines, and the first line starting with "DeviceName" is
            // taken; the result is null when no line matches.
            var deviceName = ((string)_driverObj.DeviceSettings).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(s => s.StartsWith("DeviceName"));
            if (string.IsNullOrEmpty(deviceName))
            {
                return "";
            }

            // Strips the key and every "=" sign, so "DeviceName = X" yields "X".
            return deviceName.Replace("DeviceName", "").Replace("=", "").Trim();
        }

        /// <summary>
        /// Получить версии ФФД ККТ и ФН
        /// </summary>
        private string GetFfdVersion()
        {                                 
            const int registerFfd = 54;
            // Index 0 maps to an empty string, so a zero version component prints nothing.
            var ffdTypes = new List<string> {"", "1.0", "1.05", "1.1"};

            // The register number must be set before GetRegister, and the result is then read back
            // through ROMVersion.
            _driverObj.RegisterNumber = registerFfd;
            _driverObj.GetRegister();
            // ROMVersion is parsed as dot-separated integers, and each one indexes ffdTypes; for
            // "2.2.3" the text reads 1.05, 1.05, 1.1. The first three parts must each be 0 to 3,
            // or the list lookup throws.
            var ffdVersion = ((string)_driverObj.ROMVersion).Split('.').Select(s => Convert.ToInt32(s)).ToList();
            return "ФФД ККТ: " + ffdTypes[ffdVersion[0]] + ", ФФД ФН: " + ffdTypes[ffdVersion[1]] + ", Версия ФФД: " + ffdTypes[ffdVersion[2]];
        }

        /// <summary>
        /// Расширяемая функциональность для разрушения управляемых ресурсов
        /// </summary>
        protected override void Disposing()
        {
            // The mode is reset while the object is still usable, because after ReleaseComObject
            // the COM object can no longer be called.
            _driverObj.ResetMode();
            Marshal.ReleaseComObject(_driverObj);
        }

        /// <summary>
        /// Ширина ленты принтера в символах
        /// </summary>
        public override int TapeWidth { get; }

        /// <summary>
        /// Открыть документ
        /// </summary>
        public override void OpenDocument()
        {
            // Every document starts by switching the driver to mode 1 before the cashier
            // attributes are written.
            _driverObj.Mode = 1;
            _driverObj.SetMode();

            SetCashier();

            switch (CurrentDocument.Type)
            {
                // Sale and refund set their receipt type and then jump to the Other branch, so all
                // three share one opening sequence.
                case DocumentType.Sale:              // Чек продажи
                    _driverObj.CheckType = 1;
                    goto case DocumentType.Other;
                case DocumentType.Refund:              // Возврат
                    _driverObj.CheckType = 2;
                    goto case DocumentType.Other;
                case DocumentType.ZReport:             // Z-отчет
                    {
                        // The Z-report is printed entirely here in mode 3, so CloseDocument has
                        // nothing left to do for it. A failed mode switch throws, and so does a
                        // failed report, which also disables the device first.
                        _driverObj.Mode = 3;
                        var resultCode = _driverObj.SetMode();
                        if (resultCode == 0)
                        {
                            _driverObj.ReportType = 1;
                            var reportCode = _driverObj.Report();
                            if (reportCode != 0)
                            {
                                _driverObj.DeviceEnabled = false;
                                throw new ApplicationException(string.Format("Ошибка при печати Z-отчета. Код: {0}", reportCode));
                            }
                        }
                        else
                        {
                            throw new ApplicationException(string.Format("Ошибка при переходе в печать Z-отчета. Код: {0}", resultCode));
                        }

                        break;
                    }

                case DocumentType.XReport:             // X-отчет
                    {
                        // Unlike the Z-report, a failed X-report only disables the device and
                        // throws nothing.
                        _driverObj.Mode = 2;
                        var resultCode = _driverObj.SetMode();
                        if (resultCode == 0)
                        {
                            _driverObj.ReportType = 2;
                            if (_driverObj.Report() != 0)
                            {
                                _driverObj.DeviceEnabled = false;
                            }
                        }
                        else
                        {
                            throw new ApplicationException(string.Format("Ошибка при переходе в печать X-отчета. Код: {0}", resultCode));
                        }

                        break;
                    }

                case DocumentType.PayingIn:              // Внесение денег в кассу
                case DocumentType.PayingOut:             // Инкассация
                    // The sum of all payment lines is stored in Summ, which CashIncome or
                    // CashOutcome reads in CloseDocument; for example, lines of 100 and 50 give
                    // 150.
                    _driverObj.Summ = Convert.ToDouble(CurrentDocument.Lines.OfType<PaymentDocumentLine>().Sum(l => l.Amount));
                    break;
                case DocumentType.Other:                // Текстовый документ
                    // This branch is reached directly for text documents and through goto for Sale
                    // and Refund; only Sale and Refund open a receipt.
                    if (CurrentDocument.Type != DocumentType.Other)
                    {
                        _driverObj.OpenCheck();
                    }

                    // A fiscal document is begun only when the device is fiscal and the document
                    // is a receipt; text documents and non-fiscal devices get a plain document.
                    if (_driverObj.Fiscal && CurrentDocument.Type != DocumentType.Other)
                    {
                        _driverObj.BeginFiscDocument();
                    }
                    else
                    {
                        _driverObj.BeginDocument();
                    }

                    // The cashier attributes are written again after the document has begun,
                    // followed by the client attributes.
                    SetCashier();
                    SetClient();
                    break;
                default:
                    throw new ApplicationException("Операция не поддерживается");
            }
        }

        /// <summary>
        /// Назначить кассира
        /// </summary>
        private void SetCashier()
        {
            // The cashier name is always written, even when empty; the INN is written only when
            // present.
            SetAttribute(ParamCashierName, CurrentDocument.CashierName);
            if (!string.IsNullOrEmpty(CurrentDocument.CashierInn))
            {
                SetAttribute(ParamCashierInn, CurrentDocument.CashierInn);
            }
        }

        /// <summary>
        /// Назначить клиента
        /// </summary>
        private void SetClient()
        {
            // The client INN is written together with the name whenever a name exists, even if the
            // INN itself is empty.
            if (!string.IsNullOrEmpty(CurrentDocument.ClientName))
            {
                SetAttribute(ParamClientName, CurrentDocument.ClientName);
                SetAttribute(ParamClientInn, CurrentDocument.ClientInn);
            }

            if (!string.IsNullOrEmpty(CurrentDocument.ClientAddress))
            {
                SetAttribute(ParamClientAddress, CurrentDocument.ClientAddress);
            }
        }

        /// <summary>
        /// Установить атрибут
        /// </summary>
        /// <param name="number">Номер атрибута</param>
        /// <param name="value">Значение атрибута</param>
        private void SetAttribute(int number, string value)
        {
            // Number and value must both be assigned before WriteAttribute, which writes the pair
            // just set.
            _driverObj.AttrNumber = number;
            _driverObj.AttrValue = value;
            _driverObj.WriteAttribute();
        }

        /// <summary>
        /// Закрыть документ
        /// </summary>
        public override void CloseDocument()
        {
            switch (CurrentDocument.Type)
            {
                case DocumentType.PayingIn:              // Внесение денег в кассу
                    {
                        // Uses the Summ stored by OpenDocument; a nonzero result cancels the
                        // receipt and throws.
                        var resultCode = _driverObj.CashIncome();

                        CheckResultCode(resultCode);

                        break;
                    }

                case DocumentType.PayingOut:             // Инкассация
                    {
                        var resultCode = _driverObj.CashOutcome();

                        CheckResultCode(resultCode);

                        break;
                    }

                case DocumentType.ZReport:             // Z-отчет
                case DocumentType.XReport:             // X-отчет
                    // Reports were completed in OpenDocument, and they skip base.CloseDocument.
                    break;

                default:
                    {
                        // The default case covers Sale, Refund and Other; only receipts are closed
                        // with CloseCheck, and its failure throws before EndFiscDocument runs.
                        if (CurrentDocument.Type != DocumentType.Other)
                        {
                            var resultCode = _driverObj.CloseCheck();

                            CheckResultCode(resultCode);
                        }

                        // Uses the same fiscal and type test as OpenDocument, so the End call
                        // matches the Begin call made there.
                        if (_driverObj.Fiscal && CurrentDocument.Type != DocumentType.Other)
                        {
                            _driverObj.EndFiscDocument();
                        }
                        else
                        {
                            _driverObj.EndDocument();
                        }

                        // Reached only for receipts and text documents.
                        base.CloseDocument();
                    }

                    break;
            }
        }

        /// <summary>
        /// Проверить код результата и при ошибке отменить чек
        /// </summary>
        /// <param name="resultCode">Код результата операции</param>
        private void CheckResultCode(int resultCode)
        {
            // Zero means success and returns quietly; any other code cancels the open receipt and
            // throws. Three known codes get their own messages, so -3807 reports that the paper is
            // out, and every other code gets the generic message with the code.
            if (resultCode != 0)
            {
                _driverObj.CancelCheck();

                if (resultCode == ErrorNoCash)
                {
                    throw new ApplicationException($"Ошибка при закрытии чека. В ККМ нет денег для выплаты. Код {resultCode}");
                }

                if (resultCode == ErrorNoPaper)
                {
                    throw new ApplicationException($"Ошибка при закрытии чека. В ККМ закончилась бумага. Код {resultCode}");
                }

                if (resultCode == ErrorImproperMode)
                {
                    throw new ApplicationException($"Ошибка при закрытии чека. Вызываемый метод не может быть выполнен в данном режиме . Код {resultCode}");
                }

                throw new ApplicationException($"Ошибка при закрытии чека. Код {resultCode}");
            }
        }

        /// <summary>
        /// Открыть денежный ящик
        /// </summary>
        public override void OpenDrawer()
        {
            // The drawer opens only for non-text documents.
            if (CurrentDocument.Type != DocumentType.Other)
            {
                _driverObj.OpenDrawer();
            }
        }

        /// <summary>
        /// Отрезать бумагу
        /// </summary>
        public override void Cut()
        {
            // Paper is cut only for text documents.
            if (CurrentDocument.Type == DocumentType.Other)
            {
                _driverObj.FullCut();
            }
        }

        /// <summary>
        /// Напечатать штриход по коду
        /// </summary>
        /// <param name="barcode">Штрихкод</param>
        /// <param name="align">Выравнивание текста штрихкода</param>
        public override void PrintBarcode(string barcode, Align align)
        {
            throw new NotSupportedException("Печать штрихкода не поддерживается");
        }

        /// <summary>
        /// Печать строки
        /// </summary>
        /// <param name="line">Строка</param>
        public override void PrintLine(TextDocumentLine line)
        {
            // Lines targeted only at the fiscal device are skipped.
            if (line.TargetDevice == TargetDeviceType.Fiscal)
            {
                return;
            }

            // The mode is set again before each printed line.
            _driverObj.Mode = 1;
            _driverObj.SetMode();

            // The Align enum value is passed through as the driver's alignment number.
            _driverObj.Alignment = (int)line.Align;
            _driverObj.Caption = line.Text;
            _driverObj.TextWrap = 1;

            _driverObj.PrintString();
        }

        /// <summary>
        /// Печать позиции регистрации по скидкам
        /// </summary>
        /// <param name="line">Позиция регистрации</param>
        public override void RegistrationLine(RegistrationDocumentLine line)
        {
            // When the status check fails, an error is raised and the item is not registered.
            var status = _driverObj.GetStatus();
            // A negative status stops the item before BeginItem, so no item is left half-built.
            if (status < 0)
            {
                throw new ApplicationException("Ошибка ККТ: " + status);
            }

            // All item fields are assigned between BeginItem and EndItem, and SummTax runs only
            // after price, quantity, sum and tax settings are set.
            _driverObj.BeginItem();

            _driverObj.Name = line.Text;
            _driverObj.Price = line.Price;
            _driverObj.Quantity = line.Quantity;
            _driverObj.Summ = line.Amount;
            _driverObj.TaxTypeNumber = _taxNumber;
            _driverObj.TaxMode = 1;

            _driverObj.SummTax();

            _driverObj.ItemType = (int)line.PaymentObject;
            _driverObj.PaymentMode = (int)line.PaymentMethod;

            // Only a Sale calls Registration and only a Refund calls Return; for any other type
            // the item is begun and ended without either call.
            if (CurrentDocument.Type == DocumentType.Sale)
            {
                _driverObj.Registration();
            }

            if (CurrentDocument.Type == DocumentType.Refund)
            {
                _driverObj.Return();
            }

            _driverObj.EndItem();
        }

        /// <summary>
        /// Печать позиции чека оплаты
        /// </summary>
        /// <param name="line">Позиция оплаты</param>
        public override void PaymentLine(PaymentDocumentLine line)
        {
            // The mode is set again before each payment.
            _driverObj.Mode = 1;
            _driverObj.SetMode();

            // The payment type enum value is passed as the closing type number; Summ now holds
            // this line's amount, replacing whatever was set earlier.
            _driverObj.TypeClose = (int)line.Type;
            _driverObj.Summ = line.Amount;

            _driverObj.Payment();
        }

        /// <summary>
        /// Напечатать картинку
        /// </summary>
        /// <param name="image">Картинка</param>
        /// <param name="align">Выравнивание</param>
        public override void PrintImage(byte[] image, Align align)
        {
        }

        /// <summary>
        /// Добавить строку коррекции
        /// </summary>
        /// <param name="line">Строка коррекции</param>
        public override void CorrectionLine(CorrectionDocumentLine line)
        {
        }
    }
}
