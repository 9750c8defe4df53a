/*
 * Server-side handlers for the outgoing goods document. They fill its first table, price its rows,
 * keep each row's Количество, Цена and Сумма consistent, apply discounts, print, read barcodes and
 * post the document to registers. Rows enter through AddGoods or TableInsert. Both go through
 * AddRow and then SumTable, which merges rows of the same good. Most methods work on the current
 * document from Context.DocObject and its Tables[0]. ProcessDocument runs on registration: it
 * validates the document, writes stock movements with cost from OutcomeGoodsSvc.OutcomeGoods, and
 * then writes either a settlements or a cash movement.
 */
using CellReport;
using CommonBase;
using Prisanix;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommonServices.Services;
using Prisanix.Metadata.Fields;

namespace CommonServices.Documents
{

	/// <summary>
	/// ProcessDocument compares the event's document name with DocName and ignores every other
	/// document type.
	/// </summary>
	[Service("Расход товаров")]
	public class OutcomeGoodsDoc: BaseService
	{
		public const string DocName = "Расход товаров";

		[ServiceMethod]
		public void CreateObject(MethodContext context)
		{
			//Выбираем тип цен по умолчанию
			int priceTypeCode = AppContext.Services.GetService<IPricesTypesDict>().GetDefaultObject();
			// The default price type is written only for a positive code; otherwise the field
			// keeps its value.
			if (priceTypeCode > 0) context.DocObject["Тип цен"] = priceTypeCode;
		}

		[ServiceMethod]
		public void OperationChanged(out bool isReturn, out bool isRetail, out bool isWholesale, out bool isSale, out bool isWriteOff)
		{
			// isSale repeats the IsSale check: it is true for retail and wholesale only.
			DocumentObject doc = (DocumentObject)Context.DocObject;
			
			isReturn = doc["Операция"] == (int)Operations.ReturnOutwards;
			isRetail = IsRetailing(doc);
			isWholesale = doc["Операция"] == (int)Operations.Wholesale;
			isSale = isRetail || isWholesale;
			isWriteOff = IsWriteOff(doc);
		}

		[ServiceMethod]
		[Param("EnterOn", FieldTypeId.LinkToAnyDocument)]
		public void EnterOn(MethodContext context)
		{
			// The EnterOn parameter holds the source document, and context.DocObject is the new
			// document being filled from it.
			DocumentObject doc = (DocumentObject)context["EnterOn"];
			DocumentObject newDoc = context.DocObject;

			//Выбираем тип цен по умолчанию
			int priceTypeCode = AppContext.Services.GetService<IPricesTypesDict>().GetDefaultObject();
			if (priceTypeCode > 0) newDoc["Тип цен"] = priceTypeCode;

			if (doc.MetaData.Fields.Any(f => f.LikeIs("Склад"))) newDoc["Склад"] = doc["Склад"];
			// When the source has both store fields, Склад получатель wins because it is assigned
			// last.
			if (doc.MetaData.Fields.Any(f => f.LikeIs("Склад получатель"))) newDoc["Склад"] = doc["Склад получатель"];
			// The operation is always set to Retail, whatever the source document's operation was.
			newDoc["Операция"] = (int)Operations.Retail;
			newDoc["Комментарий"] = ("На основании: " + doc);

			// Quantities of the same good listed in several rows of the source table are summed.
			Dictionary<int, decimal> goodsQnts = doc.Tables[0].CreateIterator().AsEnumerable().Select(t => (Good: (int)t["Товар"], Qnt: (decimal)t["Количество"])).GroupBy(p => p.Good).ToDictionary(g => g.Key, g => g.Sum(p => p.Qnt));
			// Price type and store are set before this call, so they are already in the document
			// passed to the price lookup. Example: two source rows of good 5 with quantities 2 and
			// 3 arrive here as {5: 5}.
			AddGoods(goodsQnts);

			CommonMethods.CalcTotalAmount(newDoc, "Сумма");
		}

		[ServiceMethod]
		public void LoadObject(out bool streamingScanEnabled)
		{
			streamingScanEnabled = true;
		}

