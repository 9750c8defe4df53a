/*
 * Collects goods into a shared table and prints a shelf ticket for each checked row through a
 * report template. Rows come in from the initial load, a mobile terminal session, Excel data, a
 * dictionary pick or a scanned barcode, and every path ends in AddGoodsRows. That method drops
 * goods already in the table, fetches sale prices from the "Prices" service and current rests,
 * then appends rows. Other service methods edit the same table: removing, checking, recounting and
 * repricing rows. Run checks that some row is printable, then lays the tickets out in a grid sized
 * by the chosen ticket form.
 */
namespace CommonServices.Services;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Prisanix;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using static Prisanix.UI.Console;
using CellReport;
using CommonBase;
using Prisanix.Database;
using Prisanix.Metadata.Fields;

[Service(Name = "Печать ценников")]
public class PrintTickets : BaseService
{
    private BaseService PricesService => AppContext.Services["Prices"];
    /// <summary>
    /// Static, so AddGoodsRows calls from every instance of this service in the process run one at
    /// a time.
    /// </summary>
    private static readonly object SynchObject = new object();

    /// <summary>
    /// Holds the values shared by every ticket in one print run: the firm constant, the clock time
    /// taken once, and the chosen form, which may be null.
    /// </summary>
    private class BaseInfo
    {
        public string Firm { get; private set; }
        public DateTime Date { get; private set; }
        public DictionaryObject FormTicket { get; private set; }
        public BaseInfo(KAppContext appContext, DictionaryObject formTicket)
        {
            var constants = appContext.Repository.GetConstants();
            Firm = (string)constants["Фирма"];
            Date = appContext.NowDateTime;
            FormTicket = formTicket;
        }
    }

    /// <summary>
    /// One instance per printable row. Barcode starts empty so the digit test in
    /// SetTicketParameters never sees null, and a PluNumber left at 0 prints as an empty PLU.
    /// </summary>
    private class TicketInfo
    {
        public DictionaryObject Good { get; private set; }
        public decimal Price { get; set; }
        public string Barcode { get; set; }
        public int PluNumber { get; set; }
        public int Count { get; set; }

        public TicketInfo(DictionaryObject good, decimal price, int count)
        {
            Good = good;
            Price = price;
            Barcode = "";
            Count = count;
        }
    }

    /// <summary>
    /// Creates the table on first use and picks the default price type when none is given (value 0
    /// or less). Both are handed back through the ref parameters before any goods are merged in.
    /// </summary>
    [ServiceMethod]
    public void OnLoad(IEnumerable<int> goods, IEnumerable<decimal> qnts, ref int pricesType, ref KDataTable goodsTable)
    {
        goodsTable = TryCreateTable(goodsTable);
        pricesType = pricesType > 0
            ? pricesType
            : AppContext.Services.GetService<IPricesTypesDict>().GetDefaultObject();

        var goodsRows = GetGoodsRows(goods, qnts);
        if (!goodsRows.IsNullOrEmpty())
        {
            var goodsQnts = goodsRows
                .Select(r => (
                    AppContext.Repository.GetDictionaryItem("Товары", (int)r["Good"]),
                    (decimal)r["Qnt"]));

            AddGoodsRows(goodsQnts, goodsTable, pricesType);
        }
    }

