/*
 * Exposes a row of application-wide constants as typed properties: a database code, the
 * closed-period date, the last exchange time and connection settings for S3-style storage. Most
 * properties use fixed column names directly. LastExchange instead takes its column name from the
 * Constants metadata of the application context, which GetMetadata caches on first use.
 */
using Prisanix.Core;
using Prisanix.Metadata;
using System;

namespace Prisanix.Objects;

[Serializable]
public class ConstantsObject : BaseObject
{
    /// <summary>
    /// isNew is always passed as false, so the row is treated as existing data.
    /// </summary>
    public ConstantsObject(string objectName, string appContext, KDataRow data) :
        base(objectName, appContext, data, false)
    {

    }

    /// <summary>
    /// Not serialized, so GetMetadata rebuilds it from the application context after
    /// deserialization.
    /// </summary>
    [NonSerialized]
    private ConstantsMetadata _metadata = null;

    public new ConstantsMetadata MetaData
    {
        get { return (ConstantsMetadata)GetMetadata(); }
    }

    public Guid DatabaseCode
    {
        get { return (Guid)this["DatabaseCode"]; }
        set { this["DatabaseCode"] = value; }
    }

    public DateTime ClosedDate
    {
        // The column name Closed_Period differs from the property name.
        get { return (DateTime)this["Closed_Period"]; }
        set { this["Closed_Period"] = value; }
    }

    public DateTime? LastExchange
    {
        // Unlike the other properties here, this one resolves its column through the metadata
        // field's DbFieldName, and it maps a null column to null.
        get { return this[MetaData.LastExchangeField.DbFieldName].IsNull() ? null : (DateTime?)this[MetaData.LastExchangeField.DbFieldName]; }
        set { this[MetaData.LastExchangeField.DbFieldName] = value; }
    }

    public string S3AccessKey
    {
        get { return (string)this["s3_access_key"]; }
        set { this["s3_access_key"] = value; }
    }

    public string S3SecretKey
    {
        get { return (string)this["s3_secret_key"]; }
        set { this["s3_secret_key"] = value; }
    }

    public string S3Token
    {
        get { return (string)this["s3_token"]; }
        set { this["s3_token"] = value; }
    }

    public string S3BacketName
    {
        get { return (string)this["s3_bucket_name"]; }
        set { this["s3_bucket_name"] = value; }
    }

    public string S3Region
    {
        get { return (string)this["s3_region"]; }
        set { this["s3_region"] = value; }
    }

    public string S3Url
    {
        get { return (string)this["s3_url"]; }
        set { this["s3_url"] = value; }
    }

    protected override BaseMetadata GetMetadata()
    {
        if (_metadata != null)
            return _metadata;

        // The value is cached as returned. If the context holds null, the lookup simply repeats on
        // the next call.
        _metadata = KApp.GetContext(AppContext).Metadata.Constants;
        return _metadata;
    }
}