		[ServiceMethod]
		public void ContractorChanged(bool isSale)
		{
			// The buyer's price type matters only for sale operations.
			if (!isSale) return;

			var doc = (DocumentObject)Context.DocObject;
			var contr = (DictionaryObject)doc["Контрагент"];
			// The price type is switched only when the contractor has a discount record with a
			// price type that differs from the current one. Row prices are not recalculated here.
			if (contr != null && !contr["Скидка"].IsNull() && !contr["Скидка"]["Тип цен"].IsNull() && !((int)doc["Тип цен"] == (int)contr["Скидка"]["Тип цен"])) {
				Context.Console.Write(GetLocalString("#Documents/GoodsOutcome/PriceTypeChangedToBuyerSpecific"));
				doc["Тип цен"] = contr["Скидка"]["Тип цен"];
			}
		}

		[ServiceMethod]
		public void PricesTypeChanged(bool isSale)
		{
			DocumentObject doc = (DocumentObject)Context.DocObject;
			var goods = doc.Tables[0].GetValues("Товар");
			if (goods.Any()) {
				var pricesTab = GetGoodsPrices(goods);
				var iter = doc.Tables[0].CreateIterator();
				while (iter.Read()) {
					// A good with no price keeps price 0, so that row's Цена is reset to 0 and its
					// Сумма becomes 0.
					pricesTab.TryGetValue((int)iter["Товар"], out decimal price);
					iter["Цена"] = price;
					TableValueChanged(iter, "Цена");
				}
				CommonMethods.CalcTotalAmount(Context.DocObject, "Сумма");
				Context.Console.Write(GetLocalString("#Documents/GoodsOutcome/SalePricesChangedToPriceTypeSpecific"));
			}
		}

		[ServiceMethod]
		[Param("ТоварТаб", FieldTypeId.LinkToDictionary, ObjectName = "Товары")]
		[Param("Scale", FieldTypeId.Int32, IsResult = true)]
		public void SetGoodScale(MethodContext context)
		{
			// Scale receives the precision of the good's unit of measure.
			context["Scale"] = context["ТоварТаб"]["Единица измерения"]["Точность"];
		}

		[ServiceMethod]
		[Param("ТоварТаб", FieldTypeId.LinkToDictionary, ObjectName = "Товары")]
		[Param("КолвоТаб", FieldTypeId.Decimal, Scale = 3)]
		public void TableInsert(MethodContext context)
		{
			int good = (int)context["ТоварТаб"];
			decimal price = GetPrice(good);
			AddRow(good, (decimal)context["КолвоТаб"], price);

			// The new row may repeat a good already in the table, and SumTable merges the two.
			SumTable();
		}

		private void AddRow(int good, decimal qnt, decimal price)
		{
			DocumentTableObject tab = Context.DocObject.Tables[0];
			// Assignments after Add go to the newly added row.
			tab.Add();
			tab["Товар"] = good;
			tab["Количество"] = qnt;
			tab["Цена"] = price;
			TableValueChanged(tab, "Цена"); //пересчитываем сумму
						
		}

		private void SumTable()
		{
			DocumentTableObject tab = Context.DocObject.Tables[0];
			// Rows are keyed by Товар, with Количество and Сумма summed. For each returned row
			// index the price is re-derived from the amount. Example: 5 units totalling 56 give a
			// Цена of 11.2.
			var rows = tab.SumBy(new string[] { "Товар" }, new string[] { "Количество", "Сумма" });
			foreach (var i in rows) {
				tab.SelectedIndex = i;
				TableValueChanged(tab, "Сумма");
			}
		}

		[ServiceMethod]
		public void TableFillRests(MethodContext context)
		{
			// Stock quantities are summed per good for the document's store as of the document
			// date.
			RestQueryTemplate restQuery = (RestQueryTemplate)
				CreateRestQuery("Остатки товаров").
					Select("Товар").
					Sum("Количество").
					WhereIn("Склад", new int[] { (int)context.DocObject["Склад"] }).
					OnDate(context.DocObject.DocDateTime);
			// Only goods with positive stock are added, each with its whole stock as the quantity.
			var goodsQnts = ExecuteQuery(restQuery).AsEnumerable().
					Where(r => (decimal)r["Количество"] > 0).
					ToDictionary(r => (int)r["Товар"], r=> (decimal)r["Количество"]);

			AddGoods(goodsQnts);
		}