    /// <summary>
    /// Pairs goods with quantities by position and sums repeated goods. For example, goods [5, 7,
    /// 5] with qnts [1, 2, 3] give {5: 4, 7: 2}. With null qnts, a zero array of the same length
    /// gives every good 0, which AddGoodsRows later turns into a count of 1.
    /// </summary>
    private List<KDataRow> GetGoodsRows(IEnumerable<int> goods, IEnumerable<decimal> qnts)
    {
        if (goods.IsNullOrEmpty())
            return null;

        var qntsEnumerator = (qnts ?? new decimal[goods.Count()])
            .GetEnumerator();
        qntsEnumerator.Reset();

        var goodsQnts = new Dictionary<int, decimal>();
        foreach (var g in goods)
        {
            qntsEnumerator.MoveNext();
            // A good not yet seen leaves qnt at 0, so the first occurrence just stores its own
            // quantity.
            goodsQnts.TryGetValue(g, out decimal qnt);
            goodsQnts[g] = qnt + qntsEnumerator.Current;
        }

        var goodsRows = new List<KDataRow>();
        foreach (var it in goodsQnts)
        {
            var row = new KDataRow(2);
            row["Good"] = it.Key;
            row["Qnt"] = it.Value;

            goodsRows.Add(row);
        }

        return goodsRows;
    }

    /// <summary>
    /// Code is the primary key. AddGoodsRows depends on this, because its duplicate check calls
    /// Rows.Contains with a good's code. The defaults make new rows checked, with a rest of 0 and a
    /// count of 1.
    /// </summary>
    private static KDataTable TryCreateTable(KDataTable table)
    {
        if (table == null)
        {
            table = new KDataTable();
            table.PrimaryKey = new[]
            {
                table.Columns.Add("Code", typeof(int))
            };
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Checked", typeof(bool)).DefaultValue = true;
            table.Columns.Add("Price", typeof(decimal));
            table.Columns.Add("Rest", typeof(decimal)).DefaultValue = 0;
            table.Columns.Add("Count", typeof(int)).DefaultValue = 1;
        }
        return table;
    }

    [ServiceMethod]
    public void Run(
        KDataTable goodsTable,
        [ObjectName("Формы ценников")] DictionaryObject formTicket,
        BaseObject caller, bool splitTickets)
    {
        // The filter is set only to count printable rows and is cleared again right away.
        // GetTicketInfos reads DefaultView and does its own filtering.
        goodsTable.DefaultView.RowFilter = "[Checked] = 'true' and [Count] > 0";
        if (goodsTable.DefaultView.Count <= 0)
            Context.Console.Write("Необходимо подобрать, отметить товары для печати или указать количество ценников.");
        goodsTable.DefaultView.RowFilter = "";

        // Any message in the console stops the run, not only the one written just above.
        if (Context.Console.GetMessages().Any())
            return;

        var baseInfo = new BaseInfo(AppContext, formTicket);
        BuildReportDocument(goodsTable, baseInfo, caller, splitTickets);
    }

