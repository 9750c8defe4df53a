/*
 * TreeGroup describes one grouping level used to build and walk query result trees. It holds the
 * grouped field, an optional sort field and direction, whether dictionary hierarchy adds depth,
 * and options for group-only output and a maximum group level.
 */
namespace Prisanix.Query;

[Serializable]
public class TreeGroup
{
    /// <summary>
    /// A bare field name gets no sort field, ascending order, AddGroups on, OnlyGroups off and
    /// MaxGroupLevel 0. The string conversion below uses the same defaults.
    /// </summary>
    public TreeGroup(string fieldName) : this(fieldName, null, true, true, false, 0)
    {
    }

    public TreeGroup(string fieldName, bool addGroups) : this(fieldName, null, true, addGroups, false, 0)
    {
    }

    public TreeGroup(string fieldName, string? sortField, bool sortAsc, bool addGroups) : this(fieldName, sortField,
        sortAsc, addGroups, false, 0)
    {
    }

    public TreeGroup(string fieldName, string? sortField, bool sortAsc, bool addGroups, bool onlyGroups,
        int? maxGroupLevel)
    {
        FieldName = fieldName;
        SortField = sortField;
        SortAsc = sortAsc;
        AddGroups = addGroups;
        OnlyGroups = onlyGroups;
        MaxGroupLevel = maxGroupLevel;
    }

    public string FieldName { get; }

    public string? SortField { get; }

    public bool SortAsc { get; }

    /// <summary> Если true, то идет группировка и по ссылочному полю </summary>
    public bool AddGroups { get; }

    public bool OnlyGroups { get; }

    public int? MaxGroupLevel { get; }

    public static implicit operator TreeGroup(string s)
    {
        return new TreeGroup(s);
    }

    /// <summary>
    /// Equality and hashing use only FieldName, so two groups on the same field with different
    /// settings count as equal.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not TreeGroup other)
        {
            return false;
        }

        return other.FieldName == FieldName;
    }

    public override int GetHashCode()
    {
        return FieldName?.GetHashCode() ?? 0;
    }
}
