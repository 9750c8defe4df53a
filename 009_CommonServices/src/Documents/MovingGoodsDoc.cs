using CommonBase;
using CommonServices.Services;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Database;
using Prisanix.Services;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CommonServices.Documents
{
    /// <summary>
    /// Сервис вводимого перемещения товаров
    /// </summary>
    [Service(DocName)]
    public class MovingGoodsDoc : BaseService
    {
        /// <summary>
        /// Имя объекта.
        /// </summary>
        public const string DocName = "Перемещение товаров";

        /// <summary>
        /// Метод расширения вызывается при вводе документа на основании другого документа.
        /// Вызывается на клиенте и сервере и определен в сервисе базового объекта BaseService.
        /// В данном случае считывает "склад" источника ввода, заполняет строку комментария, 
        /// а также заполняет табличную часть.
        /// </summary>
        /// <param name="context">Контекст выполнения метода расширения; содержит параметр с типом и значением вызывающего объекта.</param>
        /// <exception cref="MetadataException">"Отсутствует объект в словаре объектов. ObjectName = '{objectName}'. Code = '{objectCode}'."</exception>
        [ServiceMethod, Param("EnterOn", Prisanix.Metadata.Fields.FieldTypeId.LinkToAnyDocument)]
        public void EnterOn(MethodContext context)
        {
            var bill = (DocumentObject)context["EnterOn"];
            DocumentObject dbo = context.DocObject;
            // When the source is an outgoing goods document its warehouse becomes the destination;
            // for any other source it becomes the sending warehouse.
            string keyPropName = bill.ObjectName == "Расход товаров" ? "Склад получатель" : "Склад";
            dbo[keyPropName] = bill["Склад"];
            dbo["Комментарий"] = "На основании: " + bill;
            DocumentTableIterator iter = bill.Tables[0].CreateIterator();
            while (iter.Read())
            {
                // Rows are copied one by one without merging, so duplicate goods in the source
                // stay as separate rows.
                AddRow((int)iter["Товар"], (decimal)iter["Количество"]);
            }
        }

        /// <summary>
        /// Метод расширения вызывается при изменении строки табличной части GoodTbl. Вызывается на клиенте и сервере и определен в сервисе базового объекта BaseService. 
        /// В данном случае оставлен стандартный код, добавлена переменная для записи необходимого количества знаков после десятичной точки.
        /// </summary>
        /// <param name="goodTbl">Товар строки табличной части.</param>
        /// <param name="scale">Точность значения.</param>
        [ServiceMethod]
        public void SetGoodScale(
            [ObjectName("Товары")] DictionaryObject goodTbl,
            out int scale)
        {
            scale = (int)goodTbl["Единица измерения"]["Точность"];
        }

        /// <summary>
        /// Метод расширения вызывается при добавлении строки в табличную часть GoodTbl . Вызывается на клиенте и сервере и определен в сервисе базового объекта BaseService. 
        /// В данном случае в качестве параметров возвращает  выбранный товар, а также вызывает метод расчета суммы по табличной части.
        /// </summary>
        /// <param name="goodTbl">Выбранный в диалоге товар.</param>
        /// <param name="qntTbl">Количество товара.</param>
        [ServiceMethod]
        public void TableInsert(
            int goodTbl,
            [Scale(3)]decimal qntTbl)
        {
            AddRow(goodTbl, qntTbl);
            // After adding the row, rows with the same good are merged and their quantities added,
            // so inserting an existing good raises its quantity instead of duplicating it.
            SumTable();
        }

        private void AddRow(int goodCode, decimal qnt)
        {
            var tbl = Context.DocObject.Tables[0];
            tbl.Add();
            tbl["Товар"] = goodCode;
            tbl["Количество"] = qnt;
        }

        /// <summary>
        /// Метод обработки документа - суммирует количество. 
        /// </summary>
        private void SumTable()
        {
            Context.DocObject.Tables[0].SumBy(new [] {"Товар"}, new [] {"Количество"});
        }
                
        /// <summary>
        /// Метод расширения для добавления остатков по документу. 
        /// </summary>
        /// <param name="context">Контекст выполнения метода.</param>
        [ServiceMethod]
        public void TableFillRests(MethodContext context)
        {
            // The rest query is restricted to the document's sending warehouse and its date, so
            // the table reflects stock as of the document moment.
            var restTemplate = CreateRestQuery("Остатки товаров").Select("Товар").Sum("Количество").WhereIn("Склад", new[] { (int)context.DocObject["Склад"] })
                .OnDate(context.DocObject.DocDateTime);
            // Only positive balances are kept; zero or negative rests are never added to the
            // table.
            var result = ExecuteQuery(restTemplate).AsEnumerable().Where(r => (decimal)r["Количество"] > 0)
                .ToDictionary(r => (int)r["Товар"], r => (decimal)r["Количество"]);
            AddGoods(result);
        }
        
        /// <summary>
        /// Метод расширения для добавления товара по буферу обмена. 
        /// </summary>
        /// <param name="context">Контекст выполнения метода.</param>
        [ServiceMethod, Param("ClipData", Prisanix.Metadata.Fields.FieldTypeId.LinksToDictionaries, ObjectName = "Товары")]
        public void TableAddFromClipboard(MethodContext context)
        {
            var codes = (IEnumerable<int>)context["ClipData"].GetValue();
            if (!codes.IsNullOrEmpty())
            {
                // Duplicate codes from the clipboard are dropped and every good is added with zero
                // quantity, leaving the amount to be entered by hand.
                var goodsQnts = codes.Distinct().ToDictionary(c => c, c => 0m);
                AddGoods(goodsQnts);
            }
        }
        
        /// <summary>
        /// Метод расширения для добавления товаров по Id сессии мобильного терминала.
        /// </summary>
        /// <param name="sessionId">Уникальный идентификатор сессии терминала.</param>
        [ServiceMethod]
        public void AddFromTerminal(string sessionId)
        {
            var result = AppContext.Services.GetService<IMobileTerminalService>().GetSetOfGoods(sessionId);
            if (result.Count > 0)
            {
                // ToDictionary throws if the terminal returns the same good twice.
                var goodsQnts = result.ToDictionary(g => g.Item1, g => g.Item2);
                AddGoods(goodsQnts);
            }
            else
                Context.Alert(GetLocalString("#Common/DataFromTerminalIsUnavailable"));
        }

        /// <summary>
        /// Метод расширения для добавления остатков по документу. 
        /// </summary>
        /// <param name="goodsQnts">Словарь по количеству товаров.</param>
        private void AddGoods(Dictionary<int, decimal> goodsQnts)
        {
            // Empty or null input is ignored so no merge is triggered on an unchanged table.
            if (goodsQnts.IsNullOrEmpty())
                return;
            var tbl = Context.DocObject.Tables[0];
            int tblCount = tbl.Count;
            foreach (var goodOstat in goodsQnts)
            {
                var good = AppContext.Repository.GetDictionaryItem("Товары", goodOstat.Key);
                // Missing, group and deleted goods are skipped silently rather than reported.
                if (good != null && !good.IsGroup && !good.IsDeleted)
                    AddRow(good.Code, goodOstat.Value);
            }
            // Rows are merged only if at least one row was actually added.
            if (tblCount != tbl.Count)
                SumTable();
        }

        
        /// <summary>
        /// Метод расширения. Проверяет точность количества по единице измерения товара и выводит предупреждение в консоль.
        /// </summary>
        /// <param name="currentTableField">Имя текущего поля табличной части.</param>
        [ServiceMethod]
        public void TableEndEdit(string currentTableField)
        {
            if (currentTableField == "Количество")
            {
                var tbl = Context.DocObject.Tables[0];
                string errorMessage = AppContext.Services.GetService<IGoodsDict>().CheckQntScale(
                    (DictionaryObject)tbl["Товар"], (decimal)tbl[currentTableField]);
                if (!string.IsNullOrEmpty(errorMessage))
                    Context.Console.Write($"Строка №{tbl.Number}: {errorMessage}");
            }
        }

        /// <summary>
        /// Возвращает цену товара.
        /// </summary>
        /// <param name="good">товар.</param>
        /// <returns>Цена товара.</returns>
        [ServiceMethod]
        public decimal PrintGetPrice(int good)
        {
            decimal price;
            var amount = PrintGetAmount(good, out price);
            return price;
        }

        /// <summary>
        /// Возвращает сумму и цену товара.
        /// </summary>
        /// <param name="good">Товар.</param>
        /// <param name="price">Цена товара.</param>
        /// <returns>Сумма.</returns>
        [ServiceMethod]
        public decimal PrintGetAmount(int good, out decimal price)
        {
            price = 0;
            decimal amount = 0;
            // Price and amount come from the register entries of this document, so both stay zero
            // until it is posted.
            if (Context.DocObject.Status != DocumentStatus.Registered)
                return amount;
            var query = new QueryCriteria("Остатки товаров")
                .Sum("Количество")
                .Sum("Сумма")
                .Where("[Документ] = @doc and [Действие] = @action", Context.DocObject.Code, RegisterAction.Income)
                .Where("[Товар] = @good", good);
            var result = ExecuteQuery(query);
            if (result.Read())
            {
                amount = (decimal)result["Сумма"];
                // Price is the average cost of the arrival, e.g. a sum of 300 over a quantity of 4
                // gives 75.
                price = amount / (decimal)result["Количество"];
            }
            return amount;
        }

        /// <summary>
        /// Возвращает строку кода сканированного товара.
        /// </summary>
        /// <param name="scanerData">Строка сканированных данных.</param>
        /// <param name="scaneredGoods">Список товаров.</param>
        /// <param name="goodTbl">Код товара.</param>
        [ServiceMethod]
        public void ScanerRead(string scanerData, out List<KDataRow> scaneredGoods, out int goodTbl)
        {
            scaneredGoods = null;
            goodTbl = 0;
            var barcodeSearch = BarcodeSearch.FindGoods(AppContext, scanerData, true);
            // A null search result leaves both outputs empty without an error.
            if (barcodeSearch == null)
                return;
            if (barcodeSearch.Error)
                Context.Cancel(barcodeSearch.ErrorReason);
            else if (barcodeSearch.Good != null)
                goodTbl = barcodeSearch.Good.Code;
            else
                scaneredGoods = barcodeSearch.Table;
        }

        /// <summary>
        /// Проверяет коды в списке товаров.
        /// </summary>
        /// <param name="scaneredGoods">Список товаров.</param>
        /// <param name="scaneredIndex">Индекс товара в списке.</param>
        /// <param name="goodTbl">Код товара.</param>
        [ServiceMethod]
        public void CheckScaneredGoods(List<KDataRow> scaneredGoods, int scaneredIndex, ref int goodTbl)
        {
            // A negative index means nothing was chosen from the list, so the good code is left as
            // passed in.
            if (scaneredGoods?.Count > 0 && scaneredIndex > -1)
                goodTbl = (int)scaneredGoods[scaneredIndex]["Code"];
        }

        /// <summary>
        /// Метод расширения вызывается при обработке события "ProcessDocument" и выполняется на стороне сервера. В данном случае вызван для события "ProcessDocument". В методе записываются значения в регистры "Остатки товаров".
        /// </summary>
        /// <param name="context">Контекст выполнения метода расширения; содержит объект "Документ", тип текущего события.</param>
        /// <exception cref="MetadataException">"Отсутствует объект в словаре объектов. ObjectName = '{objectName}'. Code = '{objectCode}'."</exception>
        [Event("ProcessDocument"), ServiceMethod]
        public void ProcessDocument(MethodContext context)
        {
            var pde = context.EventData as ProcessDocumentEventData;
            // The null-conditional check also filters out events that are not document processing
            // events.
            if (pde?.Document.ObjectName != DocName) // Если не "Перемещение товаров"
                return;
            var doc = pde.Document;
            if (doc.Status != DocumentStatus.Registered && pde.ToStatus == DocumentStatus.Registered)
            {
                var errorText = new StringBuilder();
                var warehouse = doc["Склад"];
                if (warehouse.IsNull())
                    errorText.AppendLine("Необходимо указать склад-отправитель.");
                var warehouseTo = doc["Склад получатель"];
                if (warehouseTo.IsNull())
                    errorText.AppendLine("Необходимо указать склад-получатель.");
                if (doc.Tables[0].Count == 0)
                    errorText.AppendLine(GetLocalString("#Common/NeedAddRowsToDoc"));                   

                var goodsList = new Dictionary<int, RowItem>();
                var iter = doc.Tables[0].CreateIterator();
                while (iter.Read())
                {
                    // Each good is keyed by its row position, so later errors can point back to
                    // the row that is short.
                    var item = new RowItem(iter.Position, (int)iter["Товар"], (decimal)iter["Количество"], 0);
                    string strError = $"Строка №{iter.Position + 1}: ";
                    // Goods of type 1 are rejected and skipped, so they never reach the write-off
                    // list.
                    if ((int)iter["Товар"]["Тип товара"] == 1)
                    {
                        errorText.AppendLine(strError + "Нельзя перемещать услуги.");
                        continue;
                    }
                    if (item.Qnt <= 0)
                        errorText.AppendLine(strError + "Необходимо указать количество.");                    
                    else
                    {                        
                        string errorMessage = AppContext.Services.GetService<IGoodsDict>().CheckQntScale(
                            (DictionaryObject)iter["Товар"], item.Qnt);
                        if (!string.IsNullOrEmpty(errorMessage))
                            context.Console.Write(strError + errorMessage);
                    }
                    // A good that appears in two rows is reported as an error; rows are
                    // expected to be merged beforehand.
                    if (goodsList.ContainsKey(item.Good))
                    {
                        errorText.AppendLine(strError + $"Товар уже указан в строке №{goodsList[item.Good].Row + 1}.");
                        continue;
                    }
                    goodsList.Add(item.Good, item); //В список товаров перемещения заносим сумму товара будет и 0
                }
                // All validation errors are collected and reported together before any register
                // entry is made.
                if (errorText.Length > 0)
                {
                    context.Cancel(errorText.ToString());
                    return;
                }
                // Списываем товар с склада
                var register = AppContext.Repository.CreateRegisterActions("Остатки товаров", doc);
                // Operation 7 is set once and stays for both the write-off and the arrival entries
                // written in the loop.
                register["Операция"] = 7;// Если "списание товаров"
                // The write-off helper returns the quantities and cost sums that can be taken from
                // the sending warehouse; goods left in goodsList afterwards are treated as short
                // below.
                var dataTable = OutcomeGoodsSvc.OutcomeGoods(goodsList, doc.DocDateTime, (int)warehouse, AppContext);
                foreach (KDataRow item in dataTable)
                {
                    register["Склад"] = warehouse;
                    register["Товар"] = (int)item["Товар"];
                    register["Количество"] = (decimal)item["Количество"];
                    register["Сумма"] = (decimal)item["Сумма"];
                    // Each row is first written as a decrement on the sending warehouse and then,
                    // with the same quantity and sum, as an increment on the receiving one, so the
                    // total stock value is unchanged.
                    register.AddAction(RegisterAction.Outcome);
                    // Приходуем товар на другой склад
                    register["Склад"] = warehouseTo;
                    register["Количество"] = (decimal)item["Количество"];
                    register["Сумма"] = (decimal)item["Сумма"];
                    register.AddAction(RegisterAction.Income);
                    // The document amount accumulates the cost of everything moved; it is reset to
                    // zero on unposting.
                    doc.Amount = doc.Amount + (decimal)item["Сумма"];
                }
                // Remaining entries are reported in table order with the quantity still missing,
                // and any such entry cancels the posting.
                foreach (var item in goodsList.Values.OrderBy(i => i.Row))
                {
                    iter.Position = item.Row;
                    errorText.AppendLine($"Строка №{item.Row + 1}: На складе недостаточно " +
                        $"{item.Qnt:F3} {iter["Товар"]["Единица измерения"]} " +
                        $"{iter["Товар"]} ({item.Good}).");
                }
                
                if (errorText.Length > 0)
                    context.Cancel(errorText.ToString());
            }
            else if (doc.Status == DocumentStatus.Registered && pde.ToStatus != DocumentStatus.Registered)
            {
                doc.Amount = 0;
            }
        }
    }
}