    /// <summary>
    /// Lays tickets out left to right, three across and seven down by default, unless the form
    /// supplies its own sizes and template name. The loaded template stream is used only to confirm
    /// the resource exists and is not empty. Mobile clients get a report from CreatePrintReport
    /// instead of CreateReport.
    /// </summary>
    private void BuildReportDocument(
        KDataTable table,
        BaseInfo baseInfo,
        BaseObject caller, bool splitTickets)
    {
        var ticketInfos = GetTicketInfos(table);
        if (ticketInfos.Count <= 0)
            return;

        var ticketByWith = 3;
        var ticketByHeigth = 7;
        var ticketTemplateName = "Ценник.tcrp";
        if (baseInfo.FormTicket != null)
        {
            ticketByWith = (int)baseInfo.FormTicket["Ценников по ширине"];
            ticketByHeigth = (int)baseInfo.FormTicket["Ценников по высоте"];
            ticketTemplateName = (string)baseInfo.FormTicket["Шаблон ценника"];
        }
        var fs = AppContext.Resources.GetResourceAsStream(ticketTemplateName);
        if(fs == null || fs.Length <= 0)
        {
            Context.Console.Write($"Не найден шаблон ценника с именем '{ticketTemplateName}'.");
            return;
        }

        var rep = !Context.IsMobileClient
            ? CreateReport(ticketTemplateName)
            : CreatePrintReport(ticketTemplateName);

        // The width index counts tickets placed, and each multiple of the width starts a new row
        // section. The height index counts rows. With the defaults 3 and 7, the 22nd ticket has
        // width index 21 and height index 7, so a page break comes before its row.
        int ticketByWidthIndex = 0;
        int ticketByHeigthIndex = 0;

        foreach (var info in ticketInfos)
        {
            for (var i = 0; i < info.Count; i++)
            {
                // перевод строки
                if (ticketByWidthIndex % ticketByWith == 0)
                {
                    // перевод страниц
                    if (ticketByHeigthIndex > 0 && ticketByHeigthIndex % ticketByHeigth == 0)
                        rep.AddPageBreak();
                    rep.AddSection("Ценник");
                    ticketByHeigthIndex++;
                }
                else
                    rep.JoinSection("Ценник");

                SetTicketParameters(rep, baseInfo, info, caller);
                ticketByWidthIndex++;
            }
            // With splitTickets, each good except the last is followed by a break, an empty
            // section and another break. Both counters are then reset so the next good starts its
            // grid from the top. The test compares TicketInfo references.
            if (splitTickets && info != ticketInfos.LastOrDefault())
            {
                rep.AddPageBreak();
                rep.AddSection("Пусто");
                rep.AddPageBreak();
                ticketByWidthIndex = 0;
                ticketByHeigthIndex = 0;
            }
        }

        try
        {
            // Pads with empty sections up to the width, counting from all tickets placed since the
            // last reset. For example, width 3 with one ticket runs i from 2 to 3 and adds two
            // blanks. An ApplicationException from JoinSection ends the padding without any
            // message.
            for (var i = ticketByWidthIndex + 1; i <= ticketByWith; i++)
                rep.JoinSection("Пусто");
        }
        catch (ApplicationException)
        { }
    }

    /// <summary>
    /// Rows must be checked and have Count above 0. Each row loads its good from the dictionary.
    /// Barcodes and PLU numbers are then fetched in one query each for all goods, and goods without
    /// either keep "" and 0.
    /// </summary>
    private List<TicketInfo> GetTicketInfos(KDataTable table)
    {
        var ticketInfos = table.DefaultView
            .ToTable()
            .AsEnumerable()
            .Where(r => (bool)r["Checked"] && (int)r["Count"] > 0)
            .Select(r => new TicketInfo(
                AppContext.Repository.GetDictionaryItem("Товары", (int)r["Code"]),
                (decimal)r["Price"],
                (int)r["Count"]))
            .ToList();

        if (ticketInfos.Count <= 0)
            return ticketInfos;

        var goods = ticketInfos.Select(i => i.Good.Code).ToList();
        var goodsBarcodes = GetGoodsBarcodes(goods);
        var goodsPluNumbers = GetGoodsPluNumbers(goods);

        foreach (var info in ticketInfos)
        {
            if (goodsBarcodes.TryGetValue(info.Good.Code, out string barcode))
                info.Barcode = barcode;
            if (goodsPluNumbers.TryGetValue(info.Good.Code, out int pluNumber))
                info.PluNumber = pluNumber;
        }

        return ticketInfos;
    }

    /// <summary>
    /// Ordering by Owner keeps each good's barcodes together, so the loop keeps only the first
    /// barcode per good. The order among one good's barcodes is not set by this query.
    /// </summary>
    private Dictionary<int, string> GetGoodsBarcodes(IEnumerable<int> goods)
    {
        var qc = new QueryCriteria("Штрихкоды")
            .Select("Owner")
            .Select("Name");
        qc.WhereIn("Owner", goods);
        qc = qc.WhereDictNotDeleted();
        qc = qc.OrderBy("Owner");

        var r = ExecuteQuery(qc);
        var barcodes = new Dictionary<int, string>();

        int currGood = 0;
        while (r.Read())
        {
            int goodCode = (int)r["Owner"];
            // The comparison only catches a change of owner. Without the OrderBy, a good whose
            // rows were split up would reach Add twice and throw on the duplicate key.
            if (currGood != goodCode)
            {
                barcodes.Add(goodCode, (string)r["Name"]);
                currGood = goodCode;
            }
        }
        return barcodes;
    }