		[ServiceMethod]
		[Param("ClipData", FieldTypeId.LinksToDictionaries, ObjectName = "Товары")]
		public void TableAddFromClipboard(MethodContext context)
		{
			var goods = (IEnumerable<int>)context["ClipData"].GetValue();
			if (!CommonMethods.IsNullOrEmpty(goods)) {
				// Distinct is needed because ToDictionary rejects duplicate keys. The zero
				// quantities make TableValueChanged skip the amount calculation.
				AddGoods(goods.Distinct().ToDictionary(c => c, c => decimal.Zero));
			}
		}

		//Штрихкоды, сгенерированные в мобильном терминале
		[ServiceMethod]
		public void AddFromTerminal(string sessionId)
		{
			// Each returned pair is a good code and a quantity. An empty set only raises an alert.
			var goods = AppContext.Services.GetService<IMobileTerminalService>().GetSetOfGoods(sessionId);
			if (goods.Count == 0) Context.Alert(GetLocalString("#Common/DataFromTerminalIsUnavailable"));
			else AddGoods(goods.ToDictionary(g => g.Item1, g => g.Item2));
		}

		private void AddGoods(Dictionary<int, decimal> goodsQnts)
		{
			// Null or empty input adds nothing.
			if (goodsQnts.IsNullOrEmpty()) return;

			// All prices are fetched in one call before any row is added.
			Dictionary<int, decimal> goodsPrices = GetGoodsPrices(goodsQnts.Keys);

			var tab = Context.DocObject.Tables[0];
			int tabCount = tab.Count;
			foreach (var gq in goodsQnts) {
				DictionaryObject good = AppContext.Repository.GetDictionaryItem("Товары", gq.Key);
				// Goods that are not found, are groups, or are marked deleted are skipped.
				if (good != null && !good.IsGroup && !good.IsDeleted) {
					// A good missing from the price result gets price 0.
					goodsPrices.TryGetValue(good.Code, out decimal price);
					AddRow(good.Code, gq.Value, price);
				}
			}

			// SumTable runs only when at least one row was actually added.
			if (tabCount != tab.Count) SumTable();
		}

		private decimal GetPrice(int good)
		{
			// When no price comes back, FirstOrDefault yields the default pair, so the price is 0.
			return GetGoodsPrices(new int[] { good }).AsEnumerable().FirstOrDefault().Value;
		}

		private Dictionary<int, decimal> GetGoodsPrices(IEnumerable<int> goods)
		{
			var list = AppContext.Services.GetService<IOutcomeGoodsDocPrices>().GetPrices(Context.DocObject, goods);
			// The result maps a good code to its price for the current document.
			return list.ToDictionary(i => i.Item1, i => i.Item2);
		}

		[ServiceMethod]
		public void TableEndEdit(string currentTableField)
		{
			var tab = Context.DocObject.Tables[0];
			// The selected row is recalculated first. A quantity edit is then also checked against
			// the unit precision, with the 1-based row number prefixed to any message.
			TableValueChanged(tab, currentTableField);
			if (currentTableField == "Количество") {
				var msg = AppContext.Services.GetService<IGoodsDict>().CheckQntScale((DictionaryObject)tab["Товар"], (decimal)tab[currentTableField]);
				if (!string.IsNullOrEmpty(msg)) Context.Console.Write(string.Format(GetLocalString("#Common/RowNumPrefix"), tab.Number) + msg);
			}
		}

		private static void TableValueChanged(PropertyObject table, string field)
		{
			decimal qnt = (decimal)table["Количество"];
			// Rows with zero or negative quantity are left untouched, which also avoids dividing
			// by zero below.
			if (qnt <= 0) return; 

			switch (field) {
				case "Количество":
				case "Цена":
					// A quantity or price edit recomputes Сумма = Количество × Цена. The price is
					// then re-derived from that Сумма.
					table["Сумма"] = qnt * (decimal)table["Цена"];
					break;
				case "Сумма":
					break;
				default:
					// Other fields do not affect the row's amounts.
					return;
			}

			// For a Сумма edit only the price changes. Example: quantity 3 and Сумма 10 give a
			// Цена of 10/3.
			table["Цена"] = (decimal)table["Сумма"] / qnt;
		}

