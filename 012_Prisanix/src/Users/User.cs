/*
 * Represents a user as a data row: each property reads or writes a named column of the underlying
 * KDataRow. The role and the metadata are looked up lazily from the application context and cached
 * in non-serialized fields. Two users are equal when their Code matches, and Clone copies the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Database.Metadata;
using Prisanix.Metadata;

namespace Prisanix.Users;

/// <summary>
/// A key/data pair of strings kept in ParametrizedObject parameters.
/// </summary>
[Serializable]
public class UserExtData : ParametrizedObject
{
    public UserExtData(IDictionary<string, object> parameters)
        : base(parameters)
    {
    }

    public string Key
    {
        get => GetParameter<string>();
        set => SetParameter(value);
    }

    public string Data
    {
        get => GetParameter<string>();
        set => SetParameter(value);
    }
}

[Serializable]
public class User : BaseObject
{
    /// <summary>
    /// These caches are not serialized. Both getters reload them whenever they are null, so a
    /// deserialized user looks them up again.
    /// </summary>
    [NonSerialized]
    private Role _role;
    [NonSerialized]
    private UserMetadata _metadata;

    /// <summary>
    /// Creates a new, unsaved user backed by a fresh KDataRow.
    /// </summary>
    public User(string objectName, string appContext)
        : this(objectName, appContext, new KDataRow(5), true)
    {
    }

    public User(string objectName, string appContext, KDataRow data, bool isNew)
        : base(objectName, appContext, data, isNew)
    {
        // ExtData and Markers always start empty, even when an existing row is passed in.
        ExtData = new List<UserExtData>();
        Markers = new List<MarkerDescription>();
    }

    public UserMetadata MetaData => (UserMetadata)GetMetadata();

    public Guid Code
    {
        get => (Guid)this["Code"];
        set => this["Code"] = value;
    }

    public string Name
    {
        get => (string)this["Name"];
        set => this["Name"] = value;
    }

    public bool IsActive
    {
        get => (bool)this["IsActive"];
        set => this["IsActive"] = value;
    }

    public Guid RoleCode
    {
        get => (Guid)this["Role"];
        set => this["Role"] = value;
    }

    public string PasswordHash
    {
        get => (string)this["Password"];
        set => this["Password"] = value;
    }

    public string UICulture
    {
        // A null-valued column reads as null instead of failing the cast. PrintCulture works the
        // same way.
        get => this["UICulture"].IsNull() ? null : (string)this["UICulture"];
        set => this["UICulture"] = value;
    }

    public string PrintCulture
    {
        get => this["PrintCulture"].IsNull() ? null : (string)this["PrintCulture"];
        set => this["PrintCulture"] = value;
    }

    public bool Deleted
    {
        get => (bool)this["Deleted"];
        set => this["Deleted"] = value;
    }

    public DateTime? LastUpdate
    {
        // The column name comes from the metadata's LastUpdateField rather than a fixed string.
        get => this[MetaData.LastUpdateField].IsNull() ? (DateTime?)null : (DateTime)this[MetaData.LastUpdateField];
        set => this[MetaData.LastUpdateField] = value;
    }

    public Role Role
    {
        get
        {
            // The cached role is reused only while its Code still equals RoleCode, so changing
            // RoleCode forces a new lookup. An empty code uses First, which throws when no
            // AdminRole is in the list.
            if (_role == null || _role.Code != RoleCode)
                _role = RoleCode == Guid.Empty
                    ? KApp.GetContext(AppContext).Users.UserRoles.First(r => r is AdminRole)
                    : KApp.GetContext(AppContext).Users.UserRoles.FirstOrDefault(r => r.Code == RoleCode);
            // A RoleCode that matches no known role gives no role (null); only the empty code
            // means the built-in admin role.
            return _role;
        }
    }

    public IList<UserExtData> ExtData { get; private set; }

    public IList<MarkerDescription> Markers { get; }

    /// <summary>
    /// Yields the user's own markers first, then the role's markers. It needs a non-null Role.
    /// </summary>
    public IEnumerable<MarkerDescription> GetAllMarkers()
    {
        foreach (var marker in Markers)
            yield return marker;
        foreach (var marker in Role.Markers)
            yield return marker;
    }

    /// <summary>
    /// A non-User or null argument turns into null, and null never equals a Guid, so the result is
    /// false.
    /// </summary>
    public override bool Equals(object obj)
    {
        return (obj as User)?.Code == Code;
    }

    public override int GetHashCode()
    {
        return Code.GetHashCode();
    }

    /// <summary>
    /// Only the exact AdminRole type counts, so a subclass of it does not.
    /// </summary>
    public bool IsAdmin()
    {
        return Role != null && Role.GetType() == typeof(AdminRole);
    }

    protected override BaseMetadata GetMetadata()
    {
        return _metadata ?? (_metadata = KApp.GetContext(AppContext).Metadata.Users);
    }

    /// <summary>
    /// The row is cloned and the IsNew state is kept, but ExtData and Markers start empty in the
    /// copy.
    /// </summary>
    public User Clone()
    {
        return new User(ObjectName, AppContext, (KDataRow)RawData.Clone(), IsNew);
    }
}