    private Dictionary<int, int> GetGoodsPluNumbers(IEnumerable<int> goods)
    {
        // Same first-row-per-good scan as GetGoodsBarcodes. The added order by Code makes the
        // scale record with the lowest Code supply the PLU number.
        var qc = new QueryCriteria("Весы товаров")
            .Select("Owner")
            .Select("Номер PLU");
        qc.WhereIn("Owner", goods);
        qc = qc.WhereDictNotDeleted();
        qc = qc.OrderBy("Owner");
        qc = qc.OrderBy("Code");

        var r = ExecuteQuery(qc);
        var barcodes = new Dictionary<int, int>();

        int currGood = 0;
        while (r.Read())
        {
            int goodCode = (int)r["Owner"];
            if (currGood != goodCode)
            {
                barcodes.Add(goodCode, (int)r["Номер PLU"]);
                currGood = goodCode;
            }
        }
        return barcodes;
    }

    private void SetTicketParameters(
        ReportDocument rep,
        BaseInfo baseInfo,
        TicketInfo info,
        BaseObject caller)
    {
        rep.SetParameter("Фирма", baseInfo.Firm);
        rep.SetParameter("Дата", baseInfo.Date);
        rep.SetParameter("Единица", info.Good["Единица измерения"]);
        // The good becomes the section's object. The caller, when given, is bound under the name
        // "Caller" for the template to use.
        rep.SetSectionObject(info.Good);

        if (caller != null)
        {
            rep.SetSectionObject("Caller", caller);
        }

        // Only all-digit barcodes get a specific symbology, chosen by length: 13 gives EAN13, 12
        // gives UPCA, and 8 gives UPCE when it starts with '0' and EAN8 otherwise. Anything else,
        // including an empty barcode (All is true but length 0), stays Code128.
        var type = "Code128";
        if (info.Barcode.All(Char.IsDigit))
        {
            switch (info.Barcode.Length)
            {
                case 13:
                    type = "EAN13";
                    break;
                case 12:
                    type = "UPCA";
                    break;
                case 8:
                    type = info.Barcode[0] == '0' ? "UPCE" : "EAN8";
                    break;
            }
        }
        rep.SetParameter("ТипШК", type);
        rep.SetParameter("Штрихкод", info.Barcode);
        rep.SetParameter("Цена", info.Price);
        // Splits the price into whole and fractional parts. For example, 12.34 gives 12 and 34.
        var rub = decimal.Truncate(info.Price);
        rep.SetParameter("ЦенаРуб", rub);
        rep.SetParameter("ЦенаКоп", decimal.Truncate((info.Price - rub) * 100));
        rep.SetParameter("Валюта", CurrencyToString.GetShortCurrencyName());

        rep.SetParameter(
            "Номер PLU",
            info.PluNumber > 0 ? $"{info.PluNumber}" : "");
    }


    /// <summary>
    /// An empty set from the terminal session raises an alert. Otherwise each pair is a good code
    /// and a quantity.
    /// </summary>
    [ServiceMethod]
    public void AddFromTerminal(string sessionId, int pricesType, ref KDataTable goodsTable)
    {
        var goodsPairs = AppContext.Services.GetService<IMobileTerminalService>().GetSetOfGoods(sessionId);

        if (goodsPairs.Count == 0)
        {
            Context.Alert(GetLocalString("#Common/DataFromTerminalIsUnavailable"));
            return;
        }

        var goodsQnts = goodsPairs
            .Select(t => (
                AppContext.Repository.GetDictionaryItem("Товары", t.Item1),
                t.Item2));

        AddGoodsRows(goodsQnts, goodsTable, pricesType);
    }

