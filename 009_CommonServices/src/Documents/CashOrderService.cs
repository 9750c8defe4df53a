using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Database;
using Prisanix.Services;
using System;
using System.Linq;

namespace CommonServices.Documents
{
    /// <summary>
    /// Класс содержит методы расширения, реализующие события на клиенте и сервере объектов типа "Расходные/Приходные кассовые ордера".
    /// </summary>
    /// <remarks>См. также <seealso cref="BaseService" /></remarks>
    [Service]
    public class CashOrderService : BaseService
    {
        /// <summary>
        /// The object names are compared against the posted document's ObjectName in
        /// ProcessDocument, so they must match the metadata names exactly or posting silently does
        /// nothing.
        /// </summary>
        private const string InDocName = "Приходный кассовый ордер";
        private const string OutDocName = "Расходный кассовый ордер";

        /// <summary>
        /// Метод расширения вызывается при вводе документа на основании другого документа <c>EnterOnBill</c>.
        /// Вызывается на клиенте и сервере и определен в сервисе базового объекта BaseService.
        /// В данном случае проверяется корректность выполнения операции ввода на основании документа-основания, 
        /// а также заполняется строка комментария к документу.
        /// </summary>
        /// <param name="context">Контекст выполнения метода расширения; содержит параметр с типом, значением и именем вызывающего объекта.</param>
        /// <exception cref="MetadataException">"Отсутствует объект в словаре объектов. ObjectName = '{objectName}'. Code = '{objectCode}'."</exception>
        [ServiceMethod, Param("EnterOn", Prisanix.Metadata.Fields.FieldTypeId.LinkToAnyDocument)]
        public void EnterOnIncome(MethodContext context)
        {
            var bill = (DocumentObject)context["EnterOn"];
            // Only operation codes 3 and 5 are accepted as a source; any other value alerts and
            // cancels the enter-on, leaving the new order unfilled.
            if ((int)bill["Операция"] != 3 && ((int)bill["Операция"] != 5)) // Если не "Возврат поставщику" и не "Продажа оптом"
            {
                context.Alert("Приходный кассовый ордер вводится на основании Возврата поставщику или Продажи оптом.");
                context.Cancel("");
                return;
            }
            var dbo = context.DocObject;
            // Amount and counterparty are copied before the comment so the order pays the full
            // invoice total by default.
            dbo.Amount = bill.Amount;
            dbo["Контрагент"] = bill["Контрагент"];
            dbo["Комментарий"] = string.Format("Оплата по накладной № {0} от {1:d} г.", bill.Number, bill.DocDateTime);
        }

        /// <summary>
        /// Метод расширения вызывается при вводе документа на основании другого документа <c>EnterOnBill</c>.
        /// Вызывается на клиенте и сервере и определен в сервисе базового объекта BaseService.
        /// В данном случае проверяется корректность выполнения операции ввода на основании документа-основания, 
        /// а также заполняется строка комментария к документу.
        /// </summary>
        /// <param name="context">Контекст выполнения метода расширения; содержит параметр с типом, значением и именем вызывающего объекта.</param>
        /// <exception cref="MetadataException">"Отсутствует объект в словаре объектов. ObjectName = '{objectName}'. Code = '{objectCode}'."</exception>
        [ServiceMethod, Param("EnterOn", Prisanix.Metadata.Fields.FieldTypeId.LinkToAnyDocument)]
        public void EnterOnOutcome(MethodContext context)
        {
            var bill = (DocumentObject)context["EnterOn"];
            // Operation 1 and 10 are the only accepted sources; the flag is reused below to pick
            // which number and date go into the comment.
            bool isBuy = ((int)bill["Операция"]) == 1;
            bool isReturn = ((int)bill["Операция"]) == 10;
            if (!isBuy && !isReturn) // Если не "Приход товара" и не "Возврат от покупателя"
            {
                context.Alert("Расходный кассовый ордер вводится на основании Закупки или Возврата от покупателя.");
                context.Cancel("");
                return;
            }
            var dbo = context.DocObject;
            dbo.Amount = bill.Amount;
            dbo["Контрагент"] = bill["Контрагент"];
            // For a purchase the supplier's incoming number and date are quoted, because the
            // payment refers to the supplier's paperwork; for a return the document's own number
            // and date are used.
            dbo["Комментарий"] = isBuy ? string.Format("Оплата по накладной № {0} от {1:d} г.", bill["Входящий номер"], (DateTime)bill["Входящая дата"]) : string.Format("Выплата по возврату от покупателя № {0} от {1:d} г.", bill.Number, bill.DocDateTime);
        }