		[ServiceMethod]
		public void CalcTotalAmount(MethodContext context)
		{
			CommonMethods.CalcTotalAmount(context.DocObject, "Сумма");
		}

		[ServiceMethod]
		public void ApplyDiscount(decimal discount)
		{
			DocumentObject doc = (DocumentObject)Context.DocObject;
			// A discount of 10 gives a ratio of 0.9, so a price of 50 becomes 45.
			decimal retio = 1 - discount / 100M;
			DocumentTableIterator iter = doc.Tables[0].CreateIterator();
			while (iter.Read()) {
				iter["Цена"] = (decimal)iter["Цена"] * retio;
				TableValueChanged(iter, "Цена");
			}
			decimal docAmount = doc.Amount;
			CommonMethods.CalcTotalAmount(doc, "Сумма");
			// The total is read before recalculation, so Скидка grows by the drop in the total.
			// Example: 200 falling to 180 adds 20.
			doc["Скидка"] = (decimal)doc["Скидка"] + (docAmount - doc.Amount);
		}

		[ServiceMethod]
		public void ApplySumDiscount(decimal discountSum)
		{
			DocumentObject doc = (DocumentObject)Context.DocObject;
			decimal sum = discountSum; //Подлежит распределению по строкам
			decimal docAmount = doc.Amount;
			// The ratio is the share of the total to remove. It is 0 when the total is not
			// positive.
			decimal ratio = (docAmount > 0) ? (sum / docAmount) : 0;
			// The second pass spreads whatever remains after rounding and the 0.01 price floor
			// over the rows again.
			int step = 2;
			while (step > 0) {
				DocumentTableIterator iter = doc.Tables[0].CreateIterator();
				while (iter.Read()) {
					if (sum > 0) {
						// The price drops by its rounded share but never below 0.01.
						decimal price = Math.Max(0.01M, (decimal)iter["Цена"] - Decimal.Round((decimal)iter["Цена"] * ratio, 2, MidpointRounding.AwayFromZero));
						decimal newTableAmount = price * (decimal)iter["Количество"];
						decimal discountApplied = (decimal)iter["Сумма"] - newTableAmount;
						// The price rises in cent steps until this row's discount no longer
						// exceeds what is left. Example: a sum of 10 on a total of 300 turns a row
						// of 3 × 100 into 3 × 96.67 = 290.01, applying 9.99 and leaving 0.01.
						while (sum - discountApplied < 0) {
							price += 0.01M;
							newTableAmount = price * (decimal)iter["Количество"];
							discountApplied = (decimal)iter["Сумма"] - newTableAmount;
						}
						iter["Цена"] = price;
						iter["Сумма"] = newTableAmount;
						sum -= discountApplied;
					}
				}
				step--;
			}
			decimal newAmount = doc.Amount;
			CommonMethods.CalcTotalAmount(doc, "Сумма");
			// newAmount holds the total before recalculation, and the difference is added to
			// Скидка.
			doc["Скидка"] = (decimal)doc["Скидка"] + (newAmount - doc.Amount);
		}

		//Печать
		[ServiceMethod]
		public void Print(string reportName, bool onlyServices)
		{
			DocumentObject doc = (DocumentObject)Context.DocObject;
			// Write-off documents print register cost amounts instead of the row prices.
			Dictionary<int, decimal> amounts = IsWriteOff(doc) ? GetGoodsAmounts(doc, AppContext) : null;

			// An empty report name falls back to the default template.
			ReportDocument report = CreateReport(string.IsNullOrEmpty(reportName) ? "НакладнаяРасход.tcr" : reportName);
			report.AddSection("Header");
			report.SetSectionObject(doc);

			report.AddSection("TableHeader");
			// With onlyServices set, only rows whose good has Тип товара 1 are printed.
			foreach (var tabItem in doc.Tables[0].CreateIterator().AsEnumerable().Where(t => !onlyServices || t["Товар"]["Тип товара"] == 1)) {
				int good = (int)tabItem["Товар"];
				decimal qnt = (decimal)tabItem["Количество"];

				report.AddSection("TableRow");
				report.SetSectionObject(tabItem);

				if (amounts != null) {
					amounts.TryGetValue(good, out decimal amount);
					// Rows with a positive quantity get their printed price derived as cost ÷
					// quantity. A good with no cost entry prints 0.
					if (qnt > 0) {
						report.SetParameter("Цена", amount / qnt);
						report.SetParameter("Сумма", amount);
					}
				}
			}

			report.AddSection("Footer");
			report.SetSectionObject(doc);
		}