    [ServiceMethod]
    [Param("ExcelData", FieldTypeId.Unknown)]
    [Param("GoodsTable", FieldTypeId.Unknown, IsResult = true)]
    public void AddFromExcel(MethodContext context)
    {
        var o = context["ExcelData"].GetValue();
        // Accepts either a KDataTable or a plain DataTable as the Excel data.
        var t = o as KDataTable ?? KDataTable.FromDataTable(o as DataTable);

        var goodsTable = context["GoodsTable"].GetValue() as KDataTable;
        if (t == null || goodsTable == null || t.Columns.Count == 0)
            return;

        var goodsQnts = new List<(DictionaryObject, decimal)>();

        // The first column's header names the good field to match, and its cell is the value
        // searched for. The second column is the quantity. A header containing brackets is
        // rejected because the name is placed inside [ ] in the filter text.
        var searchColumn = t.Columns[0].Name;
        if (searchColumn == null || searchColumn.IndexOfAny(new[] { '[', ']' }) >= 0)
            return;

        foreach (var r in t.Rows)
        {
            var query = CreateQueryCriteria("Товары")
                .WhereDictIsNotGroup()
                .WhereDictNotDeleted()
                .Where($"[{searchColumn}] = @search", t.GetValue(r, 0));

            var qr = ExecuteQuery(query);
            // Only the first matching good is taken. Values that match nothing are reported in the
            // console and skipped.
            if (qr.Read())
            {
                goodsQnts.Add((
                    (DictionaryObject)qr.GetCurrent(),
                    t.GetValue(r, 1).ToDecimal()));
            }
            else
            {
                var getCurrent = t.GetValue(r, 0);
                context.Console.Write(String.Format("Товар со свойством {0}: {1} не найден.", searchColumn, getCurrent));
            }
        }

        // Price type 0 and skipNoPrice are passed here, so imported goods are added even when no
        // price is found.
        AddGoodsRows(goodsQnts, goodsTable, 0, true);
    }

    [ServiceMethod]
    public void OnGoodSelect(
        [ObjectName("Товары")] DictionaryObject good,
        IEnumerable<int> goodsCodes,
        int pricesType,
        ref KDataTable goodsTable)
    {
        if (good == null && goodsCodes.IsNullOrEmpty())
            return;

        // A single good takes precedence over goodsCodes. A group is replaced by all its
        // non-group, non-deleted descendants, sorted by name.
        DictionaryObject[] selectedGoods = good != null ? new[] { good } : goodsCodes
            .Select(c => AppContext.Repository.GetDictionaryItem("Товары", c))
            .ToArray();

        if (good != null && good.IsGroup)
        {
            var query = new QueryCriteria(good.ObjectName)
                .WhereDictIsNotGroup()
                .WhereDictNotDeleted()
                .WhereIn("Code", QueryHelper.GetAllCodes(AppContext, good.ObjectName, new[] { good.Code }))
                .OrderBy("Name");

            var qr = ExecuteQuery(query);

            selectedGoods = qr.AsEnumerable()
                .Select(r => (DictionaryObject)r.GetCurrent())
                .ToArray();
        }

        var table = goodsTable;

        // Quantity zero makes every selected good get a count of 1.
        AddGoodsRows(
            selectedGoods.Select(g => (g, decimal.Zero)),
            table, pricesType);
    }

