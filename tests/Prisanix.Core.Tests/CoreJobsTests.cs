/*
 * Small unit tests across the core library. They cover the JavaScript engines behind reports and
 * forms, amounts in words, Excel import, cron scheduling and event delivery. They also cover form
 * property arithmetic, SQL LIKE matching, SQL generation, and the serialization of query criteria
 * and storage metadata. Each test builds its inputs in memory; MakeXlsx writes a minimal workbook
 * package, so ParseExcelData is tested without a file on disk. A test that changes the
 * process-wide culture restores it in finally.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using NiL.JS.Core;
using Prisanix;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Query;
using Prisanix.Scheduler;
using Prisanix.Scripts;
using Prisanix.UI;
using Xunit;

namespace Prisanix.Core.Tests;

public class CoreJobsTests
{
    [Fact]
    public void ReportScript_RunsMethodWithParameters()
    {
        // A FormContext built with null serves here only as a holder of typed properties that
        // scripts and the indexer read.
        var p = new FormContext(null);
        p.AddProperty(new DecimalField("Price", "Price", 18, 2));
        p.AddProperty(new IntField("Qty", "Qty"));
        p["Price"] = 2.5m;
        p["Qty"] = 4;

        // The script uses the helper div as well as the parameters. 2.5 × 4 = 10, plus div(10, 4)
        // = 2.5, gives 12.5, so div must divide without truncating to an integer.
        var result = ReportScriptEngine.Run("function Total(p) { return p.Price * p.Qty + div(10, 4); }", "Total", p, null);

        Assert.Equal(12.5, Convert.ToDouble(result.ReturnValue));
    }

    [Fact]
    public void FormScript_ReadsAndWritesFormParameters()
    {
        var form = new FormContext(null);
        form.AddProperty(new IntField("Qty", "Qty"));
        form.AddProperty(new IntField("Total", "Total"));
        form["Qty"] = 3;

        var global = new GlobalContext();
        var engine = new Context(global);
        // Wrapping the form in PrisanixJsValue lets the script see its properties as param.Qty and
        // param.Total, and the script's writes go back to the form.
        engine.DefineVariable("param", false).Assign(new PrisanixJsValue(global, form));
        // 3 × 7 = 21 is stored in Total, and the value of the whole expression is 21 + 1 = 22.
        var value = engine.Eval("param.Total = param.Qty * 7; param.Total + 1").GetNetValue();

        Assert.Equal(22, Convert.ToInt32(value));
        Assert.Equal(21, Convert.ToInt32(form["Total"]));
    }

    [Fact]
    public void AmountInWords_WritesRublesAndKopecks()
    {
        var saved = CultureInfo.CurrentCulture;
        try
        {
            // The words depend on the current culture, so Russian is set for the call and the old
            // culture is restored in finally for later tests.
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            var text = CurrencyToString.GetString(1234.56m, "RUB");
            Assert.StartsWith("Одна тысяча двести тридцать четыре рубля 56", text);
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    [Fact]
    public void ParseExcelData_UsesFirstRowAsColumnNames()
    {
        // The repeated header Code is expected to become Code1. Numbers come back as doubles, so 8
        // is compared as 8.0.
        var table = Utils.ParseExcelData(MakeXlsx(new[] { "Code", "Name", "Code" }, new object[] { 7, "Молоко", 8 }));

        Assert.Equal(new[] { "Code", "Name", "Code1" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Single(table.Rows);
        Assert.Equal("Молоко", table.Rows[0]["Name"]);
        Assert.Equal(8.0, Convert.ToDouble(table.Rows[0]["Code1"]));
    }

    [Fact]
    public void Scheduler_ComputesNextRunForMinuteAndSecondCron()
    {
        // The offset is taken from the local zone at that moment, so the DateTime parts compared
        // below are local times.
        var now = new DateTimeOffset(2026, 5, 4, 10, 7, 30, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 5, 4, 10, 7, 30)));
        var scheduler = SchedulerService.Instance;

        // At 10:07:30 a five-minute field next fires at 10:10:00.
        Assert.Equal(now.Date.AddHours(10).AddMinutes(10), scheduler.GetNextOccurrence(now, "*/5 * * * *")?.DateTime);
        // The longer expression is read with a leading seconds field, every 15 seconds, giving
        // 10:07:45; the trailing extra field does not stop the parse.
        Assert.Equal(now.Date.AddHours(10).AddMinutes(7).AddSeconds(45), scheduler.GetNextOccurrence(now, "*/15 * * * * * extra")?.DateTime);
    }

    [Fact]
    public void EventManager_DeliversOnlySubscribedEvents()
    {
        var events = new TestEventManager();
        var cash = new Subscriber(new[] { "CashOpened" });
        // A subscriber whose Events is null receives every event.
        var all = new Subscriber(null);
        events.AddSubscriber(cash);
        events.AddSubscriber(all);

        // The assertions follow straight after RaiseEvent, so delivery is expected to finish
        // before it returns; Tag travels with the event.
        events.RaiseEvent(new EventData("CashOpened") { Tag = 5 });
        events.RaiseEvent(new EventData("Other"));

        Assert.Equal(new[] { "CashOpened" }, cash.Received.Select(e => e.EventName));
        Assert.Equal(5, cash.Received[0].Tag);
        Assert.Equal(new[] { "CashOpened", "Other" }, all.Received.Select(e => e.EventName));
    }

    [Fact]
    public void DecimalProperty_ComparesWithInteger()
    {
        var p = new FormContext(null);
        p.AddProperty(new DecimalField("Price", "Price", 18, 2));
        p["Price"] = 2.5m;

        // The indexer's value compares directly with int literals: 2.5 lies between 2 and 3.
        Assert.True(p["Price"] > 2);
        Assert.True(p["Price"] < 3);
    }

    [Fact]
    public void SqlLike_MatchesWildcardsAndWholeText()
    {
        // In this dialect * matches any run and ? matches one character, and [a-] is a set that
        // contains a. The whole text must match, so ab does not match abb.
        Assert.True(SqlLikeStringUtilities.SqlLike("*aab", "aaaaab"));
        Assert.True(SqlLikeStringUtilities.SqlLike("*?c", "abc"));
        Assert.True(SqlLikeStringUtilities.SqlLike("x[a-]", "xa"));
        Assert.False(SqlLikeStringUtilities.SqlLike("ab", "abb"));
    }

    [Fact]
    public void SelectSql_WithoutConditionField_SelectsAllRowsInOrder()
    {
        // With a null condition field, both helpers leave out WHERE and keep only ORDER BY.
        Assert.Equal("SELECT * FROM doc ORDER BY Num", SqlHelper.GenerateSelectSql("doc", (string)null, null, "Num").Sql);
        Assert.Equal("SELECT * FROM doc ORDER BY Num", Helper.GenerateSelectSql("doc", (string)null, null, "Num").Sql);
    }

    [Fact]
    public void QueryCriteria_WithInList_RoundTripsThroughFastBinary()
    {
        // Running KApp's type initializer readies the serializer before the round trip.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(KApp).TypeHandle);
        var back = new QueryCriteria("Goods").WhereIn("Code", new[] { 1, 2 }).ToFastBinary().FromFastBinary<QueryCriteria>();

        // The IN values come back as boxed ints, in their original order.
        Assert.Equal(new object[] { 1, 2 }, ((QueryCriteria.WhereInData)back.WhereDatas.Single()).Values);
    }

    [Fact]
    public void StorageMetadata_RoundTripsThroughJson()
    {
        // Only TableName and LocalName are checked after the JSON round trip.
        var json = System.Text.Json.JsonSerializer.Serialize(new StorageMetadata("Stock", "Остатки", "ctx", "aux_stock", false, false, null, null));
        var back = System.Text.Json.JsonSerializer.Deserialize<StorageMetadata>(json);

        Assert.Equal(("aux_stock", "Остатки"), (back.TableName, back.LocalName));
    }

    /// <summary>
    /// The derived class exists only to build an EventManager with a null argument.
    /// </summary>
    private sealed class TestEventManager() : EventManager(null);

    private sealed class Subscriber(IEnumerable<string> events) : IEventSubscriber
    {
        public List<EventData> Received { get; } = new();
        public IEnumerable<string> Events => events;
        public void EventReceived(EventData data) => Received.Add(data);
    }

    /// <summary>Builds a one-sheet .xlsx: a header row and one data row.</summary>
    private static byte[] MakeXlsx(string[] header, object[] row)
    {
        // Strings are written as inline strings, so no shared strings part is needed. Other values
        // use the invariant culture, so a decimal point is always a dot.
        static string Cell(string col, int r, object v) => v is string s
            ? $"<c r=\"{col}{r}\" t=\"inlineStr\"><is><t>{s}</t></is></c>"
            : $"<c r=\"{col}{r}\"><v>{Convert.ToString(v, CultureInfo.InvariantCulture)}</v></c>";
        // Column letters are 'A' plus the cell index, so a row can hold at most 26 cells.
        static string Row(int r, object[] values) => $"<row r=\"{r}\">" + string.Concat(values.Select((v, i) => Cell(((char)('A' + i)).ToString(), r, v))) + "</row>";

        // These are the minimum package parts: content types, the root relationship to the
        // workbook, the workbook with one sheet, and its relationship to sheet1.
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
            ["_rels/.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            ["xl/workbook.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
            ["xl/worksheets/sheet1.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" + Row(1, header) + Row(2, row) + "</sheetData></worksheet>",
        };
        using var ms = new MemoryStream();
        // leaveOpen true keeps ms usable after the archive is disposed, and disposing it writes
        // the central directory, so ToArray must come after the using.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var part in parts)
                using (var w = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false)))
                    w.Write(part.Value);
        return ms.ToArray();
    }
}
