/*
 * Runs a cashier's point-of-sale workplace as one service whose [ServiceMethod] members read and
 * write named values of a MethodContext. The key values are the receipt "Table" of rows, the
 * "MarkingTable" of scanned mark codes, the "Discounts" code list and the totals "Amount" and
 * "DiscountAmount". Editing methods turn Table into ReceiptRow objects with GetTable, change them,
 * rerun CalcAmount to spread discounts and rounding over the rows, and store them again with
 * SetTable. Payment methods build up "PaysTable" and "OddAmount"; Run then builds and saves a
 * "Чек" document through CreateReceiptDoc, registers it and prints it, and AfterRun writes the
 * fiscal number back. Pre-receipts hold a table in separate documents so it can be saved and
 * reloaded later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CellReport;
using CommonBase;
using CommonServices.Dictionaries;
using Prisanix;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Objects;
using Prisanix.Services;
using Prisanix.Query;
using Prisanix.Metadata.Fields;
using Prisanix.Users;
using Prisanix.Database;
using Prisanix.Devices;

namespace CommonServices.Services
{
    /// <summary>
    /// Registers the class as the "РМК" service. Private helpers such as GetTable, SetTable, AddRow
    /// and CalcAmount read and write the inherited Context rather than a passed MethodContext, so
    /// they depend on Context carrying the values the calling method declares in its Param
    /// attributes.
    /// </summary>
    [Service("РМК")]
    public class CashiersWorkplace : BaseService
    {
        /// <summary>
        /// Placeholder fiscal number put on the printed receipt in Run; AfterRun recognises it and
        /// stores the document's own Number in "Фискальный номер" instead of this text.
        /// </summary>
        private const string PredefinedFiscalNumber = "###";
        /// <summary>
        /// Loads the four button captions once per service instance; SetClientName and
        /// FillReturnGoods use the two client captions to switch the client button between its add
        /// and cancel text.
        /// </summary>
        public CashiersWorkplace()
        {
            _clientLabel = KApp.Context.Localization.GetLocalString($"#RMK/ClientButton", false);
            _cancelClientLabel = KApp.Context.Localization.GetLocalString($"#RMK/UnClientButton", false);
            _discountLabel = KApp.Context.Localization.GetLocalString($"#RMK/DiscountButton", false);
            _cancelDiscountLabel = KApp.Context.Localization.GetLocalString($"#RMK/UnDiscountButton", false);
        }

        #region Методы для получения служебной информации.
        /// <summary>
        /// Works out the startup state from the "ККМ" items bound to the client machine's name.
        /// With exactly one register, its code and its "Owner" store are returned and selection is
        /// skipped; with none, pos and store are 0, canOpen is false and selection is skipped, so
        /// BeforeOpenEnd creates a register; with several, pos and store are 0 and the user must
        /// pick one. The two payment goods come from constants and are later passed back to
        /// recognise prepayment and loan payment rows.
        /// </summary>
        [ServiceMethod]
        public void BeforeOpen(out int pos, out bool canOpen, out string createKkmMessage, out int store,
            out bool skipSelectPos, out string machineName, out int goodPrePayment, out int goodLoanPayment)
        {
            var poses = PosesDict.GetPosesByMachineName(AppContext, Context.ClientMachineName);
            pos = poses.Count == 1 ? poses[0].Code : 0;
            canOpen = poses.Count > 0;
            skipSelectPos = poses.Count <= 1;
            createKkmMessage = string.Format(GetLocalString($"#RMK/CreatePOSMessage"), Context.ClientMachineName);
            store = poses.Count == 1 ? (int) poses[0]["Owner"] : 0;
            machineName = Context.ClientMachineName;
            var constData = AppContext.Repository.GetConstants();
            // These constants hold good codes; a value of 0 counts as not configured, because
            // HasPaymentGood and BeforeRun only act on codes above 0.
            goodPrePayment = (int) constData["Авансовый платеж"];
            goodLoanPayment = (int) constData["Оплата кредита"];
        }

        /// <summary>
        /// Finishes opening after the user's choice. A pos of 0 or below means no register exists
        /// for this machine, so a new "ККМ" item named after the machine is created, owned by the
        /// chosen store, saved and returned in pos, and the user is told about it. Otherwise the
        /// store passed in is replaced by the chosen register's "Owner", so a register always opens
        /// with its own store.
        /// </summary>
        [ServiceMethod]
        public void BeforeOpenEnd(ref int store, ref int pos)
        {
            if (pos <= 0)
            {
                var poses = AppContext.Repository.CreateDictionaryItem("ККМ");
                poses.Name = GetLocalString($"#RMK/POS") + " " + Context.ClientMachineName;
                poses["Owner"] = store;
                poses["Имя компьютера"] = Context.ClientMachineName;
                AppContext.Repository.SaveChanges(poses);
                pos = poses.Code;
                Context.Alert(string.Format(GetLocalString($"#RMK/POSCreatedMessage"), poses.Name, poses["Owner"]));
            }
            else
            {
                store = (int) AppContext.Repository.GetDictionaryItem("ККМ", pos)["Owner"];
            }
        }
        #endregion

        private string _clientLabel = null;
        private string _cancelClientLabel = null;
        private string _discountLabel = null;
        private string _cancelDiscountLabel = null;

        /// <summary>
        /// Refreshes the stock shown in each row after a store change, using one grouped query for
        /// all row codes instead of one query per row. The rows are changed in place through the
        /// ref list. The stock figures come from GetRest, which filters by the "Store" value of
        /// Context and not by the store argument. A null or empty table only updates the button
        /// label, which is null when no store is given.
        /// </summary>
        [ServiceMethod]
        public void StoreChanged([ObjectName("Склады")] DictionaryObject store, ref List<KDataRow> table, out string storeButtonLabel)
        {
            storeButtonLabel = store?.Name;

            if (table?.Count > 0)
            {
                var goods = table.Select(r => (int) r["Code"]);
                var dictRest = GetRest(goods);
                foreach (var row in table)
                {
                    // A good with no stock record is missing from the dictionary, so TryGetValue
                    // leaves rest at its default of 0.
                    dictRest.TryGetValue((int) row["Code"], out var rest);
                    row[nameof(ReceiptRow.Rest)] = rest;
                }
            }
        }


        #region Методы для диалогов ввода.
        /// <summary>
        /// Interprets one scanned string by trying, in order, a pre-receipt GUID, a good by EAN or
        /// mark code, a contractor and then a discount, and the first match wins. A single good is
        /// added to the table at once and CancelAfterScaner is set so that ScanerReadEnd cancels. A
        /// barcode with several candidates returns SearchText and SearchGoods for the user to
        /// choose from. A contractor becomes NewClient only when no client is set yet. A discount
        /// becomes NewDiscount. If nothing matches, the user is alerted and the call is cancelled.
        /// </summary>
        [ServiceMethod]
        [Param("ScanerData", FieldTypeId.String)]
        [Param("ShiftClosed", FieldTypeId.Boolean)]
        [Param("Store", FieldTypeId.LinkToDictionary, ObjectName = "Склады")]
        [Param("SearchText", FieldTypeId.String, IsResult = true)]
        [Param("SearchGoods", FieldTypeId.Unknown, IsResult = true)]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        [Param("TableRow", FieldTypeId.Int32, IsResult = true)]
        [Param("MarkingTable", FieldTypeId.Unknown, IsResult = true)]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("Client", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты")]
        [Param("Discounts", FieldTypeId.Unknown)]
        [Param("DiscountAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("NewClient", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты", IsResult = true)]
        [Param("SkipClientScanered", FieldTypeId.Boolean, IsResult = true)]
        [Param("NewDiscount", FieldTypeId.LinkToDictionary, ObjectName = "Скидки", IsResult = true)]
        [Param("Price", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("FixedPrice", FieldTypeId.Boolean, IsResult = true)]
        [Param("CancelAfterScaner", FieldTypeId.Boolean, IsResult = true)]
        [Param("PreReceipt", FieldTypeId.LinkToAnyDocument, IsResult = true)]
        public void ScanerRead(MethodContext context)
        {
            string scan = (string)context["ScanerData"];
            // With a closed shift or an empty scan the call is cancelled silently, so nothing is
            // added and no message is shown.
            if ((bool)context["ShiftClosed"] || string.IsNullOrEmpty(scan))
            {
                context.Cancel("");
                return;
            }
            // All result values are reset first so that results of an earlier scan do not carry
            // over. SkipClientScanered stays true unless a contractor is found, and FixedPrice
            // stays true unless a good allowing a free price is added.
            context["SearchText"].SetValue(null);
            context["NewClient"].SetValue(null);
            context["SkipClientScanered"] = true;
            context["NewDiscount"].SetValue(null);
            context["FixedPrice"] = true;
            context["CancelAfterScaner"] = false;
            // A GUID is taken as a pre-receipt only when its document is a "Предварительный чек"
            // that is not yet registered. A registered one, or another document type, falls
            // through to the goods search with the GUID text as the barcode.
            if (Guid.TryParse(scan, out Guid preReceiptGuid))
            {
                var def = AppContext.Repository.GetDocumentHeader(preReceiptGuid);
                if (def.DocMetaData.ObjectName == "Предварительный чек" && def.Status != DocumentStatus.Registered)
                {
                    // FillFromPreReceipt replaces the whole table with the pre-receipt's goods,
                    // and PreReceipt remembers the document so that Run can register it after the
                    // sale.
                    FillFromPreReceipt(preReceiptGuid);
                    context["PreReceipt"] = preReceiptGuid;
                    return;
                }
            }
            // The scan is first parsed as a mark code; when it is valid, the EAN embedded in it is
            // searched, otherwise the raw text is searched as a barcode.
            var searchResult = FindGoodByEanOrMarkingCode(scan, out bool isMarking);
            // Neither a single good nor a candidate list was found, and a null searchResult also
            // lands here through the null-conditional checks, so the scan is tried as a contractor
            // and then as a discount.
            if (searchResult?.Good == null && searchResult?.Table == null)
            {
                var serachIsCanceled = true;
                var contractor = AppContext.Services.GetService<IContractorsDict>().FindContractor(scan);
                if (contractor != null)
                {
                    serachIsCanceled = false;
                    context["SkipClientScanered"] = false;
                    // A receipt takes only one client, so a second contractor scan alerts and
                    // cancels and keeps the current client.
                    if (context["Client"].IsNull())
                    {
                        context["NewClient"] = contractor.Code;
                    }
                    else
                    {
                        context.Alert(GetLocalString($"#RMK/ClientAlreadyExists"));
                        context.Cancel("");
                    }
                }
                if (serachIsCanceled)
                {
                    var discount = AppContext.Services.GetService<IDiscountsDict>().FindDiscount(scan);
                    if (discount != null)
                    {
                        serachIsCanceled = false;
                        context["NewDiscount"] = discount.Code;
                    }
                }
                // The flag is still set only when neither a contractor nor a discount matched the
                // scan text.
                if (serachIsCanceled)
                {
                    context.Alert(string.Format(GetLocalString($"#RMK/YourQueryIsEmpty"), scan));
                    context.Cancel("");
                }
            }
            else if (searchResult?.Good != null)
            {
                // A marked good must be scanned by its mark code, and each mark code only once;
                // either check alerts and cancels by itself. CancelAfterScaner is set in both
                // cases, so ScanerReadEnd cancels as well.
                if (!TryCancelAddMarkingGoodWihoutMarkCode(searchResult.Good, scan)
                    && !TryCancelAddMarkingGoodIfMarkCodeAlreadyAdded(searchResult.Good, scan))
                {
                    // A search quantity of 0 or less counts as one unit.
                    var qnt = searchResult.Qnt > 0 ? searchResult.Qnt : 1;
                    AddRow(searchResult.Good, out decimal price, qnt, scan);
                    context["Price"] = price;
                    // FixedPrice is the inverse of the good's "Свободная цена" flag, which is the
                    // same flag that lets AddRow accept a good without a price.
                    context["FixedPrice"] = !(bool)searchResult.Good["Свободная цена"];
                }
                context["CancelAfterScaner"] = true;
            }
            else
            {
                // The barcode matched a table of candidates rather than one good, so the barcode
                // and the candidate codes are returned for the user to choose from.
                context["SearchText"].SetValue(searchResult.Barcode);
                context["SearchGoods"].SetValue(searchResult.Table.Select(r => (int)r["Code"]).ToArray());
            }
        }

        /// <summary>
        /// Returns true, after alerting and cancelling, when the good is flagged "Маркированный
        /// товар" but the scanned text is not a mark code, for example when the plain EAN was
        /// scanned. It always returns false for goods that are not marked.
        /// </summary>
        private bool TryCancelAddMarkingGoodWihoutMarkCode(DictionaryObject good, string markCode)
        {
            bool canceled = (bool) good["Маркированный товар"] && !Marking.IsMarkingCode(markCode);
            if (canceled)
            {
                Context.Alert(GetLocalString($" Для добавления маркированного товара сканируйте маркировку."));
                Context.Cancel("");
            }
            return canceled;
        }
        /// <summary>
        /// Returns true, after alerting and cancelling, when a marked good's scanned code is
        /// already in MarkingTable. The comparison is exact string equality on "MarkCode", so the
        /// same code scanned twice is refused the second time.
        /// </summary>
        private bool TryCancelAddMarkingGoodIfMarkCodeAlreadyAdded(DictionaryObject good, string markCode)
        {
            bool canceled = (bool) good["Маркированный товар"] && GetMarkingTable().Exists(r => (string) r["MarkCode"] == markCode);
            if (canceled)
            {
                Context.Alert(GetLocalString("Товар с этой маркировкой уже добавлен."));
                Context.Cancel("");
            }
            return canceled;
        }

        /// <summary>
        /// The out flag reports whether the scan was a valid mark code; the search itself always
        /// runs on an EAN, either taken from the mark code or the raw text.
        /// </summary>
        private BarcodeSearch FindGoodByEanOrMarkingCode(string eanOrMarkCode, out bool isMarkCode)
        {
            var marking = Marking.Create(eanOrMarkCode);
            isMarkCode = marking.IsValidMarking;
            string barcode = isMarkCode ? marking.EAN : eanOrMarkCode;
            return BarcodeSearch.FindGoods(AppContext, barcode, true);
        }

        [ServiceMethod]
        [Param("CancelAfterScaner", FieldTypeId.Boolean)]
        public void ScanerReadEnd(bool cancelAfterScaner)
        {
            // CancelAfterScaner was set by ScanerRead when it already handled the scan by adding a
            // good, so the rest of this call is cancelled.
            if (cancelAfterScaner) Context.Cancel("");
        }

        private List<ReceiptRow> GetTable()
        {
            // Each stored row must hold Code, Rest, Unit, Price and Quantity, while Discount and
            // DiscountedAmount may be null. Amount is not read: the ReceiptRow constructor sets
            // Price and Quantity, whose setters rebuild Amount from price times quantity. A
            // missing Table gives an empty list. Each row with a discount code loads that "Скидки"
            // item from the repository.
            var list = ((Context["Table"].GetValue() as List<KDataRow>) ?? new List<KDataRow>()).Select(r => new ReceiptRow(AppContext,
                (int) r["Code"], (decimal) r["Rest"], (string) r["Unit"], (decimal) r["Price"], (decimal) r["Quantity"],
                r["Discount"] == null ? (int?) null : r["Discount"].ToInt32(), r["DiscountedAmount"] == null ? (decimal?) null : r["DiscountedAmount"].ToDecimal())).ToList();
            return list;
        }

        private void SetTable(List<ReceiptRow> table)
        {
            // Replaces the whole Table value with newly built rows. DiscountedPrice and
            // DiscountedAmount are not written, so per-row discount results survive only as the
            // Discount code plus the totals set by CalcAmount; that is why CreateReceiptDoc runs
            // CalcAmount again before copying rows.
            var list = table.Select(r => new KDataRow(ReceiptRow.FieldsCount)
            {
                ["Code"] = r.Code,
                ["Quantity"] = r.Quantity,
                ["Price"] = r.Price,
                ["Amount"] = r.Amount,
                ["Unit"] = r.Unit,
                ["Rest"] = r.Rest,
                ["Discount"] = r.Discount?.Code,
            }).ToList();
            Context["Table"].SetValue(list);
        }

        private List<KDataRow> GetMarkingTable()
        {
            // A missing MarkingTable gives an empty list; callers change the list and store it
            // again with SetMarkingTable.
            return Context["MarkingTable"].GetValue() as List<KDataRow> ?? new List<KDataRow>();
        }

        private void SetMarkingTable(List<KDataRow> rows)
        {
            Context["MarkingTable"].SetValue(rows);
        }


        private decimal GetPrice(int good, DictionaryObject client, DictionaryObject discount)
        {
            // The price comes from the ICashiersWorkplacePrices service for the good, the client
            // and at most one prices-typed discount.
            return AppContext.Services.GetService<ICashiersWorkplacePrices>().GetPrice(good, client, discount);
        }
        /// <summary>
        /// Adds qnt units of a good. A row with the same code only gets its quantity raised and
        /// keeps its price, so price stays 0; otherwise a new row is priced and given the current
        /// stock. In both cases the row moves to the top, TableRow becomes 0, CalcAmount reruns,
        /// Table is stored and a mark code is recorded when the scan carried one. A good whose
        /// price is 0 or less and that has no "Свободная цена" flag is refused with an alert and a
        /// cancel, and the table is left unchanged.
        /// </summary>
        private void AddRow(DictionaryObject good, out decimal price, decimal qnt = 1, string scanerData = null)
        {
            price = default;
            if (good == null)
            {
                Context.Alert(string.Format(GetLocalString($"#RMK/GoodNotFound"), good));
                Context.Cancel("");
                return;
            }
            else
            {
                var client = (DictionaryObject) Context["Client"];
                var discounts = GetDiscounts();
                var list = GetTable();
                // One row per good code: scanning the same EAN twice gives one row with quantity
                // 2, not two rows.
                var row = list.FirstOrDefault(r => r.Code == good.Code);
                if (row != null)
                {
                    row.Quantity += qnt;
                    // The row is taken out here and inserted again at index 0 below, so the last
                    // good touched is always the first row.
                    list.Remove(row);
                }
                else
                {
                    // Only the first prices-typed discount is passed, and AddDiscount allows only
                    // one such discount in the list.
                    price = GetPrice(good.Code, client, discounts.FirstOrDefault(d => d.IsPricesTyped));
                    if (price <= 0 && !(bool)good["Свободная цена"])
                    {
                        Context.Alert(string.Format(GetLocalString($"#RMK/PriceIsNotSet"), good.Name, good.Code));
                        Context.Cancel("");
                        return;
                    }
                    var rest = GetRest(good.Code);
                    row = new ReceiptRow(AppContext, good.Code, rest, (string) good["Единица измерения"], price, qnt);
                }


                list.Insert(0, row);
                Context["TableRow"] = 0; //Так как новый товар добавляется первой строкой в списке и будет выделен, то мы устанавливаем активную строку. 

                // CalcAmount must run before SetTable so the stored table and the DiscountAmount
                // and Amount totals describe the same rows.
                CalcAmount(list);

                SetTable(list);
                // Runs only after the table was stored; when AddRow returned early on a missing
                // price, no mark code is recorded for the refused good.
                TryAddMarkingCode(good, scanerData);
            }
        }

        /// <summary>
        /// Records one MarkingTable row with quantity 1 when the good is marked and the scan text
        /// is a mark code, so each mark code row stands for one unit. Any other input records
        /// nothing.
        /// </summary>
        private void TryAddMarkingCode(DictionaryObject good, string scanerData)
        {
            if (!(bool) good["Маркированный товар"] || !Marking.IsMarkingCode(scanerData)) return;

            var newRow = new KDataRow(3);
            newRow["Good"] = good.Code;
            newRow["MarkCode"] = scanerData;
            newRow["Quantity"] = 1;

            var list = GetMarkingTable();
            list.Add(newRow);
            SetMarkingTable(list);
        }

        /// <summary>
        /// Prices every row again for the current client and prices-typed discount, then recomputes
        /// discounts and totals. An empty table is left as it is.
        /// </summary>
        [ServiceMethod]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        [Param("Client", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты")]
        [Param("IsReturn", FieldTypeId.Boolean, IsResult = true)]
        [Param("Discounts", FieldTypeId.Unknown)]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("DiscountAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        public void RefreshPrices(MethodContext context)
        {
            if ((bool)context["IsReturn"]) return; //Возврат товаров осуществляется с учетом цен в ческе продажи.
            var table = GetTable();
            if (table.Count == 0)
            {
                return;
            }

            FillPrices(context, table);

            CalcAmount(table);

            SetTable(table);
        }

        /// <summary>
        /// Discounts holds a list of discount codes; each one is loaded from "Скидки" and cast to
        /// Discount. The list order is kept, and CalcAmount applies the discounts in that order.
        /// </summary>
        private List<Discount> GetDiscounts()
        {
            //Для совместимости, когда еще не переключили код получения списка скидок из рабочего места.
            var discountIds = (Context["Discounts"].GetValue() as List<int>) ?? new List<int>();
            return discountIds.Select(d => AppContext.Repository.GetDictionaryItem("Скидки", d).Cast<Discount>()).ToList();
        }


        /// <summary>
        /// Fetches all prices in one batch call. A row keeps its current price when no price, or a
        /// price of 0 or less, is returned, and also when its good has the "Свободная цена" flag,
        /// so a price typed in by hand survives. The good is loaded from "Товары" once per row for
        /// that check.
        /// </summary>
        private void FillPrices(MethodContext context, List<ReceiptRow> table)
        {
            var itemCodes = table.Select(r => r.Code).ToList();
            var prices = AppContext.Services.GetService<ICashiersWorkplacePrices>().GetPrices(itemCodes,
                (DictionaryObject) context["Client"], GetDiscounts().FirstOrDefault(d => d.IsPricesTyped));
            foreach (var row in table)
            {
                decimal newPrice = prices.FirstOrDefault(p => p.Item1 == row.Code)?.Item2 ?? 0;
                if (newPrice > 0 && !(bool) AppContext.Repository.GetDictionaryItem("Товары", row.Code)["Свободная цена"])
                {
                    row.Price = newPrice;
                }
            }
        }
        #endregion

        #region Методы калькуляции скидок.
        /// <summary>
        /// Reverses ApplySumDiscount. That method wrote the discounted price into Price itself, so
        /// the original prices have to be fetched again with FillPrices before CalcAmount rebuilds
        /// the rule-based discounts.
        /// </summary>
        [ServiceMethod]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        [Param("Client", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты")]
        [Param("Discounts", FieldTypeId.Unknown)]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("DiscountAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("SumDiscount", FieldTypeId.Decimal)]
        public void CancelSumDiscount(MethodContext context)
        {
            var table = GetTable();
            if (table.Count == 0)
            {
                return;
            }

            FillPrices(context, table);

            CalcAmount(table);

            SetTable(table);
        }

        /// <summary>
        /// Spreads a fixed sum off the whole receipt over all rows and makes it permanent by
        /// writing the discounted price into Price itself. Totals are changed directly instead of
        /// through CalcAmount, because CalcAmount resets discounted values from Price. Example: row
        /// amounts 60.00 and 40.00 with SumDiscount 10 give a factor of 0.1 in CalcActualDiscount,
        /// so the amounts become 54.00 and 36.00 and Amount becomes 90.00.
        /// </summary>
        [ServiceMethod]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("DiscountAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("SumDiscount", FieldTypeId.Decimal)]
        public void ApplySumDiscount(MethodContext context)
        {
            var table = GetTable();
            if (table.Count == 0)
            {
                return;
            }

            // The distribution starts from the current Price and Amount, so any discount applied
            // earlier is already part of Price after an earlier call.
            foreach (var row in table)
            {
                row.DiscountedPrice = row.Price;
                row.DiscountedAmount = row.Amount;
            }

            var sumDiscount = (decimal)context["SumDiscount"];

            // With a null discount, a row keeps whatever Discount it already had, because
            // CalcActualDiscount only fills an empty Discount.
            CalcActualDiscount(table, sumDiscount, null);

            foreach (var row in table)
            {
                // Setting Price already rebuilds Amount; setting DiscountedAmount after it keeps
                // the exact amount the distribution produced.
                row.Price = row.DiscountedPrice;
                row.Amount = row.DiscountedAmount;
            }

            // DiscountAmount is stored as a negative value, as CalcAmount writes it, so
            // subtracting sumDiscount makes its size larger: for example -5.00 with SumDiscount 10
            // becomes -15.00.
            Context["DiscountAmount"] = (decimal) Context["DiscountAmount"] - sumDiscount;
            Context["Amount"] = table.Sum(r => r.Amount);

            SetTable(table);
        }

        private decimal GetRest(int good)
        {
            // Sums "Количество" in "Остатки товаров" for one good in the store held in
            // Context["Store"]; when no row is read, the stock is 0.
            var criteria = new QueryCriteria("Остатки товаров", true)
                .Sum("Количество")
                .Where("[Товар] = @good", good)
                .Where("[Склад] = @store", (int) Context["Store"]);

            var result = ExecuteQuery(criteria);

            return result.Read() ? (decimal) result["Количество"] : 0;
        }

        private Dictionary<int, decimal> GetRest(IEnumerable<int> goods)
        {
            // Grouped by good, so each code appears once in the dictionary; goods with no stock
            // rows are left out, and callers treat them as 0.
            var criteria = new QueryCriteria("Остатки товаров", true)
                .Select("Товар")
                .Sum("Количество")
                .WhereIn("Товар", goods)
                .Where("[Склад] = @store", (int)Context["Store"])
                .GroupBy("Товар");

            var dictRest = ExecuteQuery(criteria)
                .AsEnumerable()
                .ToDictionary(r => (int)r["Товар"], r => (decimal)r["Количество"]);

            return dictRest;

        }

        /// <summary>
        /// Rebuilds discounts and totals from scratch. Every row's discount is cleared and its
        /// discounted values reset to Price and Amount. Each discount in list order is then applied
        /// to the rows it covers, the remaining total is rounded down to a multiple of the
        /// "Округление" constant by treating the remainder as one more discount, and the results go
        /// to DiscountAmount as a negative value and to Amount. Rows' Discount, DiscountedPrice and
        /// DiscountedAmount change, but Price and Amount do not. A null table does nothing.
        /// </summary>
        private void CalcAmount(List<ReceiptRow> table)
        {
            if (table == null)
            {
                return;
            }


            // The amounts before any discount; every discount and the rounding are measured
            // against this sum.
            var originalAmount = table.Sum(r => r.Amount); //Сумма таблицы до расчета скидки

            foreach (var row in table)
            {
                row.Discount = null;
                row.DiscountedPrice = row.Price;
                row.DiscountedAmount = row.Amount;
            }

            var discounts = GetDiscounts();

            //Алгоритм расчета состоит в следующем: в первую очередь мы рассчитываем размер скидки на всю сумму чека.
            //А затем распределяем рассчитанную скидку позиционно, уменьшая сумму позиции в чеке на необходимое значение.
            //Таким образом сумма скидки на чек в целом будет соответсвовать заданному правилу, но скидка распределена позиционно.

            //При изменении алгоритма в этом методе, обратитесь к разработчикам.
            foreach (var discount in discounts)
            {
                switch (discount.DiscountType)
                {
                    case DiscountTypes.Percentage:
                        {
                            // For example, covered rows totalling 250.00 with a 10% discount give
                            // 25.00, rounded by CommonMethods.RoundSum and then spread over those
                            // rows.
                            var selectedRows = FilterTableByDiscount(table, discount);

                            var amountByDiscount = selectedRows.Sum(r => r.Amount);
                            var calculatedDiscount = CommonMethods.RoundSum((amountByDiscount*discount.Percent)/100);
                            CalcActualDiscount(selectedRows, calculatedDiscount, discount);
                            break;
                        }
                    case DiscountTypes.Amounted:
                        {
                            var selectedRows = FilterTableByDiscount(table, discount);

                            // A fixed discount spreads discount.Amount over the covered rows as a
                            // whole; the sum is not multiplied by the number of rows or units.
                            var calculatedDiscount = discount.Amount;
                            CalcActualDiscount(selectedRows, calculatedDiscount, discount);
                            break;
                        }
                    case DiscountTypes.PricesTyped:
                        {
                            // A prices-typed discount acts through the price service when rows are
                            // priced, so there is nothing to spread here.
                            break;
                        }
                }
            }

            // The total removed by all discounts, taken from the rows rather than from the
            // requested sums, because the distribution may fall short of them.
            var discountSum = table.Sum(r => r.Amount) - table.Sum(r => r.DiscountedAmount);

            //Нужно провести округление
            var roundTo = (int) AppContext.Repository.GetConstants()["Округление"]/100m;
            // A constant of 0 or less turns rounding off, and a total that already is a multiple
            // of roundTo is not touched.
            if (roundTo > 0 && (originalAmount - discountSum)%roundTo > 0)
            {
                var toRound = (originalAmount - discountSum) % roundTo;
                if (toRound > 0)
                {
                    discountSum += toRound;
                    // The rounding share is spread with a null discount, so each row keeps the
                    // discount it already had, and rows without one keep a null Discount.
                    CalcActualDiscount(table, toRound, null);
                }
                // Measured again from the rows, because the cent steps and the 0.01 minimum price
                // in CalcActualDiscount can distribute a slightly different sum than requested.
                discountSum = table.Sum(r => r.Amount) - table.Sum(r => r.DiscountedAmount);
            }
            //Это условие добавлено на случай, если скидка вычислена неправильно и сумма итогового чека будет меньше 0.
            //В этом случае цены всех позиций будут равны 0.
            discountSum = Math.Min(discountSum, originalAmount);

            //Помимо этого, сумма скидки не может быть больше суммы чека
            discountSum = Math.Min(discountSum, originalAmount);

            // Continuing the example, DiscountAmount becomes -0.45 and Amount becomes 123.00.
            Context["DiscountAmount"] = -discountSum;
            Context["Amount"] = originalAmount - discountSum;
        }

        /// <summary>
        /// Picks the rows a discount applies to and settles conflicts with discounts given by
        /// earlier list entries. A discount with no "Товары скидки" items covers every row;
        /// otherwise a row is covered when its good or one of its parent groups is listed. A
        /// selected row that loses an earlier discount has Discount cleared and its discounted
        /// values reset, which drops its earlier reduction. Two percentage discounts are compared
        /// by percent; on listed goods a new percentage also replaces a fixed-sum discount; a
        /// fixed-sum discount never replaces an existing one.
        /// </summary>
        private IEnumerable<ReceiptRow> FilterTableByDiscount(IEnumerable<ReceiptRow> table, Discount discount)
        {
            QueryCriteria criteria = new QueryCriteria("Товары скидки").Select("Товар").WhereDictNotDeleted().WhereDictOwnerIs(discount.Code);
            var goodsOfDiscount = ExecuteQuery(criteria)
                .AsEnumerable()
                .Select(r => (DictionaryObject) r["Товар"]).ToList();
            // When the discount covers every row, a new percentage discount replaces only a
            // smaller or equal percentage discount; a row that already has a fixed-sum discount is
            // left out.
            if (goodsOfDiscount.Count == 0)
            {
                return table.Where(r =>
                {
                    if (r.Discount == null) //Для всех товаров указанной категории скидка соответствует переданной в качестве параметра
                    {
                        return true;
                    }
                    //Для товара установлена скидка (процентная, либо суммовая)
                    if (r.Discount.IsPercentage && discount.IsPercentage && r.Discount.Percent <= discount.Percent)
                    {
                        //Для всех товаров в группе указанная скидка больше, чем скидка на товар, а значит будет применена к 
                        r.Discount = null;
                        r.DiscountedPrice = r.Price;
                        r.DiscountedAmount = r.Amount;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }).ToList();
                
            }
            // Listed goods may be groups, and each row's good is loaded from "Товары" once per
            // discount to check its parent levels.
            return table.Where(r =>
            {
                var good = AppContext.Repository.GetDictionaryItem("Товары", r.Code);
                if (!goodsOfDiscount.Any(gd => IsEqualOrIsParent(good, gd))) return false;

                if (r.Discount == null) //Для товара не установлена скидка (процентная, либо суммовая)
                {
                    r.DiscountedPrice = r.Price;
                    r.DiscountedAmount = r.Amount;
                    return true; //Применяется скидка, соответствующая переданной в качестве параметра
                }
                //Для товара уже рассчитана скидка и есть проверка на тип передаваемой скидки
                if (r.Discount.IsPercentage && discount.IsPercentage) //И процентная скидка
                {
                    if (r.Discount.Percent <= discount.Percent)
                    {
                        r.Discount = null;
                        r.DiscountedPrice = r.Price;
                        r.DiscountedAmount = r.Amount;
                        return true; //Применяется процентная скидка
                    }
                    return false;
                }
                if (discount.IsPercentage) //Или суммовая скидка
                {
                    //Процентная скидка в приоритете, так как суммовая - ограниченна суммой, и для некоторых товаров может не отработать.
                    r.Discount = null;
                    r.DiscountedPrice = r.Price;
                    r.DiscountedAmount = r.Amount;
                    return true; //Применяется процентная скидка
                }
                //В других случаях - сравнивать суммовые скидки смысла не имеет, так как они считаются с округлением.
                return false;
            }).ToList();
        }

        /// <summary>
        /// True when the codes are equal or when any of the fields "Parent1" to "ParentN", with N
        /// taken from MetaData.CountOfLevels, holds the compared code; empty levels are skipped.
        /// With CountOfLevels 3, Parent1, Parent2 and Parent3 are checked.
        /// </summary>
        private bool IsEqualOrIsParent(DictionaryObject good, DictionaryObject compareGoods)
        {
            return good.Code == compareGoods.Code || Enumerable.Range(1, good.MetaData.CountOfLevels).Any(i => !good["Parent" + i].IsNull() && (int)good["Parent" + i] == compareGoods.Code);
        }

        /// <summary>
        /// Spreads calculatedDiscount over the rows in proportion to their amounts. The factor is
        /// the discount divided by the rows' total Amount. Each row's DiscountedPrice is lowered by
        /// the rounded price times the factor, never below 0.01, and then raised a cent at a time
        /// until the row's reduction does not exceed what is still left. Example: rows 100.00×1 and
        /// 50.00×2 with a discount of 20 give a factor of 0.1, so the prices become 90.00 and
        /// 45.00, each row removes 10.00, and nothing is left.
        /// </summary>
        private void CalcActualDiscount(IEnumerable<ReceiptRow> table, decimal calculatedDiscount, Discount discount)
        {
            decimal discountSum = calculatedDiscount;
            decimal amount = table.Sum(r => r.Amount);
            // A zero total gives a factor of 0, so prices are not lowered by the factor.
            decimal discount1p = amount > 0 ? discountSum / amount : 0;
            int maxAttempts = 2; //Если в цикле будет обнаружено, что не вся скидка распределена, то можно еще раз выполнить. Это связано с округлениями
            // The second pass reuses the same factor on the already lowered prices, so a remainder
            // left by cent rounding in the first pass gets one more chance to be spread.
            while (maxAttempts > 0)
            {
                //При проведении расчетов, сначала считается процмент скидки, а от него цена, что приводит к появлению копеек на сумму скидки, которые затем удаляются при уменьшении цены, но сумма на товары не меняется.
                foreach (var row in table)
                {
                    if (discountSum > 0)
                    {
                        
                        // The floor of 0.01 means a row is never discounted down to zero.
                        var newPrice = Math.Max(0.01m, row.DiscountedPrice - decimal.Round(row.DiscountedPrice * discount1p, 2, MidpointRounding.AwayFromZero));
                        var newAmount = newPrice * row.Quantity;
                        var discountedSum = row.DiscountedAmount - newAmount;
                        // Example: with 0.05 still to spread, a 10.00 row and a factor of 0.1
                        // would remove 1.00, so the price is raised cent by cent to 9.95 and the
                        // row removes exactly 0.05.
                        while ((discountSum - discountedSum) < 0) //Есль после применнеия скидки, сумма влжетдает в целовую скидку
                        {
                            newPrice += 0.01m; //То увеличиваем цену до тех пор, пока это не случится
                            newAmount = newPrice*row.Quantity;
                            discountedSum = row.DiscountedAmount - newAmount;
                        }

                        row.DiscountedPrice = newPrice;
                        row.DiscountedAmount = newAmount;
                        // A row keeps the first discount assigned to it, so the rounding pass with
                        // a null discount does not erase it.
                        row.Discount = row.Discount ?? discount;
                        discountSum -= discountedSum;
                    }
                }
                maxAttempts--;
            }
        }
        #endregion

        #region Методы оплаты.
        /// <summary>
        /// Takes (good code, quantity) pairs from a mobile terminal session and adds each through
        /// AddRow, so duplicates merge into one row and each good moves to the top in turn. Codes
        /// not found in "Товары" are skipped silently. An empty set alerts without cancelling.
        /// </summary>
        [ServiceMethod]
        [Param("SessionId", FieldTypeId.String)]
        [Param("Client", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты")]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("Discounts", FieldTypeId.Unknown)]
        [Param("DiscountName", FieldTypeId.String, IsResult = true)]
        [Param("DiscountAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("TableRow", FieldTypeId.Int32, IsResult = true)]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        public void AddFromTerminal(MethodContext context)
        {
            string sessionId = (string) context["SessionId"];
            var list = AppContext.Services.GetService<IMobileTerminalService>().GetSetOfGoods(sessionId);
            if (list.Count == 0)
            {
                Context.Alert(GetLocalString("#Common/DataFromTerminalIsUnavailable", false));
                return;
            }

            foreach (var tuple in list)
            {
                var good = AppContext.Repository.GetDictionaryItem("Товары", tuple.Item1);
                if (good == null) continue;
                AddRow(good, out var price, tuple.Item2);
            }
        }

        /// <summary>
        /// Adds one unit of a good picked by hand. A marked good is refused unless ScanerData holds
        /// a mark code. AddRow is called without the scan text, so no MarkingTable row is recorded
        /// here.
        /// </summary>
        [ServiceMethod]
        [Param("Good", FieldTypeId.LinkToDictionary, ObjectName = "Товары")]
        [Param("ScanerData", FieldTypeId.String)]
        [Param("Store", FieldTypeId.LinkToDictionary, ObjectName = "Склады")]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        [Param("TableRow", FieldTypeId.Int32, IsResult = true)]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("Client", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты")]
        [Param("Discounts", FieldTypeId.Unknown)]
        [Param("DiscountName", FieldTypeId.String, IsResult = true)]
        [Param("DiscountAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        public void TableInsert(MethodContext context)
        {
            var good = ((DictionaryObject) context["Good"]);
            var markCode = ((string) context["ScanerData"]);
            if (!TryCancelAddMarkingGoodWihoutMarkCode(good, markCode))
            {
                AddRow((DictionaryObject)context["Good"], out var price, 1);
            }
        }

        /// <summary>
        /// Refuses a quantity change on a marked good, because each of its mark code rows stands
        /// for exactly one unit. A row index outside the table is ignored.
        /// </summary>
        [ServiceMethod]
        public void CancelIfCurrentGoodIsMarking(List<KDataRow> table, int tableRow)
        {
            if (!(-1 < tableRow && tableRow < table.Count)) return;

            var good = AppContext.Repository.GetDictionaryItem("Товары", (int) table[tableRow]["Code"]);
            if ((bool)good["Маркированный товар"])
            {
                Context.Alert(GetLocalString(" Нельзя изменять количество для маркированного товара."));
                Context.Cancel("");
            }
        }

        /// <summary>
        /// Fills the quantity editor for the current row: decimal places from the unit's
        /// "Точность", the current quantity and price, and FixedPrice as the inverse of "Свободная
        /// цена". A row index outside the table leaves these results untouched.
        /// </summary>
        [ServiceMethod]
        [Param("Table", FieldTypeId.Unknown)]
        [Param("TableRow", FieldTypeId.Int32)]
        [Param("Scale", FieldTypeId.Int32, IsResult = true)]
        [Param("Quantity", FieldTypeId.Decimal, Scale = 3, IsResult = true)]
        [Param("Price", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("FixedPrice", FieldTypeId.Boolean, IsResult = true)]
        public void SetGoodScale(MethodContext context)
        {
            var table = GetTable();
            var tableRow = (int)context["TableRow"];
            if (-1 < tableRow && tableRow < table.Count)
            {
                var good = AppContext.Repository.GetDictionaryItem("Товары", table[tableRow].Code);
                context["Scale"] = (int)good["Единица измерения"]["Точность"];
                context["Quantity"] = table[tableRow].Quantity;
                context["Price"] = table[tableRow].Price;
                context["FixedPrice"] = !(bool)good["Свободная цена"];
            }
        }

        /// <summary>
        /// Sets the quantity of the current row, limited in return mode by GetValidQuantity, and
        /// recomputes totals. Table is written back even when the index is outside the table.
        /// </summary>
        [ServiceMethod]
        [Param("Quantity", FieldTypeId.Decimal, Scale = 3)]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        [Param("TableRow", FieldTypeId.Int32)]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("Discounts", FieldTypeId.Unknown)]
        [Param("DiscountAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("BasisForReturn", FieldTypeId.LinkToDocument, ObjectName = "Чек")]
        public void SetQuantity(MethodContext context)
        {
            var table = GetTable();
            var tableRow = (int) context["TableRow"];
            if (-1 < tableRow && tableRow < table.Count)
            {
                table[tableRow].Quantity = GetValidQuantity(table[tableRow].Code,
                    (decimal) context["Quantity"], (DocumentObject) context["BasisForReturn"]);
                CalcAmount(table);
            }
            SetTable(table);
        }

        /// <summary>
        /// Sets the price of the current row; the Price setter rebuilds Amount and CalcAmount then
        /// rebuilds discounts and totals.
        /// </summary>
        [ServiceMethod]
        [Param("Price", FieldTypeId.Decimal, Scale = 2)]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        [Param("TableRow", FieldTypeId.Int32)]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("Discounts", FieldTypeId.Unknown)]
        [Param("DiscountAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        public void SetPrice(MethodContext context)
        {
            var table = GetTable();
            var tableRow = (int)context["TableRow"];
            if (-1 < tableRow && tableRow < table.Count)
            {
                table[tableRow].Price = (decimal) context["Price"];
                CalcAmount(table);
            }
            SetTable(table);
        }

        /// <summary>
        /// Limits a return to the quantity sold in the basis receipt, adding up all of that
        /// receipt's lines for the good. Example: 3 sold and 5 requested gives an alert and 3. A
        /// good not in the basis receipt gives 0 sold, so the requested quantity passes unchanged;
        /// a null basis also passes it unchanged.
        /// </summary>
        private decimal GetValidQuantity(int good, decimal qnt, DocumentObject basisForReturn)
        {
            if (basisForReturn == null)
            {
                return qnt;
            }
            var validQnt = basisForReturn.Tables[0].CreateIterator().AsEnumerable().Where(t => (int) t["Товар"] == good).Sum(t => (decimal) t["Количество"]);
            if (validQnt > 0 && qnt > validQnt)
            {
                Context.Alert(string.Format(GetLocalString("#RMK/MaxQuantityForReturn"), validQnt));
                return validQnt;
            }
            return qnt;
        }

        /// <summary>
        /// Runs after an inline edit of the table: it applies the return limit again to the current
        /// row, refreshes DiscountName from the list and recomputes discounts and totals.
        /// </summary>
        [ServiceMethod]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        [Param("TableRow", FieldTypeId.Int32)]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("Discounts", FieldTypeId.Unknown)]
        [Param("DiscountName", FieldTypeId.String, IsResult = true)]
        [Param("DiscountAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("BasisForReturn", FieldTypeId.LinkToDocument, ObjectName = "Чек")]
        public void TableEndEdit(MethodContext context)
        {
            var table = GetTable();
            var tableRow = (int)context["TableRow"];
            if (-1 < tableRow && tableRow < table.Count)
            {
                var basisForReturn = (DocumentObject)context["BasisForReturn"];
                if (basisForReturn != null)
                {
                    table[tableRow].Quantity = GetValidQuantity(table[tableRow].Code, table[tableRow].Quantity, basisForReturn);
                }
            }
            CalcDiscountName();
            CalcAmount(table);
            SetTable(table);
        }

    /// <summary>
    /// Deletes the current row after logging its code, name, quantity, price and amount, removes
    /// its mark codes and recomputes totals. Deleting the last row of a return ends return mode and
    /// clears the basis, the client and the client name. An index outside the table only writes
    /// Table back.
    /// </summary>
    [ServiceMethod]
    [Param("Table", FieldTypeId.Unknown, IsResult = true)]
    [Param("TableRow", FieldTypeId.Int32)]
    [Param("MarkingTable", FieldTypeId.Unknown, IsResult = true)]
    [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
    [Param("Discounts", FieldTypeId.Unknown)]
    [Param("DiscountAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
    [Param("IsReturn", FieldTypeId.Boolean, IsResult = true)]
    [Param("BasisForReturn", FieldTypeId.LinkToDocument, ObjectName = "Чек", IsResult = true)]
    [Param("Client", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты", IsResult = true)]
    [Param("ClientName", FieldTypeId.String, IsResult = true)]
        public void TableRowDelete(MethodContext context)
        {
            var table = GetTable();
            var tableRow = (int)context["TableRow"];
            if (-1 < tableRow && tableRow < table.Count)
            {
                var row = table[tableRow];

                var goodName = AppContext.Repository.GetDictionaryItem("Товары", row.Code).Name;
                var txt = string.Format(GetLocalString("#RMK/DeleteLog"), row.Code, goodName,
                    row.Quantity, row.Price, row.Amount);
                WriteToLog(txt);

                table.RemoveAt(tableRow);
                CalcAmount(table);
                // Every mark code of the good goes, since one row holds all units of a good code.
                RemoveMarkingCodes(row.Code);

                if ((bool)context["IsReturn"] && !(table.Count > 0))
                {
                    context["IsReturn"] = false;
                    context["BasisForReturn"].SetValue(null);
                    context["Client"].SetValue(null);
                    context["ClientName"] = "";
                }
            }
            SetTable(table);
        }

        private void RemoveMarkingCodes(int good)
        {
            List<KDataRow> list = GetMarkingTable();
            list.RemoveAll(r => (int) r["Good"] == good);
            SetMarkingTable(list);
        }

        /// <summary>
        /// Tells which prompts can be skipped for a pending discount: the promo code when there is
        /// no discount or "Промо-код обязателен" is off, and the password when the discount has no
        /// parent group or the parent's "Пароль" is empty. AddDiscount checks the same fields.
        /// </summary>
        [ServiceMethod]
        [Param("NewDiscount", FieldTypeId.LinkToDictionary, ObjectName = "Скидки")]
        [Param("SkipPromocode", FieldTypeId.Boolean, IsResult = true)]
        [Param("SkipPassword", FieldTypeId.Boolean, IsResult = true)]
        public void SetSkipPromocodeAndPassword(MethodContext context)
        {
            var discount = (DictionaryObject) context["NewDiscount"];
            context["SkipPromocode"] = (discount == null || !(bool) discount["Промо-код обязателен"]);
            context["SkipPassword"] = !(discount != null && discount.Parent != null) 
                || string.IsNullOrEmpty((string)discount.Parent["Пароль"]);
        }
        /// <summary>
        /// Sets the client and a display name with the client's debt appended; with no client the
        /// name is null plus an empty string, and the button shows the add caption rather than the
        /// cancel one.
        /// </summary>
        [ServiceMethod]
        public void SetClientName([ObjectName("Контрагенты")] DictionaryObject newClient,
            [ObjectName("Контрагенты")] out DictionaryObject client,  out string clientName, out string clientButtonLabel)
        {
            client = newClient;
            clientName = client?.Name + (client != null ? GetClientDebt(client.Code) : "");
            clientButtonLabel = client == null ? _clientLabel : _cancelClientLabel;
        }

        /// <summary>
        /// Sums "Долг фирмы" in "Взаиморасчеты" for the client, negates and rounds it, and returns
        /// it with a leading space in N2 format. Example: a sum of -150.5 gives " 150.50", with
        /// separators from the current culture. A zero debt or a client code of 0 or less gives an
        /// empty string.
        /// </summary>
        private string GetClientDebt(int client)
        {
            if (client <= 0) return "";

            var criteria = new QueryCriteria("Взаиморасчеты", true)
                .Sum("Долг фирмы")
                .Where("[Контрагент] = @client", client);


            var result = ExecuteQuery(criteria);
            var debt = CommonMethods.RoundSum(result.Read() ? -(decimal) result["Долг фирмы"] : 0);

            return debt != 0 ? " " + $"{debt:N2}" : "";
        }

        /// <summary>
        /// Removing a client also removes the client's own "Скидка" discount from the list, keeping
        /// the others. NewClient becomes null, and SkipClient is true when a client had been set.
        /// </summary>
        [ServiceMethod]
        [Param("Client", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты")]
        [Param("NewClient", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты", IsResult = true)]
        [Param("Discounts", FieldTypeId.Unknown, IsResult = true)]
        [Param("SkipClient", FieldTypeId.Boolean, IsResult = true)]
        public void ClearClient(MethodContext context)
        {
            if (!context["Client"].IsNull())
            {
                var client = (DictionaryObject) context["Client"];
                if (!client["Скидка"].IsNull())
                {
                    var discounts = GetDiscounts();
                    context["Discounts"].SetValue(discounts.Select(d => d.Code).Where(c => c != (int)client["Скидка"]).ToList());
                }
            }
            context["NewClient"] = null; 
            context["SkipClient"] = !context["Client"].IsNull();
        }

        [ServiceMethod]
        public void SetDiscountByClient([ObjectName("Контрагенты")] DictionaryObject client, [ObjectName("Скидки")] out DictionaryObject newDiscount,
            List<KDataRow> table, int goodPrePayment, int goodLoanPayment)
        {
            var isPayment = HasPaymentGood(table, goodPrePayment, goodLoanPayment);
            // No client discount is proposed for a receipt that holds a prepayment or loan payment
            // good.
            newDiscount = (client == null || isPayment) ? null : (DictionaryObject)client["Скидка"];
        }

        private bool HasPaymentGood(List<KDataRow> table, int goodPrePayment, int goodLoanPayment)
        {
            // False when both payment goods are unconfigured (0) or the table is null.
            return (goodPrePayment > 0 || goodLoanPayment > 0) && (table?.Any(r => (int)r["Code"] == goodPrePayment || (int)r["Code"] == goodLoanPayment) ?? false);
        }

        /// <summary>
        /// Replaces the discount list with every non-deleted, non-group discount flagged
        /// "Автоматическая", so discounts added before are dropped. An empty result is stored as
        /// null rather than as an empty list.
        /// </summary>
        [ServiceMethod]
        [Param("ShiftClosed", FieldTypeId.Boolean)]
        [Param("IsReturn", FieldTypeId.Boolean)]
        [Param("Discounts", FieldTypeId.Unknown, IsResult = true)]
        [Param("DiscountName", FieldTypeId.String, IsResult = true)]
        [Param("DiscountAmount", FieldTypeId.Decimal, IsResult = true)]
        public void AddAutoDiscounts(MethodContext context)
        {
            if ((bool)context["ShiftClosed"] || (bool)context["IsReturn"])
            {
                // Если смена закрыта, то не нужно применять автоматические скидки.
                // Если режим возрата - считаем что расчет по автоматическим скидкам уже произведен в чеке продажи и выбирать их повторно не нужно.
                return;
            }
            var criteria = CreateQueryCriteria("Скидки")
                .Select("Code")
                .WhereDictNotDeleted()
                .WhereDictIsNotGroup()
                .Where("[Автоматическая] = @IsTrue", true);

            var resultValues = ExecuteQuery(criteria);
            var discountList = new List<int>();
            while (resultValues.Read())
            {
                discountList.Add((int) resultValues["Code"]);
            }

            context["Discounts"].SetValue(discountList.Any() ? discountList : null);
            CalcDiscountName();
        }

        /// <summary>
        /// Checks the new discount's password, taken from its parent group's "Пароль", and its
        /// promo-code requirement; a failure alerts without cancelling. It then applies the list
        /// rules: no combining with or of a "Не комбинировать" discount, no duplicates, and only
        /// one prices-typed discount; a rule failure alerts and cancels. Totals are not recomputed
        /// here.
        /// </summary>
        [ServiceMethod]
        [Param("NewDiscount", FieldTypeId.LinkToDictionary, ObjectName = "Скидки")]
        [Param("Promocode", FieldTypeId.String)]
        [Param("Password", FieldTypeId.String)]
        [Param("Discounts", FieldTypeId.Unknown, IsResult = true)]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        public void AddDiscount(MethodContext context)
        {
            var discountCodes = GetDiscounts();
            if (context["NewDiscount"].IsNull())
            {
                return;
            }
            var newDiscount = ((DictionaryObject) context["NewDiscount"]).Cast<Discount>();
            if (newDiscount != null)
            {
                var password = newDiscount.Parent?["Пароль"].ToString();
                if (!string.IsNullOrEmpty(password) && (string) context["Password"] != password)
                {
                    context.Alert(GetLocalString("#RMK/WrongPasswordForDiscount"));
                    return;
                }

                if ((bool)newDiscount["Промо-код обязателен"] && string.IsNullOrEmpty((string)context["Promocode"]))
                {
                    context.Alert(GetLocalString("#RMK/NeedToEnterPromoCode"));
                    return;
                }
            }
            
            
            // Example: with list [A] where A is not combinable, any new discount is refused; an
            // empty list accepts a non-combinable discount as its first entry.
            if (discountCodes.Any(d => d.DoNotCombine)
                || discountCodes.Any() && newDiscount.DoNotCombine)
            {
                Context.Alert(GetLocalString("#RMK/DoNotCombineExists"));
                Context.Cancel("");
            }
            else if (discountCodes.Any(d => d.Code == newDiscount.Code))
            {
                Context.Alert(GetLocalString("#RMK/DiscountAlreadyExists"));
                Context.Cancel("");
            }
            else if (newDiscount.IsPricesTyped && discountCodes.Any(d => d.IsPricesTyped))
            {
                Context.Alert(GetLocalString("#RMK/PriceTypeDiscountAlreadyExists"));
                Context.Cancel("");
            }
            else
            {
                discountCodes.Add(newDiscount);
                context["Discounts"].SetValue(discountCodes.Select(d => d.Code).ToList());
            }
        }

        /// <summary>
        /// Joins the list's discount names with ", "; with no discounts the name is cleared, and an
        /// already empty name is left as it is.
        /// </summary>
        private void CalcDiscountName()
        {
            var discounts = GetDiscounts();

            if (!discounts.Any())
            {
                if (!string.IsNullOrEmpty((string)Context["DiscountName"]))
                {
                    Context["DiscountName"] = "";
                }
            }
            else
            {
                Context["DiscountName"] = string.Join(", ", discounts.Select(d => d.Name));
            }
        }

        [ServiceMethod]
        [Param("Discounts", FieldTypeId.Unknown, IsResult = true)]
        [Param("DiscountName", FieldTypeId.String, IsResult = true)]
        [Param("DiscountAmount", FieldTypeId.Decimal, IsResult = true)]
        public void ClearDiscounts(MethodContext context)
        {
            // Only the discount values are reset; the table rows and Amount are not recomputed
            // here.
            context["Discounts"].SetValue(null);
            context["DiscountName"].SetValue(null);
            context["DiscountAmount"].SetValue(0);
        }

        [ServiceMethod]
        public void SetNoPaymentGood(List<KDataRow> table, int goodPrePayment, int goodLoanPayment, out bool noPaymentGood)
        {
            noPaymentGood = !HasPaymentGood(table, goodPrePayment, goodLoanPayment);
        }

        /// <summary>
        /// Lists sale receipts from this register that hold the return good within the period, with
        /// the newest last. The first call, recognised by an empty returnGoodName, sets the period
        /// from midnight a month back to 23:59 of today and fills the good's name. Each row carries
        /// the receipt code, number, time, amount and its other goods. A last row with Guid.Empty
        /// stands for a return without a receipt, and CreateReceiptDoc stores no basis for that
        /// code.
        /// </summary>
        [ServiceMethod]
        public void FillReceiptsList(int returnGood, int pos, ref string returnGoodName, ref DateTime returnStart, ref DateTime returnEnd,
            out List<KDataRow> receiptsList)
        {
            if (string.IsNullOrEmpty(returnGoodName))
            {
                returnEnd = AppContext.NowDateTime.Date.AddDays(1).AddMinutes(-1);
                returnStart = AppContext.NowDateTime.Date.AddMonths(-1);
                returnGoodName = AppContext.Repository.GetDictionaryItem("Товары", returnGood).Name;
            }
            QueryCriteria criteria = new QueryCriteria("Продажи")
                .Select("ДатаВремя")
                .Select("Документ")
                .Where("[ДатаВремя] between @start and @end", returnStart, returnEnd)
                .Where("[Товар] = @good", returnGood)
                .Where("[ККМ] = @pos", pos)
                .Where("[Операция] = @op", 4)
                .Where("[Количество] > 0")
                .GroupBy("ДатаВремя")
                .GroupBy("Документ")
                .OrderBy("ДатаВремя");
            var result = ExecuteQuery(criteria);
            receiptsList = new List<KDataRow>();
            while (result.Read())
            {
                DocumentObject receipt = (DocumentObject)result["Документ"];
                // Lists the receipt's other goods as text, leaving out the return good, to help
                // tell receipts apart.
                var goods = receipt.Tables[0].CreateIterator().AsEnumerable().Where(t => (int) t["Товар"] != returnGood).Select(t => (string) t["Товар"]).ToList();

                var row = new KDataRow(5);
                row["Code"] = receipt.Code;
                row["Name"] = receipt.Number;
                row["Date"] = (DateTime)result["ДатаВремя"];
                row["Amount"] = receipt.Amount;
                row["Goods"] = string.Join(", ", goods);
                receiptsList.Add(row);
            }

            var emptyRow = new KDataRow(5);
            emptyRow["Code"] = Guid.Empty;
            emptyRow["Name"] = GetLocalString("#RMK/Return/WithoutReceipt");
            emptyRow["Date"] = AppContext.NowDateTime.Date;
            emptyRow["Amount"] = 0m;
            emptyRow["Goods"] = GetLocalString("#RMK/Return/ReturnWithoutReceipt");

            receiptsList.Add(emptyRow);
        }

        /// <summary>
        /// Replaces the table with the chosen receipt's lines that have a positive quantity, at
        /// their sold prices. When no document is found for the chosen code, only the return good
        /// is added, priced with no client and no discount. The table having rows then sets return
        /// mode and the basis, takes the client from the receipt and clears discounts, and totals
        /// are recomputed last.
        /// </summary>
        [ServiceMethod]
        [Param("ReceiptsList", FieldTypeId.Unknown)]
        [Param("ReceiptIndex", FieldTypeId.Int32)]
        [Param("ReturnGood", FieldTypeId.LinkToDictionary, ObjectName = "Товары")]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("BasisForReturn", FieldTypeId.LinkToDocument, ObjectName = "Чек", IsResult = true)]
        [Param("IsReturn", FieldTypeId.Boolean, IsResult = true)]
        [Param("Client", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты", IsResult = true)]
        [Param("ClientName", FieldTypeId.String, IsResult = true)]
        [Param("ClientButtonLabel", FieldTypeId.String, IsResult = true)]
        [Param("Discounts", FieldTypeId.Unknown, IsResult = true)]
        [Param("DiscountName", FieldTypeId.String, IsResult = true)]
        [Param("DiscountAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("RRN", FieldTypeId.String, IsResult = true)]
        public void FillReturnGoods(MethodContext context)
        {
            var receiptsList = (context["ReceiptsList"].GetValue() as List<KDataRow>);
            // A null or empty list, or a negative index, means nothing was chosen, so the table is
            // left untouched.
            if (CommonMethods.IsNullOrEmpty(receiptsList)) return;
            int receiptIndex = (int)context["ReceiptIndex"];
            if (receiptIndex < 0) return;

            var table = GetTable();
            table.Clear();
            var receiptId = (Guid)receiptsList[receiptIndex]["Code"];
            var receipt = AppContext.Repository.GetDocument(receiptId);
            if (receipt != null)
            {
                context["RRN"] = receipt["RRN"];
                var tableIterator = receipt.Tables[0].CreateIterator();
                while (tableIterator.Read())
                {
                    decimal qnt = (decimal) tableIterator["Количество"];
                    if (qnt <= 0)
                    {
                        continue;
                    }

                    var good = (int)tableIterator["Товар"];
                    var rest = GetRest(good);
                    var row = new ReceiptRow(AppContext, good, rest, (string) tableIterator["Товар"]["Единица измерения"],
                        (decimal) tableIterator["Цена"], qnt);

                    table.Add(row);
                }
            }
            else
            {
                context["RRN"].SetValue(null);
                var returnGood = (DictionaryObject)context["ReturnGood"];
                var price = GetPrice(returnGood.Code, null, null);
                var rest = GetRest(returnGood.Code);
                var row = new ReceiptRow(AppContext, returnGood.Code, rest, (string) returnGood["Единица измерения"], price, 1);

                table.Add(row);
            }

            // Return mode is on whenever at least one row was loaded.
            var isReturn = table.Count > 0;
            context["IsReturn"] = isReturn;
            context["BasisForReturn"].SetValue(isReturn ? receiptId : null);
            if (isReturn)
            {
                context["Client"].SetValue(receipt != null ? receipt["Контрагент"].GetValue() : null);
                context["ClientName"] = (string) context["Client"];
                context["ClientButtonLabel"] = _clientLabel;
                //Для совместимости, когда еще не переключили код получения списка скидок из рабочего места.
                context["Discounts"].SetValue(null);
                context["DiscountName"] = "";
                context["DiscountAmount"] = 0m;
            }
            //Пересчет таблицы должен идти после подстановки клиента, потому что может измениться цена.
            CalcAmount(table);
            SetTable(table);
        }

        /// <summary>
        /// Prepares payment. An empty table cancels. Bonus limits are computed, PaysTable is reset
        /// to an empty list, and prepayment and credit are offered only to a client with no payment
        /// good in the table. A table holding a payment good needs a client, exactly one row with a
        /// positive quantity and no discounts, or it alerts and cancels. CanWithoutPrintCheck comes
        /// from the user's "БезПечатиЧекаВРМК" marker or admin rights.
        /// </summary>
        [ServiceMethod]
        [Param("Table", FieldTypeId.Unknown)]
        [Param("PaysTable", FieldTypeId.Unknown, IsResult = true)]
        [Param("Client", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты")]
        [Param("Discounts", FieldTypeId.Unknown)]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2)]
        [Param("IsReturn", FieldTypeId.Boolean)]
        [Param("RestBonuses", FieldTypeId.Int32, IsResult = true)]
        [Param("AllRestBonuses", FieldTypeId.Int32, IsResult = true)]
        [Param("GoodPrePayment", FieldTypeId.LinkToDictionary, ObjectName = "Товары")]
        [Param("GoodLoanPayment", FieldTypeId.LinkToDictionary, ObjectName = "Товары")]
        [Param("CanPrepaid", FieldTypeId.Boolean, IsResult = true)]
        [Param("CanCredit", FieldTypeId.Boolean, IsResult = true)]
        [Param("HasClient", FieldTypeId.Boolean, IsResult = true)]
        [Param("CanWithoutPrintCheck", FieldTypeId.Boolean, IsResult = true)]
        public void BeforeRun(MethodContext context)
        {
            var table = GetTable();
            if (!(table.Count > 0))
            {
                context.Cancel("");
                return;
            }

            var bonuses = GetAvailableBonuses((int)context["Client"], (decimal)context["Amount"]);
            context["PaysTable"].SetValue(new List<KDataRow>());
            // A return can use no bonuses, while AllRestBonuses still reports the full balance.
            context["RestBonuses"] = (bool)context["IsReturn"] ? 0 : bonuses.ActualRestBonuses;
            context["AllRestBonuses"] = bonuses.RestBonuses;

            var hasClient = !context["Client"].IsNull();

            var canPrepaid = false;
            var canCredit = false;

            var goodPrePay = (int)context["GoodPrePayment"];
            var goodLoanPay = (int)context["GoodLoanPayment"];
            if (goodPrePay > 0 || goodLoanPay > 0)
            {
                var hasPaymentGood = table.Any(r => (r.Code == goodPrePay || r.Code == goodLoanPay) && r.Quantity > 0);
                if (hasPaymentGood)
                {
                    // Example: a client with one prepayment row and no discounts passes; a second
                    // positive row or any discount fails.
                    if (!(hasClient && table.Count(r => r.Quantity > 0) <= 1) || !context["Discounts"].IsNull())
                    {
                        context.Alert(GetLocalString("#RMK/PaymentRequirements"));
                        context.Cancel("");
                        return;
                    }
                }
                else if (hasClient)
                {
                    canPrepaid = goodPrePay > 0;
                    canCredit = goodLoanPay > 0;
                }
            }

            context["CanPrepaid"] = canPrepaid;
            context["CanCredit"] = canCredit;
            context["HasClient"] = hasClient;
            context["CanWithoutPrintCheck"] = CommonMethods.HasMarkerOrIsAdmin(AppContext.Users.CurrentUser, "БезПечатиЧекаВРМК");
        }

        /// <summary>
        /// Limits usable bonuses to a share of the whole-unit receipt amount; a constant outside 1
        /// to 100 counts as 100. Example: balance 500, amount 1234.56 and a maximum of 20 give 1234
        /// × 20 / 100 = 246 with integer division, so 246 are usable.
        /// </summary>
        private (int RestBonuses, int ActualRestBonuses) GetAvailableBonuses(int client, decimal receiptAmount)
        {
            var restBonuses = GetBonusesRest(client);
            if (restBonuses <= 0)
            {
                return (0, 0);
            }

            var maxBonuses = (int)(AppContext.Repository.GetConstants()["Максимум бонусов в чеке"]);
            maxBonuses = 0 < maxBonuses && maxBonuses <= 100 ? maxBonuses : 100; //Максимально допустимый процент списания бонусов

            var maxAvailablePercent = Convert.ToInt32(decimal.Truncate(receiptAmount)) * maxBonuses / 100;

            var actualRestBonuses = Math.Min(restBonuses, maxAvailablePercent);
            return (restBonuses, actualRestBonuses);
        }

        private int GetBonusesRest(int client)
        {
            // A client code of 0 or less has no bonuses, and no rows read also gives 0.
            if (client <= 0) return 0;

            var criteria = new QueryCriteria("Бонусы", true)
                .Sum("Бонусы")
                .Where("[Покупатель] = @client", client);

            var result = ExecuteQuery(criteria);
            return result.Read() ? (int)result["Бонусы"] : 0;
        }

        /// <summary>
        /// Adds one payment of the chosen type. OddAmount is negative while underpaid, being
        /// bonuses plus paid amounts minus Amount. Card and other non-cash payments together may
        /// not exceed Amount minus bonuses. Example: Amount 100 with 60 by card gives -40, and then
        /// 50 in cash gives +10 as change.
        /// </summary>
        [ServiceMethod]
        [Param("PayAmount", FieldTypeId.Decimal, Scale = 2)]
        [Param("PayType", FieldTypeId.Domain, ObjectName = "Типы оплат")]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2)]
        [Param("Bonuses", FieldTypeId.Int32)]
        [Param("RRN", FieldTypeId.String)]
        [Param("CardPrintLines", FieldTypeId.String)]
        [Param("PaysTable", FieldTypeId.Unknown, IsResult = true)]
        [Param("OddAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        public void AddPayment(MethodContext context)
        {
            // Если оплаченной суммы уже достаточно, новые платежи не добавляются.
            if ((decimal)context["OddAmount"] >= 0)
            {
                context.Alert(GetLocalString("#RMK/SumOfPaymentsMoreThanSumOfGoods"));
                return;
            }

            decimal payAmount = (decimal)context["PayAmount"];
            if (payAmount <= 0)
            {
                // Нет ошибок ввода, пользователь просто ничего не ввел.
                return;
            }
            // PaysTable has to be a list already; BeforeRun sets it to an empty one.
            var paysTable = (List<KDataRow>)context["PaysTable"].GetValue();
            decimal amount = (decimal)context["Amount"];
            int bonuses = (int)context["Bonuses"];
            PayTypes payType = (PayTypes)(int)context["PayType"];
            string cardPrintLines = (string)context["CardPrintLines"];
            string rrn = (string)context["RRN"];
            if (payType != PayTypes.Cash)
            {
                // Проверка на то, что сумма оплат неналичными не может быть больше чем сумма чека.
                // Здесь нет проверки на то, что сумма оплат наличными, больше чем сумма чека,
                // так как наличными можно оплатить и сдачу.
                decimal notCashSum = payAmount + paysTable.Where(r => (int)r["PayType"] != (int)PayTypes.Cash).Sum(r => (decimal)r["Amount"]);
                if (notCashSum > amount - bonuses)
                {
                    context.Alert(GetLocalString("#RMK/SumOfNotCashPaymentsCanNotMoreThanSumOfGoods"));
                    return;
                }
            }
            AddPaymentRow(paysTable, payType, payAmount, rrn, cardPrintLines);

            context["OddAmount"] = bonuses + paysTable.Sum(r => (decimal)r["Amount"]) - amount;
        }

        /// <summary>
        /// Adds a banknote's "Value" as cash. Unlike AddPayment it has no fully-paid check, so each
        /// press adds its value and the change grows.
        /// </summary>
        [ServiceMethod]
        [Param("Banknote", FieldTypeId.LinkToDictionary, ObjectName = "Купюры")]
        [Param("Bonuses", FieldTypeId.Int32)]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2)]
        [Param("PaysTable", FieldTypeId.Unknown, IsResult = true)]
        [Param("OddAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        public void AddBanknote(MethodContext context)
        {
            var banknote = (DictionaryObject)context["Banknote"];
            decimal value = (decimal)banknote["Value"];
            if (value <= 0)
            {
                // Защита, чтобы невозможно было добавитть 0 или минусовую кнопку-купюру.
                return;
            }

            var paysTable = (List<KDataRow>)context["PaysTable"].GetValue();
            decimal amount = (decimal)context["Amount"];
            int bonuses = (int)context["Bonuses"];

            AddPaymentRow(paysTable, PayTypes.Cash, value);

            context["OddAmount"] = bonuses + paysTable.Sum(r => (decimal)r["Amount"]) - amount;
        }

        /// <summary>
        /// Keeps one row per payment type: payments of the same type add up, so cash 50 then cash
        /// 20 gives one row of 70. RRN and CardPrintLines are overwritten by the latest call, and a
        /// null value becomes an empty string.
        /// </summary>
        private void AddPaymentRow(List<KDataRow> list, PayTypes payType, decimal amount, string rrn = null, string cardPrintLines = null)
        {
            var exist = list.FirstOrDefault(r => (int)r["PayType"] == (int)payType);
            var row = exist ?? new KDataRow(4);
            row["PayType"] = (int)payType;
            // A newly created row is recognised by its Amount being DBNull.Value.
            row["Amount"] = row["Amount"] == DBNull.Value ? amount : (decimal)row["Amount"] + amount;
            row["RRN"] = rrn ?? "";
            row["CardPrintLines"] = cardPrintLines ?? "";
            if (exist == null)
            {
                list.Add(row);
            }
        }

        /// <summary>
        /// Sets the bonuses to spend, only before any payment row exists and while underpaid.
        /// Example: Amount 300, a request of 500 and 246 available give 246 bonuses and an
        /// OddAmount of -54. A negative request or no balance is ignored.
        /// </summary>
        [ServiceMethod]
        public void AddBonuses(int useBonuses, int restBonuses, decimal amount, ref int bonuses,
            List<KDataRow> paysTable, ref decimal oddAmount)
        {
            if (useBonuses < 0 || restBonuses <= 0) return;

            if (oddAmount >= 0)
            {
                Context.Alert(GetLocalString("#RMK/SumOfPaymentsMoreThanSumOfGoods"));
                return;
            }
            if (paysTable.Count > 0)
            {
                Context.Alert(GetLocalString("#RMK/CanNotAddBonusesAfterPayment"));
                return;
            }

            bonuses = Math.Min(useBonuses, restBonuses);
            oddAmount = bonuses - amount;
        }

        /// <summary>
        /// Completes the sale. The shift is checked through CashiersWorkplaceAdmin, and a closed
        /// shift cancels with a message. No payments and no bonuses count as an exact cash payment
        /// of Amount, and an underpayment is refused. The receipt is then built, saved and
        /// registered, any pre-receipt is registered, the fiscal receipt is printed unless
        /// WithoutPrintCheck is set, and card slip lines are printed separately.
        /// </summary>
        [ServiceMethod]
        [Param("Pos", FieldTypeId.LinkToDictionary, ObjectName = "ККМ")]
        [Param("Store", FieldTypeId.LinkToDictionary, ObjectName = "Склады")]
        [Param("ShiftNum", FieldTypeId.Int32, IsResult = true)]
        [Param("ShiftClosed", FieldTypeId.Boolean, IsResult = true)]

        [Param("Client", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты")]
        [Param("Discounts", FieldTypeId.Unknown)]
        [Param("Promocode", FieldTypeId.String)]
        [Param("Bonuses", FieldTypeId.Int32)]
        [Param("PaysTable", FieldTypeId.Unknown)]

        [Param("Comment", FieldTypeId.String)]
        [Param("ElectronicCheck", FieldTypeId.Boolean)]

        [Param("WithoutPrintCheck", FieldTypeId.Boolean, Default = false)]
        
        [Param("IsReturn", FieldTypeId.Boolean, IsResult = true)]
        [Param("BasisForReturn", FieldTypeId.LinkToDocument, ObjectName = "Чек", IsResult = true)]

        [Param("Table", FieldTypeId.Unknown)]
        [Param("MarkingTable", FieldTypeId.Unknown)]

        [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("OddAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        
        [Param("Doc", FieldTypeId.LinkToDocument, ObjectName = "Чек", IsResult = true)]
        [Param("RRN", FieldTypeId.String, IsResult = true)]
        [Param("PreReceipt", FieldTypeId.LinkToAnyDocument, IsResult = true)]
        public void Run(MethodContext context)
        {
            decimal amount = (decimal)context["Amount"];
            decimal oddAmount = (decimal)context["OddAmount"];
            int bonuses = (int)context["Bonuses"];
            int pos = (int)context["Pos"];
            var paysTable = (List<KDataRow>)context["PaysTable"].GetValue();

            var adminServise = (CashiersWorkplaceAdmin)AppContext.Services.GetService("CashiersWorkplaceAdmin");
            adminServise.GetCurrentShift(pos, out var shiftNum, out var date, out var isClosed, out var sum, out var doclist);

            context["ShiftNum"] = shiftNum;
            context["ShiftClosed"] = isClosed;
            if (isClosed)
            {
                Context.Cancel(AppContext.Localization.GetLocalString("#RMK/ShiftClosedWarning", false));
                return;
            }

            // A default cash row for the full amount means OddAmount is 0 and there is no change.
            if (bonuses == 0 && paysTable.Count == 0)
            {
                AddPaymentRow(paysTable, PayTypes.Cash, amount);

                oddAmount = default;
                context["OddAmount"] = 0;
            }

            // A negative OddAmount means the payments and bonuses do not cover Amount.
            if (oddAmount < 0)
            {
                context.Alert(GetLocalString("#RMK/InsufficientPaymentSum"));
                context.Cancel("");
                return;
            }

            var receipt = CreateReceiptDoc(bonuses, paysTable, amount, oddAmount, out var cardPrintLines);

            EventResult result = AppContext.Repository.ProcessDocumentTo(receipt, DocumentStatus.Registered);
            // If registration is refused, the number is released, the document is saved, and it is
            // moved back to Unregistered. It is not deleted, so CreateReceiptDoc reuses it on the next
            // attempt.
            if (result.Canceled) 
            {
                receipt.TryCancelNumber();
                AppContext.Repository.SaveChanges(receipt);

                AppContext.Repository.ProcessDocumentTo(receipt, DocumentStatus.Unregistered);
                context.Alert(string.Format(GetLocalString($"#RMK/FailedToReg"), receipt, result.CancelReason));
                context.Cancel("");
                return;
            }

            // The pre-receipt is registered only after the receipt, so it drops out of
            // LoadPreReceiptsList, which lists unregistered ones, and ScanerRead no longer accepts
            // its GUID.
            if (!context["PreReceipt"].IsNull())
            {
                var preReceiptDocument = (DocumentObject) context["PreReceipt"];
                AppContext.Repository.ProcessDocumentTo(preReceiptDocument, DocumentStatus.Registered);
            }
            // Without a printable device nothing is printed, and AfterRun then finds no printed
            // documents and leaves the fiscal number unset.
            if (context.Devices.HavePrintableDevice())
            {
                if (!(bool) context["WithoutPrintCheck"])
                {
                    var document = CreatePrintDoc(receipt, cardPrintLines);
                    document.FiscalNumber = PredefinedFiscalNumber;
                    context.Devices.PrintDocument(document);
                }

                // The card slip prints even when WithoutPrintCheck is set; blank lines are dropped
                // and the slip uses DocumentType.Other, so AfterRun does not mistake it for the
                // receipt.
                if (!string.IsNullOrEmpty(cardPrintLines))
                {
                    var document = new PrintableDocument(DocumentType.Other);
                    SetCashierFields(document, AppContext);
                    foreach (var line in cardPrintLines.Split('\n').Where(s => !string.IsNullOrEmpty(s?.Trim())))
                    {
                        document.AddText(line);
                    }
                    context.Devices.PrintDocument(document);
                }
            }
        }

        /// <summary>
        /// Создает кассовый документ по переданным параметрам.
        /// Заполняет в переданном контексте поле "Doc" итоговым кассовым документом.
        /// </summary>
        private DocumentObject CreateReceiptDoc(int bonuses, List<KDataRow> paysTable, decimal amount, decimal oddAmount, out string cardPrintLines)
        {
            // Return mode gives "Тип чека" 1 and a sale gives 0; the same value later picks the
            // print document type and the printed receipt in AfterRun.
            var isSale = !(bool)Context["IsReturn"];
            var table = GetTable();
            var client = (DictionaryObject)Context["Client"];

            var receipt = (DocumentObject)Context["Doc"];
            // A receipt that is still Unregistered, for example after a failed registration or
            // after CancelRun, is reused and emptied, so a retry does not create a second
            // document.
            if (receipt != null && receipt.Status == DocumentStatus.Unregistered)
            {
                receipt.Amount = 0;
                foreach (var tableObject in receipt.Tables)
                {
                    tableObject.Clear();
                }
                receipt.DocDateTime = AppContext.NowDateTime;
            }
            else
            {
                receipt = AppContext.Repository.CreateDocument("Чек");
            }

            receipt["ККМ"] = Context["Pos"];
            receipt["Склад"] = Context["Store"];
            receipt["Смена"] = Context["ShiftNum"];
            receipt["Тип чека"] = isSale ? 0 : 1;
            // The Guid.Empty row of FillReceiptsList, a return without a receipt, stores no basis
            // receipt.
            var basisReceiptId = (Guid) Context["BasisForReturn"];
            receipt["Чек продажи"].SetValue(basisReceiptId != Guid.Empty ? (Guid?) basisReceiptId : null);
            receipt["Контрагент"].SetValue(client?.Code);
            receipt["Бонусы"] = bonuses;
            receipt["Комментарий"] = Context["Comment"];
            receipt["Электронный"] = (bool)Context["ElectronicCheck"];

            // A number is generated on every attempt, including reuse after a failed registration
            // that released the earlier one.
            receipt.GenerateNumber();

            // Table does not keep discounted values, so discounts are rebuilt here before the rows
            // are copied.
            CalcAmount(table);

            // The table holds the newest row first, so it is reversed and receipt lines follow the
            // order in which goods were added.
            foreach (var row in table.AsEnumerable().Reverse())
            {
                receipt.Tables[0].Add();
                receipt.Tables[0]["Товар"] = row.Code;
                receipt.Tables[0]["Количество"] = row.Quantity;
                receipt.Tables[0]["Сумма без скидки"] = row.Amount;
                receipt.Tables[0]["Цена"] = row.DiscountedPrice;
                receipt.Tables[0]["Сумма"] = row.DiscountedAmount;
            }

            // Writes a discount line for each receipt line with a positive reduction, using the
            // Discount of the first table row with that good, and puts the promo code on every
            // such line. A reduction that came only from rounding has no Discount, so "Скидка" is
            // left empty.
            var tableIterator = receipt.Tables[0].CreateIterator();
            while (tableIterator.Read())
            {
                var discount = (decimal)tableIterator["Сумма без скидки"] - (decimal)tableIterator["Сумма"];
                if (discount > 0)
                {
                    receipt.Tables[2].Add();
                    var discountItem = table.AsEnumerable().Where(r => r.Code == (int)tableIterator["Товар"]).Select(r => r.Discount).FirstOrDefault();
                    if (discountItem != null)
                    {
                        receipt.Tables[2]["Скидка"] = discountItem.Code;
                    }
                    receipt.Tables[2]["Сумма"] = discount;
                    receipt.Tables[2]["Промо-код"] = Context["Promocode"];
                    receipt.Tables[2]["Товар"] = tableIterator["Товар"];
                }
            }

            //Если указаны бонусы, то добавляем их в документ
            if (bonuses > 0)
            {
                decimal restBonuses = bonuses;
                //Коэффициент с учетом которого распределяем бонусы по определенным позициям.
                decimal weight = amount > 0 ? restBonuses / amount : 0;

                var tableByAmountIterator = receipt.Tables[0].CreateIterator();
                while (tableByAmountIterator.Read())
                {
                    decimal rowAmount = (decimal)tableByAmountIterator["Сумма"];
                    decimal rowBonuses = tableByAmountIterator.Position == tableByAmountIterator.Count - 1
                        ? restBonuses : CommonMethods.RoundSum(rowAmount * weight);
                    restBonuses -= rowBonuses;
                    rowAmount -= rowBonuses;
                    tableByAmountIterator["Бонусы"] = rowBonuses;
                    tableByAmountIterator["Сумма"] = rowAmount;
                    if ((decimal)tableByAmountIterator["Количество"] > 0)
                    {
                        // Корректируем цену, чтобы отнимаемые в качестве бонусов
                        // деньги не отображались как уменьшение цены позиции.
                        tableByAmountIterator["Цена"] = rowAmount / (decimal)tableByAmountIterator["Количество"];
                    }
                }
            }

            // The document amount excludes bonuses, being the money actually paid.
            receipt.Amount = amount - bonuses;

            string rrn = null;
            cardPrintLines = null;
            // Each payment row becomes a payment line. RRN and card print lines are taken from the
            // first row with a non-empty RRN.
            foreach(var paymentRow in paysTable)
            {
                receipt.Tables[1].Add();
                receipt.Tables[1]["Тип оплаты"] = (int)paymentRow["PayType"];
                receipt.Tables[1]["Сумма"] = (decimal)paymentRow["Amount"];
                if (string.IsNullOrEmpty(rrn))
                {
                    rrn = (string)paymentRow["RRN"];
                    cardPrintLines = (string)paymentRow["CardPrintLines"];
                }
            }
            if (rrn != null)
            {
                receipt["RRN"] = rrn;
                Context["RRN"] = rrn;
            }
            // Change is stored as a negative cash line, which CreatePrintDoc reads as change
            // rather than as a payment.
            if (oddAmount > 0)
            {
                receipt.Tables[1].Add();
                receipt.Tables[1]["Тип оплаты"] = (int)PayTypes.Cash;
                receipt.Tables[1]["Сумма"] = -oddAmount;
            }

            // Every recorded mark code is copied to the marking table, one row per code with
            // quantity 1.
            var tableListItem = GetMarkingTable();
            foreach (var row in tableListItem)
            {
                receipt.Tables[3].Add();
                receipt.Tables[3]["Товар"] = (int) row["Good"];
                receipt.Tables[3]["Маркировка"] = (string) row["MarkCode"];
                receipt.Tables[3]["Количество"] = (int) row["Quantity"];
            }

            AppContext.Repository.SaveChanges(receipt);
            // Doc keeps the receipt code, so a retry, CancelRun and AfterRun all work on this
            // document.
            Context["Doc"] = receipt.Code;
            return receipt;
        }

        /// <summary>
        /// Отменяет пробитие чека
        /// </summary>
        [ServiceMethod]
        [Param("Doc", FieldTypeId.LinkToDocument, ObjectName = "Чек", IsResult = true)]
        public void CancelRun(MethodContext context)
        {
            // Moving the document back to Unregistered lets the next Run reuse it in
            // CreateReceiptDoc instead of creating another receipt.
            var receipt = (DocumentObject)context["Doc"];
            AppContext.Repository.ProcessDocumentTo(receipt, DocumentStatus.Unregistered);
        }

        /// <summary>
        /// Устанавливает фискальный номер для чека, рассчитаный в ПО ККМ.
        /// Если фискальный номер уже установлен, то вызов этого метода ни к чему не приводит.
        /// </summary>
        [ServiceMethod]
        [Param("Doc", FieldTypeId.LinkToDocument, ObjectName = "Чек")]
        public void AfterRun(MethodContext context)
        {
            // Takes the first printed document whose type matches "Тип чека" and that has
            // registration lines, which tells the receipt apart from the card slip. The
            // placeholder fiscal number is replaced by the document Number; a real one is stored
            // as it is, and an empty one stores nothing.
            var doc = (DocumentObject)context["Doc"];
            if (!context.Devices.PrintedDocuments.Any()) return;

            var fiscalDocument = context.Devices.PrintedDocuments.OfType<PrintableDocument>().FirstOrDefault(d =>
                (int) d.Type == (int) doc["Тип чека"] &&
                d.Lines.OfType<RegistrationDocumentLine>().Any());
            if (!string.IsNullOrEmpty(fiscalDocument?.FiscalNumber))
            {
                doc["Фискальный номер"] = fiscalDocument.FiscalNumber == PredefinedFiscalNumber ? doc.Number : fiscalDocument.FiscalNumber;
                AppContext.Repository.SaveChanges(doc);
            }
        }

        /// <summary>
        /// Создает печатный документ по кассовому документу
        /// </summary>
        private PrintableDocument CreatePrintDoc(DocumentObject doc, string cardPrintLines)
        {
            // Builds the printable receipt from the "Receipt.rt" template. Each good gets one
            // registration line, a marked good gets one line per mark code, each positive payment
            // gets a payment line, and the discount and bonus totals go into replacement fields.
            var replaceFields = new Dictionary<string, object>();
            replaceFields.Add("CardPrintLines", cardPrintLines);
            // A user without the cashier's full name prints under his name, as SetCashierFields gives it.
            replaceFields.Add("Автор.ФИО кассира", doc["Автор"].ToString());

            var template =
                new PrintableDocumentTemplate("Receipt.rt", AppContext, doc);

            var constData = AppContext.Repository.GetConstants();
            int goodPrePayment = (int)constData["Авансовый платеж"];
            int goodLoanPayment = (int)constData["Оплата кредита"];
            int taxSystemCode = -1;
            decimal discount = 0;
            bool isPayment = false;
            var tableIterator = doc.Tables[0].CreateIterator();
            while (tableIterator.Read())
            {
                var qnt = (decimal) tableIterator["Количество"];
                var amount = (decimal) tableIterator["Сумма"];
                string goodName = (string) tableIterator["Товар"];
                int goodCode = (int)tableIterator["Товар"];
                int measurementUnit = (int)tableIterator["Товар"]["Единица измерения"]["Тег в ККМ"];

                // A good without a VAT rate gets -1 for both the rate code and the percentage.
                int vat = tableIterator["Товар"]["Ставка НДС"].IsNull()
                    ? -1
                    : (int) tableIterator["Товар"]["Ставка НДС"]["Код ставки в ККМ"];

                decimal vat1p = tableIterator["Товар"]["Ставка НДС"].IsNull()
                    ? -1
                    : (decimal)tableIterator["Товар"]["Ставка НДС"]["Процент"];

                // Lines with no quantity or no amount are not printed, yet their reduction still
                // counts toward the printed discount.
                if (qnt > 0 && amount > 0)
                {
                    var markingTable = doc.Tables[3].CreateIterator().AsEnumerable().Where(t => (int)t["Товар"] == goodCode).ToList();

                    if (markingTable.Count == 0)
                    {
                        var lineNonMarking = new RegistrationDocumentLine(goodName, qnt, (decimal)tableIterator["Цена"], amount, vat1p, vat, 1, null, PaymentObject.Commodity, PaymentMethod.FullPayment, null, null, measurementUnit);
                        // Payment goods print as a payment line with the credit or prepayment
                        // method and have the client's full name appended.
                        if (goodCode == goodLoanPayment || goodCode == goodPrePayment)
                        {
                            lineNonMarking.PaymentObject = PaymentObject.Payment; // aviable since FFD1.05
                            lineNonMarking.PaymentMethod = goodCode == goodLoanPayment ? PaymentMethod.CreditPayment : PaymentMethod.Prepayment;
                            isPayment = true;
                            if (!doc["Контрагент"].IsNull())
                            {
                                lineNonMarking.Text += string.Format(" от {0}", doc["Контрагент"]["Полное наименование"]); //aviable since FFD1.05
                            }
                        }
                        template.AddLine(lineNonMarking, (DictionaryObject)tableIterator["Товар"]);
                    }
                    else
                    {
                        // Example: 100.00 over three mark codes gives 33.33, 33.33 and then 100.00
                        // - 66.66 = 33.34 for the last line.
                        decimal itemAmount = CommonMethods.RoundSum(amount / markingTable.Count);
                        for (int i = 0; i < markingTable.Count; i++)
                        {
                            itemAmount = i < markingTable.Count - 1 ? itemAmount : amount - (itemAmount * i);

                            var marking = Marking.Create((string) markingTable[i]["Маркировка"]);
                            var lineMarking = new RegistrationDocumentLine(goodName, 1, itemAmount, itemAmount, -1, -1, 1, null, PaymentObject.Commodity, PaymentMethod.FullPayment, null, null, 0)
                            {
                                VatRate = vat1p, 
                                VatRateCode = vat,
                                MarkCode = marking.ToTag1162HexString(),
                                RawMarkCode = marking.MarkCode
                            };
                            template.AddLine(lineMarking, (DictionaryObject)tableIterator["Товар"]);
                        }
                    }
                }
                // "Сумма" is already reduced by bonuses here, so the printed discount includes
                // spent bonuses, and "ВТомЧислеБонусы" shows that share.
                discount += (decimal) tableIterator["Сумма без скидки"] - amount;
            }

            // With calcAdded false only the spent bonuses and the ending balance are filled.
            var bonusesInfo = GetBonusesInfo(doc, false);
            if (discount > 0)
            {
                replaceFields.Add("Скидка", $"{-discount:F2}");
                if (bonusesInfo.WritenOff > 0)
                {
                    replaceFields.Add("ВТомЧислеБонусы", $"{-bonusesInfo.WritenOff:F2}");
                }
            }
            if (bonusesInfo.EndRest > 0)
            {
                replaceFields.Add("БалансБонусов", $"{bonusesInfo.EndRest:D}");
            }

            decimal oddAmount = 0;
            var paymentTableIterator = doc.Tables[1].CreateIterator();
            while (paymentTableIterator.Read())
            {
                var amount = (decimal)paymentTableIterator["Сумма"];
                if (amount > 0)
                {
                    var paymentType = (PaymentType)(int)paymentTableIterator["Тип оплаты"];
                    // Payment types 012 does not know (such as SBP) keep their number: 4 is "other".
                    var line = new PaymentDocumentLine(paymentType, amount);
                    template.AddLine(line, null);
                }
                else //Суммы меньше 0 - это сдача, но при печати чека она печсатся автоматически
                {
                    oddAmount = -amount;
                }
            }

            // For ordinary sales paid partly or wholly by card, every line's payment method is
            // set to full payment, whether card is the only payment or is mixed with others.
            if (!isPayment)
            {
                var paymentLines = template.Lines.OfType<PaymentDocumentLine>().ToList();
                var hasCardOrChequeInTemplate = paymentLines.Any(l => l.Type == PaymentType.Card);
                if (hasCardOrChequeInTemplate)
                {
                    var resultedPayment = paymentLines.Any(l => l.Type != PaymentType.Card) ? PaymentMethod.FullPayment : PaymentMethod.FullPayment;
                    foreach(var line in template.Lines.OfType<RegistrationDocumentLine>())
                    {
                        line.PaymentMethod = resultedPayment;
                    }
                }
            }

            // The print document type comes from "Тип чека", which is 0 for a sale and 1 for a
            // return.
            var result = template.Generate((DocumentType)(int)doc["Тип чека"], replaceFields);
            result.TaxSystemCode = taxSystemCode;
            return result;
        }

        internal static void SetCashierFields(PrintableDocument printDoc, KAppContext appContext)
        {
            User currentUser = appContext.Users.CurrentUser;
            // A user without "ФИО кассира" prints under the user's Name.
            printDoc.CashierName = !currentUser["ФИО кассира"].IsNull() ? currentUser["ФИО кассира"].ToString() : currentUser.Name;
            printDoc.CashierInn = currentUser["ИНН кассира"].ToString();
        }

        [ServiceMethod]
        [Param("Doc", FieldTypeId.LinkToDocument, ObjectName = "Чек")]
        [Param("PrintGoodReceiptImmediately", FieldTypeId.Boolean, Default = false)]
        public void PrintGoodReceipt(MethodContext context)
        {
            var doc = (DocumentObject) context["Doc"];
            // Only a registered receipt prints; it goes through the "Чек" service's "Print"
            // method, and its reports are either sent to print at once or shown.
            if (doc == null || doc.Status != DocumentStatus.Registered) return;

            var printGoodReceiptImmediately = (bool) context["PrintGoodReceiptImmediately"];

            var service = AppContext.Services["Чек"];
            var serviceContext = service.CreateContext("Print");
            serviceContext.DocObject = doc;
            var result = service.Invoke(serviceContext);
            foreach (ReportDocument report in result.Reports)
            {
                if (printGoodReceiptImmediately)
                {
                    context.PrintReports.Add(report);
                }
                else
                {
                    context.Reports.Add(report);
                }
            }
        }

        [ServiceMethod]
        [Param("CanClose", FieldTypeId.Boolean, IsResult = true)]
        [Param("Table", FieldTypeId.Unknown)]
        public void CheckClosing(MethodContext context)
        {
            // The workplace may close only with an empty receipt table.
            context["CanClose"] = GetTable().Count == 0;
        }

        #region BonusesInfo class and related methods
        private BonusesInfo GetBonusesInfo(DocumentObject doc, bool calcAdded)
        {
            var info = new BonusesInfo();
            // Unregistered receipts, returns and receipts without a client return an empty info.
            if (doc.Status != DocumentStatus.Registered || (int) doc["Тип чека"] != 0 || doc["Контрагент"].IsNull())
            {
                return info;
            }

            var criteria = new QueryCriteria("Бонусы")
                .Sum("Бонусы")
                .Where("[Документ] = @doc", doc.Code)
                .Where("[Действие] = @action", 0);

            var result = calcAdded ? ExecuteQuery(criteria) : null;

            // The && operator skips result.Read() when calcAdded is false, so the null result is
            // never read.
            info.Added = calcAdded && result.Read() ? (int) result["Бонусы"] : 0;
            info.WritenOff = (int) doc["Бонусы"];
            info.EndRest = GetBonusesRest((int)doc["Контрагент"]);
            return info;
        }

        private class BonusesInfo
        {
            public int WritenOff { get; set; }
            public int Added { get; set; }

            public int EndRest { get; set; }

            /// <summary>
            /// True when no bonuses were spent, none were added and no balance is left.
            /// </summary>
            public bool IsEmpty => WritenOff <= 0 && Added <= 0 && EndRest <= 0;
        }
        #endregion
        #region Методы для работы с купюрой-кнопками
        /// <summary>
        /// Возвращает список кнопок с купюрами
        /// </summary>
        [ServiceMethod]
        public void GetBanknotes(out bool haveBanknotes, out int[] banknotes)
        {
            // Returns codes of non-deleted banknotes sorted by "Value" in ascending order;
            // haveBanknotes is false when there are none.
            var criteria = new QueryCriteria("Купюры")
                .Select("Code")
                .WhereDictNotDeleted()
                .OrderBy("Value");
            banknotes = AppContext.Repository.ExecuteQuery(criteria)
                .AsEnumerable()
                .Select(r => (int)r["Code"])
                .ToArray();

            haveBanknotes = banknotes.Any();
        }
        #endregion
        #endregion
        #region Методы для работы с предварительными чеками
        [ServiceMethod]
        [Param("PreReceiptsList", FieldTypeId.Unknown, IsResult = true)]
        public void LoadPreReceiptsList(MethodContext context)
        {
            List<KDataRow> list = new List<KDataRow>();
            // Only unregistered pre-receipts are listed, so those registered by Run drop out.
            DocumentsQueryTemplate criteria = new DocumentsQueryTemplate(AppContext)
                .AddDocument("Предварительный чек")
                .Select("Код")
                .Select("Дата")
                .Select("Номер")
                .Where("Статус", WhereOperation.Equal, (int) DocumentStatus.Unregistered);

            var result = AppContext.Repository.ExecuteQuery(criteria);
            while(result.Read())
            {
                var row = new KDataRow(3);
                row["Code"] = (Guid)result["Код"];
                row["Date"] = (DateTime)result["Дата"];
                row["Number"] = (string)result["Номер"];

                list.Add(row);
            }
            
            context["PreReceiptsList"].SetValue(list);
        }

        [ServiceMethod]
        [Param("PreReceiptsList", FieldTypeId.Unknown)]
        [Param("PreReceiptIndex", FieldTypeId.Int32)]
        [Param("Client", FieldTypeId.LinkToDictionary, ObjectName = "Контрагенты")]
        [Param("Discounts", FieldTypeId.Unknown)]
        [Param("Amount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("DiscountAmount", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        [Param("TableRow", FieldTypeId.Int32, IsResult = true)]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        [Param("PreReceipt", FieldTypeId.LinkToAnyDocument, IsResult = true)]
        public void FillFromPreReceipt(MethodContext context)
        {
            List<KDataRow> list = (List<KDataRow>)context["PreReceiptsList"].GetValue();
            int index = (int)context["PreReceiptIndex"];

            // An index outside the list leaves the table and PreReceipt unchanged.
            if (index >= list.Count || index < 0)
                return;

            Guid preReceiptCode = (Guid)list[index]["Code"];
            FillFromPreReceipt(preReceiptCode);
            context["PreReceipt"] = preReceiptCode;
        }

        /// <summary>
        /// Empties the table and adds each pre-receipt line through AddRow, so current prices apply
        /// rather than the saved ones, repeated goods merge, and no mark codes are recorded.
        /// </summary>
        public void FillFromPreReceipt(Guid preReceiptCode)
        {
            var preReceiptDocument = AppContext.Repository.GetDocument(preReceiptCode);

            SetTable(new List<ReceiptRow>());
            var iterator = preReceiptDocument.Tables[0].CreateIterator();
            while(iterator.Read())
            {
                decimal qnt = (decimal)iterator["Количество"];
                AddRow((DictionaryObject)iterator["Товар"], out var price, qnt);
            }
        }

        [ServiceMethod]
        [Param("Table", FieldTypeId.Unknown, IsResult = true)]
        [Param("PreReceipt", FieldTypeId.LinkToAnyDocument, IsResult = true)]
        public void SaveToPreReceipt(MethodContext context)
        {
            // Writes the table into the current pre-receipt or a new numbered one, replacing its
            // lines; the document amount is the sum of undiscounted row amounts. An empty table
            // saves nothing.
            List<ReceiptRow> list = this.GetTable();
            if (list.Count == 0)
                return;

            DocumentObject preReceipt;
            if (!context["PreReceipt"].IsNull())
            {
                preReceipt = (DocumentObject)context["PreReceipt"];
            }
            else
            {
                preReceipt = AppContext.Repository.CreateDocument("Предварительный чек");
                preReceipt.GenerateNumber();
            }

            preReceipt.Tables[0].Clear();

            preReceipt.Amount = 0;
            foreach(var row in list)
            {
                preReceipt.Tables[0].Add();
                preReceipt.Tables[0]["Товар"] = row.Code;
                preReceipt.Tables[0]["Количество"] = row.Quantity;
                preReceipt.Tables[0]["Цена"] = row.Price;
                preReceipt.Tables[0]["Сумма"] = row.Amount;

                preReceipt.Amount += row.Amount;
            }

            AppContext.Repository.SaveChanges(preReceipt);
            context.Alert(AppContext.Localization.GetLocalString("#RMK/PRSaved", false) + preReceipt.Number);
        }
        #endregion

        #region Строка чека и скидка
        /// <summary>
        /// Working form of one receipt table row; changing Price or Quantity rebuilds Amount, while
        /// the discounted values are set only by the discount methods.
        /// </summary>
        private class ReceiptRow
        {
            /// <summary>
            /// Capacity used for each KDataRow that SetTable builds.
            /// </summary>
            internal const int FieldsCount = 6;

            private decimal _quantity = 0;
            private decimal _price = 0;

            public ReceiptRow(KAppContext appContext, int code, decimal rest, string unit, decimal price, decimal qnt = 1,
                int? discount = null, decimal? discountedAmount = null)
            {
                Code = code;
                Rest = rest;
                Unit = unit;
                Price = price;
                Quantity = qnt;
                // The discount code is loaded from "Скидки"; DiscountedAmount defaults to 0 and
                // DiscountedPrice stays 0 until CalcAmount resets both.
                Discount = !discount.HasValue ? null : appContext.Repository.GetDictionaryItem("Скидки", discount.Value)?.Cast<Discount>();
                DiscountedAmount = discountedAmount.GetValueOrDefault();
            }

            public int Code { get; private set; }

            public string Unit { get; private set; }

            public decimal Quantity
            {
                get => _quantity;
                set
                {
                    _quantity = value;
                    CalcAmount();
                }
            }

            public decimal Price
            {
                get => _price;
                set
                {
                    _price = value;
                    CalcAmount();
                }
            }

            /// <summary>
            /// Public setter so that ApplySumDiscount can store the exact distributed amount after
            /// changing Price.
            /// </summary>
            public decimal Amount { get; set; }

            public decimal Rest { get; private set; }

            public decimal DiscountedAmount { get; set; }

            public decimal DiscountedPrice { get; set; }

            public Discount Discount { get; set; }

            private void CalcAmount()
            {
                // Example: 0.333 × 45.90 = 15.2847, which RoundSum rounds to the stored amount.
                Amount = CommonMethods.RoundSum(Quantity * Price);
            }
        }

        /// <summary>
        /// Typed view of a "Скидки" item made by Cast&lt;Discount&gt;(); each property reads its
        /// field again on every access.
        /// </summary>
        private class Discount : DictionaryObject
        {
            public Discount() : base("Скидки")
            {
            }

            public DiscountTypes DiscountType => (DiscountTypes)(int)this["Тип скидки"];

            public decimal Percent => (decimal)this["Процент"];

            public decimal Amount => (decimal)this["Сумма"];

            public bool IsPercentage => DiscountType == DiscountTypes.Percentage;

            public bool IsAmounted => DiscountType == DiscountTypes.Amounted;

            public bool IsPricesTyped => DiscountType == DiscountTypes.PricesTyped;

            public bool DoNotCombine => (bool)this["Не комбинировать"];
        }
        #endregion
    }
}