    /// <summary>
    /// Skips goods already in the table (by primary key) and repeats in the input, where the first
    /// occurrence wins. The Where filter runs inside the lock when ToList enumerates it. Prices and
    /// rests are fetched once for the whole batch.
    /// </summary>
    private void AddGoodsRows(
        IEnumerable<(DictionaryObject, decimal)> goodsQnts,
        KDataTable table,
        int pricesType,
        bool skipNoPrice = false)
    {
        //решает проблему, когда в скорости добавляются одни и те же записи по несколько раз
        lock (SynchObject)
        {

            var selectedGoods = goodsQnts
                .Where(t => !table.Rows.Contains(t.Item1.Code))
                .GroupBy(t => t.Item1.Code)
                .Select(g => g.First())
                .ToList();

            if (selectedGoods.Count <= 0)
                return;

            var ids = selectedGoods
                .Select(t => t.Item1.Code)
                .ToList();

            var prices = GetPrices(ids, pricesType);
            var rests = GetRests(ids);

            foreach (var pair in selectedGoods)
            {
                var good = pair.Item1;

                prices.TryGetValue(good.Code, out decimal price);
                // A missing price reads as 0. Unless skipNoPrice is set, such goods are reported
                // and left out.
                if (price <= 0 && !skipNoPrice)
                {
                    WritePriceNotFound(good.Name);
                    continue;
                }

                // Convert.ToInt32 rounds a decimal half to even, so 2.5 becomes 2 and 3.5 becomes
                // 4. A result of 0 or less is stored as 1.
                var count = Convert.ToInt32(pair.Item2);

                var row = table.NewRow();
                row["Code"] = good.Code;
                row["Name"] = good.ToString();
                row["Price"] = price;
                row["Count"] = count > 0 ? count : 1;

                table.Rows.Add(row);

                // Rest is filled only after the row is added. Goods with no rest record keep the
                // column default of 0.
                if (rests.TryGetValue(good.Code, out decimal rest))
                    row["Rest"] = rest;
            }
        }
    }

    private void WritePriceNotFound(string good)
    {
        Context.Console.Write("Для товара '" + good + "' не определена цена.");
    }

    /// <summary>
    /// Calls the prices service's GetSalePrices method with caching turned off and casts its Result
    /// to a code-to-price map. Callers treat a good missing from the map as price 0.
    /// </summary>
    private Dictionary<int, decimal> GetPrices(IEnumerable<int> goods, int pricesType)
    {
        var ctx = PricesService.CreateContext("GetSalePrices", new
        {
            Goods = goods,
            PricesType = pricesType,
        });
        ctx.NoCache = true;

        var resp = PricesService.Invoke(ctx);

        return (Dictionary<int, decimal>)resp["Result"].GetValue();
    }

    /// <summary>
    /// Sums each good's quantity in the rest register as of the current time, giving one entry per
    /// good.
    /// </summary>
    private Dictionary<int, decimal> GetRests(IEnumerable<int> goods)
    {
        var q = CreateRestQuery("Остатки товаров")
            .Select("Товар")
            .Sum("Количество")
            .WhereIn("Товар", goods)
            .OnDate(AppContext.NowDateTime)
            .OrderBy("Товар");

        var r = ExecuteQuery(q);

        return r
            .AsEnumerable()
            .ToDictionary(
                key => (int)key["Товар"],
                elem => (decimal)elem["Количество"]);
    }

    [ServiceMethod]
    public void RemoveGoodRow(
        ref KDataTable goodsTable,
        int goodsTableRow,
        IEnumerable<int> selectedRows)
    {
        // The single index is used only when nothing is selected and it falls inside the table.
        if (selectedRows.IsNullOrEmpty() && 0 <= goodsTableRow && goodsTableRow < goodsTable.Rows.Count)
        {
            goodsTable.Rows.RemoveAt(goodsTableRow);
        }
        else if (!selectedRows.IsNullOrEmpty())
        {
            var table = goodsTable;
            // Selected values are DefaultView positions. They are mapped to rows before any
            // removal so that removing one row cannot shift the positions of the others.
            var rows = selectedRows
                .Select(r => table.DefaultView[r].Row)
                .ToArray();
            foreach (var r in rows)
            {
                goodsTable.Rows.Remove(r);
            }
        }
    }

    [ServiceMethod]
    public void ClearGoodsTable(ref KDataTable goodsTable)
    {
        goodsTable.Clear();
    }