		public static Dictionary<int, decimal> GetGoodsAmounts(DocumentObject doc, KAppContext appContext)
		{
			// Only registered documents are queried; any other status returns an empty map.
			if (doc.Status != DocumentStatus.Registered) return new Dictionary<int, decimal>();
			else {
				QueryCriteria q = new QueryCriteria("Остатки товаров").
				Select("Товар").
				Sum("Сумма").
				Where("[Документ] = @doc", doc.Code).
				GroupBy("Товар").
				OrderBy("Товар");

				var vals = appContext.Repository.ExecuteQuery(q).AsEnumerable();
				// Each good's summed Сумма from this document's movements is returned with its
				// sign inverted.
				return vals.ToDictionary(r => (int)r["Товар"], r => -((decimal)r["Сумма"]));
			}
		}

		//Чтение из сканера штриход
		[ServiceMethod]
		[Param("ScanerData", FieldTypeId.String)]
		[Param("ScaneredGoods", FieldTypeId.Unknown, IsResult = true)]
		[Param("ТоварТаб", FieldTypeId.LinkToDictionary, ObjectName = "Товары", IsResult = true)]
		[Param("КолвоТаб", FieldTypeId.Decimal, IsResult = true)]
		public void ScanerRead(MethodContext context)
		{
			// All outputs are reset first so that values from a previous scan do not remain. The
			// quantity defaults to 1.
			context["ScaneredGoods"].SetValue(null);
			context["ТоварТаб"].SetValue(null);
			context["КолвоТаб"].SetValue(1);

			string barCode = (string)context["ScanerData"];
			if (string.IsNullOrEmpty(barCode)) return;

			BarcodeSearch search = BarcodeSearch.FindGoods(AppContext, barCode, true);

			// A single match fills the good, using the quantity from the barcode when it is
			// positive and 1 otherwise.
			if (search?.Good != null) {
				context["ТоварТаб"] = search.Good.Code;
				context["КолвоТаб"] = (search.Qnt > 0) ? search.Qnt : 1;
			}
			else if (search?.Table != null) {
				// Several matches are returned as a Code/Name/Unit table for the client to choose
				// from. No match cancels with a message.
				context["ScaneredGoods"].SetValue(KDataTable.FromRows(search.Table,
						("Code", typeof(int)),
						("Name", typeof(string)),
						("Unit", typeof(string))
				));
			}
			else context.Cancel(string.Format(GetLocalString("#Common/GoodWithBarCodeNotFound"), barCode));
		}

		[ServiceMethod]
		[Param("ScaneredGoods", FieldTypeId.Unknown)]
		[Param("ScaneredIndex", FieldTypeId.Int32)]
		[Param("ТоварТаб", FieldTypeId.LinkToDictionary, ObjectName = "Товары", IsResult = true)]
		public void CheckScaneredGoods(MethodContext context)
		{
			KDataTable scaneredGoods = context["ScaneredGoods"].GetValue() as KDataTable;
			if (scaneredGoods != null && scaneredGoods.Rows.Count > 0) {
				int scaneredIndex = (int)context["ScaneredIndex"];
				// An index of -1 means no candidate was chosen, and the good is left unset.
				if (scaneredIndex > -1) context["ТоварТаб"] = (int)scaneredGoods.Rows[scaneredIndex]["Code"];
			}
		}

		private static bool IsWriteOff(DocumentObject doc)
		{
			return doc["Операция"] == (int)Operations.WriteOff;
		}

		private static bool IsSale(DocumentObject doc)
		{
			int o = (int)doc["Операция"];
			return o == (int)Operations.Retail || o == (int)Operations.Wholesale;
		}

