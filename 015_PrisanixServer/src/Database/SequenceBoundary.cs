using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;

namespace Prisanix.Server.Database;

internal sealed class SequenceBoundary
{
    private const string Table = "aux_sequence_boundary";
    private readonly KAppContext _context;

    public SequenceBoundary(KAppContext context)
    {
        _context = context;
    }

    /// <summary>Distinct documents sharing the document's dimension values with a later point.</summary>
    public Guid[] LaterDocuments(RegisterMetadata register, Guid docCode)
    {
        var found = new List<Guid>();

        foreach (DimensionKey key in ReadKeys(register, docCode))
        {
            Edge? edge = Recompute(register, key);

            if (edge is null)
                continue;

            // The document itself holds the latest point, so nothing after it needs reposting.
            if (edge.Value.Doc == docCode)
                continue;

            // The recomputed point belongs to another document and lies after this document's
            // latest time for the same values, so that document posted later.
            if (edge.Value.Time > key.Time)
                found.Add(edge.Value.Doc);
        }

        return found.Distinct().ToArray();
    }

    public void Advance(RegisterMetadata register, Guid docCode)
    {
        foreach (DimensionKey key in ReadKeys(register, docCode))
            Recompute(register, key);
    }

    /// <summary>
    /// Keys are read before the document's rows change, so Rebuild or ShiftBack can refresh values
    /// the document no longer touches.
    /// </summary>
    public IList<DimensionKey> Capture(RegisterMetadata register, Guid docCode)
    {
        return ReadKeys(register, docCode);
    }

    public void Rebuild(RegisterMetadata register, IList<DimensionKey>? keys)
    {
        if (keys is null)
            return;

        foreach (DimensionKey key in keys)
            Recompute(register, key);
    }

    /// <summary>Remembers a backdated-insert break without lowering an already earlier one.</summary>
    public void ShiftBack(RegisterMetadata register, Guid docCode)
    {
        foreach (DimensionKey key in ReadKeys(register, docCode))
            ShiftKey(register, key);
    }

    public void ShiftBack(RegisterMetadata register, IList<DimensionKey>? keys)
    {
        if (keys is null)
            return;

        foreach (DimensionKey key in keys)
            ShiftKey(register, key);
    }

    private void ShiftKey(RegisterMetadata register, DimensionKey key)
    {
        Edge? edge = Recompute(register, key);

        // A later point owned by an unknown document, or one not after the key's time, is not a
        // break and leaves BrokenFrom unchanged.
        if (edge is null || edge.Value.Doc == Guid.Empty || edge.Value.Time <= key.Time)
            return;

        // Writes only when no break is stored or this one is earlier, so the stored mark only
        // moves back in time.
        if (edge.Value.BrokenFrom is null || key.Time < edge.Value.BrokenFrom)
            _context.Data.Execute(
                "UPDATE aux_sequence_boundary SET BrokenFrom=@Broken WHERE RegisterName=@Register AND DimensionKey=@Key",
                key.Time,
                register.ObjectName,
                key.Hash);
    }

    /// <summary>
    /// Reads the latest time in the register for this key's values and stores it with the document
    /// posting there. Returns null and deletes the row when the register holds no entries for the
    /// values.
    /// </summary>
    private Edge? Recompute(RegisterMetadata register, DimensionKey key)
    {
        List<Field> dimensions = register.DimensionFields.ToList();
        // With no dimensions every row matches, so the whole register shares one key. Parameter
        // names follow field order, so key.Values must be in the same order.
        // Empty values are matched with IS NULL and take no parameter.
        string match = dimensions.Count == 0 ? "1=1" : string.Join(" AND ", dimensions.Select((field, index) => key.Values[index] is null || key.Values[index] == DBNull.Value ? field.DbFieldName + " IS NULL" : field.DbFieldName + "=@D" + index.ToString(CultureInfo.InvariantCulture)));
        object[] present = key.Values.Where(value => value is not null && value != DBNull.Value).ToArray();

        object? edgeTime = _context.Data.ExecuteScalar(
            "SELECT MAX(" + register.DateTimeField + ") FROM " + register.TableName + " WHERE " + match,
            present);

        if (edgeTime is null || edgeTime == DBNull.Value)
        {
            _context.Data.Execute(
                "DELETE FROM aux_sequence_boundary WHERE RegisterName=@Register AND DimensionKey=@Key",
                register.ObjectName,
                key.Hash);
            return null;
        }

        DateTime time = DataConverter.ToDateTime(edgeTime);

        // The edge time goes last so its position follows the @D parameters in the query.
        var args = present.Concat(new object[] { time }).ToArray();
        // Several documents can share the latest time; the first row returned is taken as the
        // owner. With no row the owner becomes Guid.Empty.
        KDataRow? owner = _context.Data.ExecuteToList(
                "SELECT " + register.DocumentField + " FROM " + register.TableName + " WHERE " + match + " AND " + register.DateTimeField + "=@EdgeTime",
                args)
            .FirstOrDefault();

        Guid doc = owner is null ? Guid.Empty : DataConverter.ToGuid(owner[register.DocumentField]);

        Edge? existing = Load(register, key.Hash);

        if (existing is null)
        {
            _context.Data.Execute(
                "INSERT INTO aux_sequence_boundary (RegisterName, DimensionKey, EdgeDateTime, EdgeDoc, BrokenFrom) VALUES (@Register, @Key, @Edge, @Doc, @Broken)",
                register.ObjectName,
                key.Hash,
                time,
                doc,
                DBNull.Value);

            return new Edge(time, doc, null);
        }

        _context.Data.Execute(
            "UPDATE aux_sequence_boundary SET EdgeDateTime=@Edge, EdgeDoc=@Doc WHERE RegisterName=@Register AND DimensionKey=@Key",
            time,
            doc,
            register.ObjectName,
            key.Hash);

        // A stored break that is now after the latest time no longer has later entries behind it,
        // so it is cleared.
        if (existing.Value.BrokenFrom is not null && time < existing.Value.BrokenFrom)
        {
            _context.Data.Execute(
                "UPDATE aux_sequence_boundary SET BrokenFrom=@Broken WHERE RegisterName=@Register AND DimensionKey=@Key",
                DBNull.Value,
                register.ObjectName,
                key.Hash);

            return new Edge(time, doc, null);
        }

        return new Edge(time, doc, existing.Value.BrokenFrom);
    }