    [ServiceMethod]
    public void CheckAll(
        ref KDataTable goodsTable, IEnumerable<int> selectedRows)
    {
        // Positions are counted in DefaultView order. With no selection every row is checked;
        // otherwise only the selected positions are checked and all other rows are unchecked.
        int currInListIndex = 0;
        foreach (var goods in goodsTable.DefaultView)
        {
            goods["Checked"] = false;
            if (selectedRows.IsNullOrEmpty() || selectedRows.Contains(currInListIndex))
                goods["Checked"] = true;
            currInListIndex++;
        }
    }

    [ServiceMethod]
    public void UncheckAll(
        ref KDataTable goodsTable, IEnumerable<int> selectedRows)
    {
        // Unlike CheckAll, rows outside the selection keep their current state.
        int currInListIndex = 0;
        foreach (var goods in goodsTable.DefaultView)
        {
            if (selectedRows.IsNullOrEmpty() || selectedRows.Contains(currInListIndex))
                goods["Checked"] = false;
            currInListIndex++;
        }
    }

    [ServiceMethod]
    public void CheckWithRest(
        ref KDataTable goodsTable)
    {
        // A row counts as in stock when its rest is at least 0.001.
        foreach (var goods in goodsTable.Rows)
            goods["Checked"] = (decimal)goods["Rest"] >= 0.001m;
    }

    [ServiceMethod]
    public void SetCountEqualRest(
        ref KDataTable goodsTable)
    {
        foreach (var goods in goodsTable.Rows)
        {
            // A negative rest gives 0. A rest above 1 is rounded away from zero, so 2.5 becomes 3.
            // A rest from 0 to 1 gives 1, so even goods with no stock still print one ticket.
            var count = (decimal)goods["Rest"];
            goods["Count"] = count < 0
                                ? 0
                                : count > 1
                                ? Convert.ToInt32(decimal.Round(count, 0, MidpointRounding.AwayFromZero))
                                : 1;
        }
    }

    [ServiceMethod]
    public void PricesTypeChanged(
        ref KDataTable goodsTable,
        int pricesType)
    {
        if (goodsTable == null)
            return;

        // Every row is repriced with the new type. A good with no price gets 0 and a console
        // message, and stays in the table.
        var goods = goodsTable.AsEnumerable()
            .Select(r => (int)r["Code"])
            .ToList();

        if (goods.Any())
        {
            var prices = GetPrices(goods, pricesType);
            foreach (var row in goodsTable.Rows)
            {
                prices.TryGetValue((int)row["Code"], out decimal price);
                row["Price"] = price;
                if (price <= 0)
                    WritePriceNotFound((string)row["Name"]);
            }

            Context.Console.Write("Цены обновлены в соответствии с типом цен.");
        }
    }

    [ServiceMethod]
    public void ScanerRead(ref KDataTable goodsTable, int pricesType, string scanerData)
    {
        if (string.IsNullOrEmpty(scanerData))
            return;

        // Takes one exact match if there is one, else every good in the match table. If neither
        // exists, the error reason is shown, but only when the search flagged an error.
        var barcodeSearch = BarcodeSearch.FindGoods(AppContext, scanerData, true);

        IEnumerable<(DictionaryObject, decimal)> goodsQnts = null;
        if (barcodeSearch?.Good != null)
        {
            goodsQnts = new[] { (barcodeSearch.Good, decimal.Zero) };
        }
        else if (barcodeSearch?.Table != null)
        {
            goodsQnts = barcodeSearch.Table
                .Select(r => AppContext.Repository.GetDictionaryItem("Товары", (int)r["Code"]))
                .Select(g => (g, decimal.Zero)).ToArray();
        }

        if (goodsQnts != null)
        {
            AddGoodsRows(goodsQnts, goodsTable, pricesType);
        }
        else if (barcodeSearch?.Error ?? false)
        {
            Context.Alert(barcodeSearch.ErrorReason);
        }
    }
}