		private static bool IsRetailing(DocumentObject doc)
		{
			return doc["Операция"] == (int)Operations.Retail;
		}

		private static bool NeedContractor(DocumentObject doc)
		{
			int o = (int)doc["Операция"];
			// Operation codes 3 and 5 require a contractor and produce the settlements movement
			// during processing.
			return o == 3 || o == 5;
		}


		/// <summary>
		/// Обработка события "ProcessDocument" для документа "Расход товаров"
		/// </summary>
		[Event("ProcessDocument")]
		[ServiceMethod]
		public void ProcessDocument(MethodContext context)
		{
			ProcessDocumentEventData evtData = context.EventData as ProcessDocumentEventData;
			// Handlers for every document receive this event, so other document types are skipped.
			if (evtData?.Document.ObjectName != DocName) return;

			DocumentObject doc = evtData.Document;

			//Выполняется учетный процесс только при выведении документа из черновика
			if (doc.Status != DocumentStatus.Registered && evtData.ToStatus == DocumentStatus.Registered) {
				StringBuilder errSb = new StringBuilder();

				//Получили поля из документа и выполнили необходимые проверки
				Property store = doc["Склад"];
				if (store.IsNull()) errSb.AppendLine(GetLocalString("#Common/NeedSelectStore"));

				Property contr = doc["Контрагент"]; 

				if (NeedContractor(doc) && contr.IsNull()) {
					errSb.AppendLine(GetLocalString("#Common/NeedSelectBuyer"));
				}
				else if (!NeedContractor(doc) && !IsRetailing(doc) && !contr.IsNull()) contr.SetValue(null);

				Dictionary<int, RowItem> goodsQnts = new Dictionary<int, RowItem>();
				DocumentTableIterator iter = doc.Tables[0].CreateIterator();
				if (iter.Count == 0) errSb.AppendLine(GetLocalString("#Common/NeedAddRowsToDoc"));

				bool isSale = IsSale(doc);
				bool writeOff = IsWriteOff(doc);
				// A write-off's total is rebuilt below from the cost of the goods taken out.
				if (writeOff) doc.Amount = 0;

				RegisterObject op = AppContext.Repository.CreateRegisterActions("Остатки товаров", doc);
				op["Склад"] = store;
				if (NeedContractor(doc) || IsRetailing(doc)) op["Контрагент"] = contr;
				op["Операция"] = doc["Операция"];

				StringBuilder warningSb = new StringBuilder();
				while (iter.Read()) {
					if (writeOff) {
						// Write-off rows carry no price or amount; their cost comes from stock.
						iter["Цена"] = 0;
						iter["Сумма"] = 0;
					}

					RowItem rowGoodQnt = new RowItem(iter.Position, (int)iter["Товар"], (decimal)iter["Количество"], (decimal)iter["Сумма"]);

					// Positions are zero-based, so 1 is added for messages.
					string stOffset = string.Format(GetLocalString("#Common/RowNumPrefix"), iter.Position + 1);
					if (rowGoodQnt.Qnt <= 0) errSb.AppendLine(stOffset + GetLocalString("#Common/NeedEnterQuantity"));
					else {
						string msg = AppContext.Services.GetService<IGoodsDict>().CheckQntScale((DictionaryObject)iter["Товар"], rowGoodQnt.Qnt);
						if (!string.IsNullOrEmpty(msg)) context.Console.Write(stOffset + msg);
					}
					// A missing amount only produces a warning; it does not block registration.
					if (!writeOff && rowGoodQnt.Amount <= 0) warningSb.AppendLine(stOffset + GetLocalString("#Documents/GoodsOutcome/MaybeNeedEnterSum"));

					// Goods with Тип товара 1 bypass the stock calculation. For sales they get a
					// paired Income action with Операция 0 and an Outcome action carrying the sale
					// amount. For any other operation they are an error.
					if (iter["Товар"]["Тип товара"] == 1) {
						if (isSale) {
							//Получим информацию о себестоимости с учетом будущих поступлений товара
							op["Товар"] = rowGoodQnt.Good;
							op["Количество"] = rowGoodQnt.Qnt;
							op["Сумма продажи"] = 0;
							op["Операция"] = 0; //Получить себестоимость

							op.AddAction(RegisterAction.Income);
							//Дополняем инфу о выручке
							op["Количество"] = rowGoodQnt.Qnt;
							op["Сумма продажи"] = rowGoodQnt.Amount;
							op["Операция"] = doc["Операция"];

							op.AddAction(RegisterAction.Outcome);

						}
						else {
							errSb.AppendLine(stOffset + GetLocalString("#Documents/GoodsOutcome/CannotWriteOffServices"));
						}
					}
					else if (goodsQnts.TryGetValue(rowGoodQnt.Good, out RowItem prevItem)) goodsQnts[rowGoodQnt.Good] = new RowItem(prevItem.Row, prevItem.Good, prevItem.Qnt + rowGoodQnt.Qnt, prevItem.Amount + rowGoodQnt.Amount);
					else goodsQnts.Add(rowGoodQnt.Good, rowGoodQnt);
				}
				if (warningSb.Length > 0) {
					warningSb.Insert(0, doc + Environment.NewLine);
					context.Console.Write(warningSb);
				}

				// Any validation error cancels before stock is consumed.
				if (errSb.Length > 0) {
					context.Cancel(errSb.ToString());
					return;
				}
				else {

					//Себестоимость вместе с остатками
					var outItems = OutcomeGoodsSvc.OutcomeGoods(goodsQnts, doc.DocDateTime, (int)store, AppContext);

					// Each returned row becomes an outcome movement with cost Сумма and Сумма
					// продажи. For a write-off, the costs add up to the document total.
					foreach (var outRow in outItems) {
						op["Товар"] = (int)outRow["Товар"];
						op["Количество"] = (decimal)outRow["Количество"];
						op["Сумма"] = (decimal)outRow["Сумма"];
						op["Сумма продажи"] = (decimal)outRow["Сумма продажи"];

						op.AddAction(RegisterAction.Outcome);

						if (writeOff) doc.Amount += (decimal)outRow["Сумма"];
					}

					//Есть отсутствующие
					foreach (RowItem insItem in goodsQnts.Values.OrderBy(i=> i.Row)) {
						iter.Position = insItem.Row;

						string stOffset2 = string.Format(GetLocalString("#Common/RowNumPrefix"), iter.Position + 1);
						string stMsg = string.Format(GetLocalString("#Common/InStoreNotRest"), insItem.Qnt, iter["Товар"]["Единица измерения"], iter["Товар"], insItem.Good);
						errSb.AppendLine(stOffset2 + stMsg);
					}

					if (errSb.Length > 0) context.Cancel(errSb.ToString());

					//Взаиморасчеты
					if (NeedContractor(doc)) {
						// The settlements movement records the full document amount against the
						// contractor.
						RegisterObject mutReg = AppContext.Repository.CreateRegisterActions("Взаиморасчеты", doc);
						mutReg["Контрагент"] = contr;
						mutReg["Долг фирмы"] = doc.Amount;
						mutReg["Операция"] = doc["Операция"];
						mutReg.AddAction(RegisterAction.Outcome);
					}
					//Проводки по кассе при необходимости
					else if (IsRetailing(doc)) {
						// Cash is capped at the document amount, and nothing is posted when it is
						// zero or negative.
						decimal cash = Math.Min((decimal)doc["Наличные"], doc.Amount);
						if (cash > 0) {
							RegisterObject cashReg = AppContext.Repository.CreateRegisterActions("Касса", doc);
							cashReg["Сумма"] = cash;
							cashReg["Статья денег"] = AppContext.Repository.GetConstants()["Статья торговой выручки"];
							cashReg.AddAction(RegisterAction.Income);
							// The movement is still added when the revenue item constant is empty;
							// only a warning is written.
							if (cashReg["Статья денег"].IsNull()) context.Console.WriteWarning(GetLocalString("#Documents/GoodsOutcome/NeedSetRevenueItem"));
						}
					}
				}
			}
			else if (doc.Status == DocumentStatus.Registered && evtData.ToStatus != DocumentStatus.Registered) {
				// Moving a write-off out of Registered resets its total, which registration had
				// filled from cost.
				if (IsWriteOff(doc)) doc.Amount = 0;
			}
		}
	}

}