        /// <summary>
        /// Метод расширения вызывается при вводе документа на основании другого документа <c>EnterOnZReport</c>.
        /// Вызывается на клиенте и сервере и определен в сервисе базового объекта BaseService.
        /// В данном случае проверяется корректность выполнения операции ввода на основании документа-основания, 
        /// а также заполняется строка комментария к документу.
        /// </summary>
        /// <param name="context">Контекст выполнения метода расширения; содержит параметр с типом, значением и именем вызывающего объекта.</param>
        [ServiceMethod, Param("EnterOn", Prisanix.Metadata.Fields.FieldTypeId.LinkToAnyDocument)]
        public void EnterOnZreport(MethodContext context)
        {
            var bill = (DocumentObject)context["EnterOn"];
            var dbo = context.DocObject;
            // Zero is the payment type code treated as cash; only rows with this code are summed.
            int paymentCash = 0; // Если "нал"
            // Sums the second table of the source document over cash rows only, e.g. rows of 100
            // cash, 50 card and 30 cash give an amount of 130.
            dbo.Amount = bill.Tables[1].CreateIterator().AsEnumerable().Where(t => (int)t["Тип оплаты"] == paymentCash).Sum(s => (decimal)s["Сумма"]);
            // With no cash rows the enter-on is cancelled, but the comment below is still assigned
            // before returning.
            if (dbo.Amount == 0) { context.Alert($"Нет наличных платежей в документе {bill}."); context.Cancel(""); }
            dbo["Комментарий"] = String.Format("Сумма наличных по документу {0} от {1:d} г.", bill["Номер"], (DateTime)bill["Дата"]);
        }

        /// <summary>
        /// Метод расширения вызывается при обработке события "ProcessDocument" и выполняется на стороне сервера. 
        /// В данном случае  он вызван для соответствующих событий объектов "Приходный кассовый ордер" и "Расходный кассовый ордер". 
        /// В методе записываются значения в регистры "Касса" и "Взаиморасчеты".
        /// </summary>
        /// <param name="context">Контекст выполнения метода расширения; содержит объект "Документ", тип текущего события.</param>
        /// <exception cref="MetadataException">"Отсутствует объект в словаре объектов. ObjectName = '{objectName}'. Code = '{objectCode}'."</exception>
        [Event("ProcessDocument"), ServiceMethod]
        public void ProcessDocument(MethodContext context)
        {
            var pde = context.EventData as ProcessDocumentEventData;
            if (pde ==  null)
                return;
            var doc = pde.Document;
            if (doc.ObjectName != InDocName && doc.ObjectName != OutDocName) // Если не "Приходный кассовый ордер" и не "Расходный кассовый ордер"
                return;
            // Registers are written only on the transition into the posted state; reposting an
            // already posted document or unposting writes nothing here.
            if (doc.Status != DocumentStatus.Registered && pde.ToStatus == DocumentStatus.Registered)
            {
                // Zero or negative amounts are rejected before any register entry is created, so a
                // cancelled posting leaves no partial cash movement.
                if (doc.Amount <= 0)
                {
                    context.Cancel("Необходимо указать сумму.");
                    return;
                }
                bool docIsIn = doc.ObjectName == InDocName;
                var register = AppContext.Repository.CreateRegisterActions("Касса", doc);
                register["Сумма"] = doc.Amount;
                register["Контрагент"] = doc["Контрагент"];
                register["Статья денег"] = doc["Статья денег"];
                // A receipt order increments the cash register and a payment order decrements it,
                // with the same amount in both cases.
                register.AddAction(docIsIn ? RegisterAction.Income : RegisterAction.Outcome);
                // The settlement entry is written only when a counterparty is set; a cash movement
                // without one affects the cash register alone.
                if (!doc["Контрагент"].IsNull())
                {
                    register = AppContext.Repository.CreateRegisterActions("Взаиморасчеты", doc);
                    register["Контрагент"] = doc["Контрагент"];
                    register["Долг фирмы"] = doc.Amount;
                    // The settlement operation code follows the direction: 12 for an incoming
                    // order, 13 for an outgoing one.
                    register["Операция"] = docIsIn ? 12 : 13; // "Оплата наличными поставщику" или "Оплата наличными покупателем"
                    register.AddAction(docIsIn ? RegisterAction.Income : RegisterAction.Outcome);
                }
            }
            return;
        }
    }
}
