/*
 * Drives a bank card PIN pad through the "SBRFSRV.Server" COM object: each operation sets input
 * parameters with SParam, runs a numbered function with NFun, and reads results with GParamString.
 * Pay and Refund each create a fresh object and keep it in a shared static field, so it stays open
 * for the CommitTransaction or CancelTransaction call that follows. Commit and Cancel use that
 * same object, then clear it, release it and reset the field. CloseDay works on its own
 * short-lived object. Any non-zero return code except the cancel code becomes an
 * ApplicationException whose text comes from GetErrorByCode.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml;

using Prisanix.Devices.PinPad;
using Prisanix.Devices;

namespace SberbankPinPad
{
    /// <summary>
    /// Registers the class with the host's driver framework under the identifier "SberbankPinPad",
    /// with the listed device type flags and the named settings form; the behaviour itself comes
    /// from overriding PinPadDevice.
    /// </summary>
    [DeviceDriver(Name = "Пин-пад Сбербанка",
        Identifier = "SberbankPinPad",
        Type = DeviceType.ReceiptPrinter | DeviceType.FiscalPrinter | DeviceType.PinPad,
        ConfigFormName = "SberbankPinPadForm")]
    public class SberbankPinPadDriver : PinPadDevice
    {
        /// <summary>
        /// Static, so every instance of the driver shares it; it holds the COM object between Pay
        /// or Refund and the later CommitTransaction or CancelTransaction, and it is null when no
        /// such object is pending.
        /// </summary>
        private static dynamic _driver;

        /// <summary>
        /// Function codes passed to NFun; the numbers are the values the COM server expects, and
        /// only the members shown in use here are ever sent.
        /// </summary>
        public enum Function
        {
            Purchase = 4000,
            Refund = 4002,
            BeginTransaction = 6003,
            CommitTransaction = 6001,
            CancelTransaction = 6004,
            CloseDay = 6000,
            XReport = 6002,
            PinpadReady = 13,
            AddInfo = 7005
        }

        /// <summary>
        /// The configuration argument is accepted to fit the driver framework's constructor shape;
        /// nothing from it is stored or read.
        /// </summary>
        public SberbankPinPadDriver(DeviceConfig deviceConfig)
        {
        }

        private string EscapeString(string str)
        {
            if (str != null && str.Any(c => !XmlConvert.IsXmlChar(c)))
                return new String(str.Where(XmlConvert.IsXmlChar).ToArray());
            return str;
        }

        /// <summary>
        /// Returns a new COM object each call, so callers own it and must release it; Clear is
        /// called first so the object starts with no parameters left over.
        /// </summary>
        private dynamic GetComObject()
        {
            // GetTypeFromProgID yields null when the ProgID is not registered on this machine,
            // which leads to the "not found" exception at the end of the method.
            dynamic comType = Type.GetTypeFromProgID("SBRFSRV.Server");
            if (comType != null)
            {
                try
                {
                    dynamic driverObject = Activator.CreateInstance(comType);
                    driverObject.Clear();
                    return driverObject;
                }
                catch (COMException)
                {
                    // A COMException at creation is rethrown as an ApplicationException whose
                    // message suggests running the 32-bit build; the original COM error is not
                    // attached.
                    throw new ApplicationException("Ошибка при создании SBRFSRV.Server. Возможно следует запустить 32 битную версию программы.");
                }
            }
            throw new ApplicationException("Не найден SBRFSRV.Server");
        }

        public override OperationResult CloseDay()
        {
            // A local, not the static field, so closing the day always uses its own object and
            // never touches a pending payment. It is released in finally.
            dynamic driverObject = GetComObject();
            try
            {
                // NFun returns 0 on success; any other value is reported as "code: text", e.g. 521
                // gives "521: " followed by the insufficient-funds message.
                int rc = driverObject.NFun((int)Function.CloseDay);
                if (rc != 0)
                {
                    throw new ApplicationException(string.Format("{0}: {1}", rc, GetErrorByCode(rc)));
                }
                // The day-close report text is read from the "Cheque" parameter after the function
                // succeeds and is filtered through EscapeString before it is returned as print
                // lines.
                string chequeString = driverObject.GParamString("Cheque");
                return new OperationResult
                {
                    PrintLines = EscapeString(chequeString),
                    TransactionDate = DateTime.Now
                };
            }
            finally
            {
                Marshal.ReleaseComObject(driverObject);
            }
        }

        /// <summary>
        /// Confirms the operation left pending by Pay, identified by its RRN; the amount argument
        /// is not sent to the device.
        /// </summary>
        public override OperationResult CommitTransaction(decimal amount, string rrn)
        {
            // With no RRN there is nothing to confirm, so a success result with no print lines is
            // returned without touching the device, and _driver is left as it was.
            if (string.IsNullOrEmpty(rrn))
                return new OperationResult
                {
                    PrintLines = null,
                    TransactionDate = DateTime.Now
                };
                
            // Reuses the object kept by Pay so the commit runs in the same session; if none is
            // pending, a fresh object is created and receives only the RRN.
            dynamic driverObject = _driver ?? GetComObject();
            try
            {
                // RRN must be set before NFun, since the commit function reads it from the
                // object's parameters.
                driverObject.SParam("RRN", rrn);
                int rc = driverObject.NFun((int)Function.CommitTransaction);
                if (rc != 0)
                {
                    throw new ApplicationException(string.Format("{0}: {1}", rc, GetErrorByCode(rc)));
                }
                return new OperationResult
                {
                    PrintLines = null,
                    TransactionDate = DateTime.Now
                };
            }
            finally
            {
                // Runs even when NFun fails or throws: the parameters are cleared, the COM
                // reference is released, and the field is reset so no later call touches a
                // released object.
                driverObject.Clear();
                Marshal.ReleaseComObject(driverObject);
                _driver = null;
            }
        }

        /// <summary>
        /// Cancels the pending operation using whatever parameters the kept object still holds from
        /// Pay or Refund; neither argument is passed to the device.
        /// </summary>
        public override OperationResult CancelTransaction(decimal amount, string rrn)
        {
            // As with commit, a missing pending object leads to a fresh one, which then holds no
            // parameters from an earlier purchase.
            dynamic driverObject = _driver ?? GetComObject();
            try
            {
                int rc = driverObject.NFun((int)Function.CancelTransaction);
                if (rc != 0)
                {
                    throw new ApplicationException(string.Format("{0}: {1}", rc, GetErrorByCode(rc)));
                }
                return new OperationResult
                {
                    PrintLines = null,
                    TransactionDate = DateTime.Now
                };
            }
            finally
            {
                // The same cleanup as in CommitTransaction, so after a cancel the next Pay or
                // Refund starts from a null field.
                driverObject.Clear();
                Marshal.ReleaseComObject(driverObject);
                _driver = null;
            }
        }

        public override OperationResult Pay(decimal amount)
        {
            // Завершение работы драйвера
            if (_driver != null)
                Marshal.ReleaseComObject(_driver);
            // The new object stays in _driver after this method returns, successful or not, until
            // commit, cancel or the next Pay or Refund releases it.
            _driver = GetComObject();
            dynamic driverObject = _driver;
            
            try
            {
                // The device takes the amount in minor units: 123.45 becomes 12345.
                // Convert.ToInt32 rounds halves to even, so 10.005 gives 1000.5 and then 1000, and
                // amounts above int.MaxValue / 100 throw OverflowException.
                int sberAmount = Convert.ToInt32(amount * 100);
                driverObject.SParam("Amount", sberAmount);
                int rc = driverObject.NFun((int)Function.Purchase);

                // Code 2000 means the operation was cancelled on the pad, so the caller gets
                // OperationResult.Abort instead of an exception; every other non-zero code throws.
                if (rc != 0 && rc == 2000)
                    return OperationResult.Abort;
                else if (rc != 0)
                    throw new ApplicationException(string.Format("{0}: {1}", rc, GetErrorByCode(rc)));

                // All result parameters are read right after the purchase, before BeginTransaction
                // runs another function on the same object.
                string slipString = driverObject.GParamString("Cheque");
                string trxDateString = driverObject.GParamString("TrxDate");
                string trxTimeString = driverObject.GParamString("TrxTime");
                string authCode = driverObject.GParamString("AuthCode");
                string rrn = driverObject.GParamString("RRN");
                string cardName = driverObject.GParamString("CardName");
                string termNum = driverObject.GParamString("TermNum");
                string clientCard = driverObject.GParamString("ClientCard");
                string expiryDateString = driverObject.GParamString("ClientExpiryDate");

                // Starts the pending state that a later CommitTransaction or CancelTransaction
                // ends; a non-zero code throws even though the purchase itself already succeeded.
                rc = driverObject.NFun((int)Function.BeginTransaction);
                if (rc != 0)
                {
                    throw new ApplicationException(string.Format("{0}: {1}", rc, GetErrorByCode(rc)));
                }
                // TrxDate and TrxTime are joined with a space and must match "dd.MM.yyyy HH:mm:ss"
                // exactly; otherwise ParseExact throws FormatException.
                DateTime dealTime = DateTime.ParseExact(trxDateString + " " + trxTimeString, "dd.MM.yyyy HH:mm:ss", CultureInfo.GetCultureInfo("ru-RU"));

                if (slipString.Contains('\u0001') || slipString.Contains("~$\""))
                {
                    slipString = slipString.Split(new[] { '\u0001'.ToString(), "~$\"" }, StringSplitOptions.RemoveEmptyEntries).Where(c => !c.Contains("Копия 1")).Last();
                }

                // The RRN returned here is what the caller later passes to CommitTransaction to
                // confirm this purchase.
                return new OperationResult
                {
                    PrintLines = EscapeString(slipString),
                    RRN = rrn,
                    TransactionDate = dealTime
                };
            }
            finally
            {

            }
        }

        /// <summary>
        /// Возврат платежа
        /// </summary>
        public override OperationResult Refund(decimal amount, string rrn)
        {
            // Завершение работы драйвера
            if (_driver != null)
                Marshal.ReleaseComObject(_driver);
            // Like Pay, the refund object stays in _driver for a later commit or cancel, or is
            // released by the next Pay or Refund.
            _driver = GetComObject();
            dynamic driverObject = _driver;

            try
            {
                // Same minor-unit conversion and rounding as in Pay, e.g. 50.10 becomes 5010.
                int intAmount = Convert.ToInt32(amount * 100);
                driverObject.SParam("Amount", intAmount);
                // The original RRN is sent only when one is given; without it the device decides
                // how to process the refund.
                if (!string.IsNullOrEmpty(rrn))
                    driverObject.SParam("RRN", rrn);

                int rc = driverObject.NFun((int)Function.Refund);
                // A refund cancelled on the pad returns Abort instead of throwing, matching Pay.
                if (rc == 2000)
                {
                     return OperationResult.Abort;
                }
                if (rc != 0)
                {
                    throw new ApplicationException(string.Format("{0}: {1}", rc, GetErrorByCode(rc)));
                }
                string slipString = driverObject.GParamString("Cheque");
                string trxDateString = driverObject.GParamString("TrxDate");
                string trxTimeString = driverObject.GParamString("TrxTime");
                // The argument is overwritten with the RRN the device reports for the refund, and
                // that value is what the result carries.
                rrn = driverObject.GParamString("RRN");
                // Same date and time format rule as in Pay; a mismatch throws FormatException.
                DateTime dealTime = DateTime.ParseExact(trxDateString + " " + trxTimeString, "dd.MM.yyyy HH:mm:ss", CultureInfo.GetCultureInfo("ru-RU"));
                return new OperationResult
                {
                    PrintLines = EscapeString(slipString),
                    RRN = rrn,
                    TransactionDate = dealTime
                };
            }
            finally
            {
            }
        }

        protected override void Disposing()
        {
        }

        /// <summary>
        /// Maps a non-zero NFun return code to a human-readable message for the exception text.
        /// Several codes share one message, and any code not listed gives the generic "unknown
        /// error" text, so an unexpected code still produces a readable exception.
        /// </summary>
        private string GetErrorByCode(int errorCode)
        {
            switch (errorCode)
            {
                case 99:
                    return "Нарушился контакт с пинпадом, либо невозможно открыть указанный СОМ-порт (он или отсутствует в системе, или захвачен другой программой).";
                case 361:
                case 362:
                case 363:
                case 364:
                    return "Нарушился контакт с чипом карты. Чип не читается. Попробовать вставить другую карту. Если ошибка возникает на всех картах – неисправен чиповый ридер пинпада.";
                case 403:
                    return "Клиент ошибся при вводе ПИНа";
                case 405:
                case 708:
                case 709:
                    return "ПИН клиента заблокирован";
                case 444:
                case 507:
                case 572:
                    return "Истек срок действия карты";
                case 518:
                    return "На терминале установлена неверная дата";
                case 521:
                    return "На карте недостаточно средств";
                case 574:
                case 579:
                case 705:
                case 706:
                case 707:
                case 2004:
                case 2005:
                case 2006:
                case 2007:
                case 2405:
                case 2406:
                case 2407:
                    return "Карта заблокирована";
                case 584:
                case 585:
                    return "Истек период обслуживания карты";
                // 2000 appears here too, although Pay and Refund turn it into Abort before calling
                // this; the text also covers a terminal that has no session keys yet.
                case 2000:
                    return "Операция прервана нажатием клавиши ОТМЕНА. Другая возможная причина – не проведена предварительная сверка итогов, и на терминале еще нет сеансовых ключей.";
                case 2002:
                    return "Клиент слишком долго вводит ПИН. Истек таймаут.";
                case 4100:
                    return "Нет связи с банком при удаленной загрузке. Возможно, на терминале неверно задан параметр «Код региона и участника для удаленной загрузки»";
                case 4101:
                case 4102:
                    return "Карта терминала не проинкассирована";
                case 4103:
                case 4104:
                    return "Ошибка обмена с чипом карты";
                case 4108:
                    return "Неправильно введен или прочитан номер карты (ошибка контрольного разряда)";
                case 4110:
                case 4111:
                case 4112:
                    return "Требуется проинкассировать карту терминала";
                case 4113:
                case 4114:
                    return "Превышен лимит, допустимый без связи с банком";
                case 4115:
                    return "Ручной ввод для таких карт запрещен";
                case 4116:
                    return "Введены неверные 4 последних цифры номера карты";
                case 4117:
                    return "Клиент отказался от ввода ПИНа";
                case 4119:
                    return "Нет связи с банком";
                case 4120:
                    return "В пинпаде нет ключа KLK.";
                case 4121:
                    return "Ошибка файловой структуры терминала. Невозможно записать файл BTCH.D";
                case 4122:
                    return "Ошибка смены ключей: либо на хосте нет нужного KLK, либо в настройках терминала указан неверный мерчант.";
                case 4123:
                    return "На терминале нет сеансовых ключей";
                case 4124:
                    return "На терминале нет мастер-ключей";
                case 4125:
                    return "На карте есть чип, а прочитана была магнитная полоса";
                case 4128:
                    return "Неверный МАС-код при сверке итогов. Вероятно, неверный ключ KLK.";
                case 4130:
                    return "Память терминала заполнена. Пора делать сверку итогов (лучше несколько раз подряд, чтобы почистить старые отчеты).";
                case 4131:
                    return "Установлен тип пинпада РС-2, но с момента последней прогрузки параметров пинпад был заменен (изменился его серийный номер). Необходимо повторно пргрузить TLV-файл или выполнить удаленную загрузку.";
                case 4132:
                    return "Операция отклонена картой. Возможно, карту вытащили из чипового ридера до завершения печати чека. Повторить операцию заново. Если ошибка возникает постоянно, возможно, карта неисправна.";
                case 4134:
                    return "Слишком долго не выполнялась сверка итогов на терминале (прошло более 5 дней с момента последней операции).";
                case 4135:
                    return "Нет SAM-карты для выбранного отдела";
                case 4136:
                    return "Требуется более свежая версия прошивки в пинпаде.";
                case 4139:
                    return "В настройках терминала нет ни одного варианта связи, пригодного для требуемой операции.";
                case 4140:
                    return "Неверно указаны сумма или код авторизации в команде SUSPEND из кассовой программы.";
                case 4141:
                    return "Невозможно выполнить команду SUSPEND: не найден файл SHCN.D.";
                case 4142:
                    return "Не удалось выполнить команду ROLLBACK из кассовой прграммы.";
                case 4143:
                    return "На терминале слишком старый стоп-лист.";
                case 4144:
                case 4145:
                case 4146:
                case 4147:
                    return "Неверный формат стоп-листа на терминале (для торговли в самолете без авторизации).";
                case 4148:
                    return "Карта в стоп-листе.";
                case 4149:
                    return "На карте нет фамилии держателя.";
                case 4150:
                    return "Превышен лимит, допустимый без связи с банком (для торговли на борту самолета без авторизации).";
                case 4151:
                    return "Истек срок действия карты (для торговли на борту самолета без авторизации).";
                case 4152:
                    return "На карте нет списка транзакций (ПРО100).";
                case 4153:
                    return "Список транзакций на карте имеет неизвестный формат (ПРО100).";
                case 4154:
                    return "Невозможно распечатать список транзакций карты, потому что его можно считать только с чипа, а прочитана магнитная полоса (ПРО100).";
                case 4155:
                    return "Список транзакций пуст (ПРО100).";
                case 4160:
                    return "Неверный ответ от карты при считывании биометрических данных";
                case 4161:
                    return "На терминале нет файла с биометрическим сертификатом BSCP.CR";
                case 4162:
                case 4163:
                case 4164:
                    return "Ошибка расшифровки биометрического сертификата карты.Возможно, неверный файл BSCP.CR";
                case 4165:
                case 4166:
                case 4167:
                    return "Ошибка взаимной аутентификации биосканера и карты. Возможно, неверный файл BSCP.CR";
                case 4168:
                case 4169:
                    return "Ошибка расшифровки шаблонов пальцев, считанных с карты.";
                case 4171:
                    return "В ответе хоста на запрос enrollment’a нет биометрической криптограммы.";
                case 4202:
                    return "Сбой при удаленной загрузке: неверное смещение в данных.";
                case 4203:
                    return "Не указанный или неверный код активации при удаленной загрузке.";
                case 4208:
                    return "Ошибка удаленной загрузки: на сервере не активирован какой-либо шаблон для данного терминала.";
                case 4209:
                    return "Ошибка удаленной загрузки: на сервере проблемы с доступом к БД.";
                case 4211:
                    return "На терминале нет EMV-ключа с номером 62 (он нужен для удаленной загрузки)";
                case 4300:
                    return "Недостаточно параметров при запуске модуля sb_pilot. В командной строке указаны не все требуемые параметры.";
                case 4301:
                    return "Кассовая программа передала в UPOS недопустимый тип операции";
                case 4302:
                    return "Кассовая программа передала в UPOS недопустимый тип карты";
                case 4303:
                    return "Тип карты, переданный из кассовой программы, не значится в настройках UPOS. Возможно, на диске кассы имеется несколько каталогов с библиотекой UPOS. Банковский инженер настраивал один экземпляр, а кассовая программа обращается к другому, где никаких настроек (а значит, и типов карт) нет.";
                case 4305:
                    return "Ошибка инициализации библиотеки sb_kernel.dll. Кассовая программа ожидает библиотеку с более свежей версией.";
                case 4306:
                    return "Библиотека sb_kernel.dll не была инициализирована. Эта ошибка может разово возникать после обновления библиотеки через удаленную загрузку. Нужно просто повторить операцию.";
                case 4309:
                    return "Печатать нечего.";
                case 4310:
                    return "Кассовая программа передала в UPOS недопустимый трек2.";
                case 4313:
                    return "В кассовой программе значится один номер карты, а через UPOS считан другой.";
                case 4314:
                    return "Кассовая программа передала код операции «Оплата по международной карте», а вставлена была карта СБЕРКАРТ.";
                case 4332:
                    return "Сверка итогов не выполнена (причина неизвестна, но печатать в итоге нечего).";
                case 4333:
                    return "Распечатать контрольную ленту невозможно (причина неизвестна, но печатать в итоге нечего).";
                case 4334:
                    return "Карта не считана. Либо цикл ожидания карты прерван нажатием клавиши ESC, либо просто истек таймаут.";
                case 4335:
                    return "Сумма не введена при операции ввода слипа.";
                case 4336:
                    return "Из кассовой программы передан неверный код валюты.";
                case 4337:
                    return "Из кассовой программы передан неверный тип карты.";
                case 4338:
                    return "Вызвана операция по карте СБЕРКАРТ, но прочитать карту СБЕРКАРТ не удалось.";
                case 4339:
                    return "Вызвана недопустимая операция по карте СБЕРКАРТ.";
                case 4340:
                    return "Ошибка повторного считывания карты СБЕРКАРТ.";
                case 4341:
                    return "Вызвана операция по карте СБЕРКАРТ, но вставлена карта другого типа, либо не вставлена никакая.";
                case 4342:
                    return "Ошибка: невозможно запустить диалоговое окно UPOS (тред почему-то не создается).";

                // Fallback for every code not listed above, so this method never throws and always
                // returns text.
                default:
                    return "Неизвестная ошибка";
            }
        }
    }
}