    private Edge? Load(RegisterMetadata register, string hash)
    {
        KDataRow? row = _context.Data.ExecuteToList(
                "SELECT EdgeDateTime, EdgeDoc, BrokenFrom FROM aux_sequence_boundary WHERE RegisterName=@Register AND DimensionKey=@Key",
                register.ObjectName,
                hash)
            .FirstOrDefault();

        if (row is null)
            return null;

        DateTime? brokenFrom = row["BrokenFrom"] is not null && row["BrokenFrom"] != DBNull.Value
            ? DataConverter.ToDateTime(row["BrokenFrom"])
            : null;

        return new Edge(DataConverter.ToDateTime(row["EdgeDateTime"]), DataConverter.ToGuid(row["EdgeDoc"]), brokenFrom);
    }

    private List<DimensionKey> ReadKeys(RegisterMetadata register, Guid docCode)
    {
        List<Field> dimensions = register.DimensionFields.ToList();
        string dimensionCols = string.Join(", ", dimensions.Select(field => field.DbFieldName).Concat(new[] { register.DateTimeField }));

        IList<KDataRow> rows = _context.Data.ExecuteToList(
            "SELECT " + dimensionCols + " FROM " + register.TableName + " WHERE " + register.DocumentField + "=@DocCode",
            new object[] { docCode });

        var keys = new Dictionary<string, DimensionKey>(StringComparer.Ordinal);

        foreach (KDataRow row in rows)
        {
            object[] values = dimensions.Select(field => row[field.DbFieldName]).ToArray();
            string hash = Hash(values);
            DateTime time = DataConverter.ToDateTime(row[register.DateTimeField]);

            // Rows with the same values collapse into one key holding the document's latest time
            // for them.
            if (!keys.TryGetValue(hash, out DimensionKey? existing) || time > existing.Time)
                keys[hash] = new DimensionKey(hash, values, time);
        }

        return keys.Values.ToList();
    }

    private static string Hash(object[] values)
    {
        // Unit separator between values, so that ("a","bc") and ("ab","c") give different hashes.
        string joined = string.Join("\u001F", values.Select(Format));
#if NETFRAMEWORK
        using var sha = SHA256.Create();
        byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(joined));
        return BitConverter.ToString(bytes).Replace("-", string.Empty);
#else
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        return Convert.ToHexString(bytes);
#endif
    }

    private static string Format(object? value)
    {
        // Null and DBNull both format as empty, so they hash the same as an empty string.
        if (value is null || value == DBNull.Value)
            return string.Empty;

        // Round-trip format keeps the full tick precision and the Kind in the hash.
        if (value is DateTime date)
            return date.ToString("o", CultureInfo.InvariantCulture);

        // Invariant culture keeps the hash the same on servers with different regional settings.
        if (value is IFormattable formattable)
            return formattable.ToString(null, CultureInfo.InvariantCulture);

        return value.ToString() ?? string.Empty;
    }

    /// <summary>
    /// One set of dimension values as read from a document: its hash, the raw values in dimension
    /// field order, and the latest time the document posted them.
    /// </summary>
    internal sealed class DimensionKey
    {
        public DimensionKey(string hash, object[] values, DateTime time)
        {
            Hash = hash;
            Values = values;
            Time = time;
        }

        public string Hash { get; }

        public object[] Values { get; }

        public DateTime Time { get; }
    }

    /// <summary>
    /// Stored boundary for a key: the latest time, the document holding it, and the earliest time a
    /// backdated entry broke the order, if any.
    /// </summary>
    private readonly struct Edge
    {
        public Edge(DateTime time, Guid doc, DateTime? brokenFrom)
        {
            Time = time;
            Doc = doc;
            BrokenFrom = brokenFrom;
        }

        public DateTime Time { get; }

        public Guid Doc { get; }

        public DateTime? BrokenFrom { get; }
    }
}
