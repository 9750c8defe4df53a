/*
 * Computes a short Base64 MD5 fingerprint of the database structure described by a set of metadata
 * objects: tables, fields with their type details, primary keys and indexes. Compute sorts the
 * objects by table name and passes each one to Write. It also writes attachment metadata, document
 * tables, and a rest or price view of registers. All of this goes into one binary stream, which is
 * hashed at the end. Write and OrderedIndexes sort every collection by ordinal name before
 * writing, so the input's enumeration order does not change the result.
 */
using Prisanix.Database.Metadata;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Prisanix.Server.Database
{
    /// <summary>
    /// Structural fingerprint of metadata: tables, fields, primary keys and indexes, written in a stable order.
    /// </summary>
    public static class MetadataHash
    {
        /// <summary>
        /// Ordinal comparison gives a sort order that is the same under every culture. Without it,
        /// the same metadata could hash differently on machines with different locales.
        /// </summary>
        private static readonly StringComparer Comparer = StringComparer.Ordinal;

        public static string Compute(IEnumerable<BaseMetadata> allMetadata)
        {
            if (allMetadata == null)
            {
                throw new ArgumentNullException(nameof(allMetadata));
            }

            using MemoryStream ms = new();
            // BinaryWriter writes each string with a length prefix, so adjacent values such as
            // "ab","c" and "a","bc" produce different bytes. leaveOpen keeps the stream readable
            // after the writer is disposed.
            using (BinaryWriter bw = new(ms, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false), leaveOpen: true))
            {
                // A null table name sorts as an empty string, so it comes before every named
                // table.
                foreach (BaseMetadata m in allMetadata.OrderBy(x => x.TableName ?? string.Empty, Comparer))
                {
                    Write(bw, m);

                    if (m is DictionaryMetadata dic && dic.AttachmentMetadata != null)
                    {
                        Write(bw, dic.AttachmentMetadata);
                    }

                    if (m is DocumentMetadata doc)
                    {
                        if (doc.AttachmentMetadata != null)
                        {
                            Write(bw, doc.AttachmentMetadata);
                        }
                        foreach (DocumentTableMetadata t in doc.Tables.OrderBy(x => x.TableName ?? string.Empty, Comparer))
                        {
                            Write(bw, t);
                        }
                    }

                    if (m is RegisterMetadata reg)
                    {
                        if (reg.IsRest || reg.IsPrice)
                        {
                            // A register that is both rest and price is written only as
                            // RestRegisterMetadata, because IsRest is checked first.
                            Write(bw, reg.IsRest ? new RestRegisterMetadata(reg) : new PriceRegisterMetadata(reg));
                        }
                    }
                }

                bw.Flush();
            }

            // Read after the writer's using block ends, so every written byte is in the stream.
            byte[] bytes = ms.ToArray();
            using MD5 md5 = MD5.Create();
            // MD5 yields 16 bytes, which encode to a 24-character Base64 string.
            return Convert.ToBase64String(md5.ComputeHash(bytes));
        }

        private static void Write(BinaryWriter bw, BaseMetadata metadata)
        {
            // IsSecondDb is written first, so the same table layout in the two databases hashes
            // differently.
            bw.Write(metadata.IsSecondDb);
            bw.Write(metadata.TableName ?? string.Empty);

            // Fields are sorted by column name, so the order in which fields are declared does not
            // affect the hash.
            foreach (Field f in metadata.Fields.OrderBy(x => x.DbFieldName ?? string.Empty, Comparer))
            {
                bw.Write(f.DbFieldName ?? string.Empty);
                bw.Write((int)f.TypeId);
                bw.Write(f.AllowNull);
                bw.Write(f.ForSelect);

                // Only these types add type-specific bytes. Other field types are identified by
                // TypeId alone.
                switch (f.TypeId)
                {
                    case FieldTypeId.DecimalType:
                        DecimalField df = (DecimalField)f;
                        bw.Write(df.Precision);
                        bw.Write(df.Scale);
                        break;
                    case FieldTypeId.StringType:
                        StringField sf = (StringField)f;
                        bw.Write(sf.MaxLength);
                        break;
                    case FieldTypeId.BinaryType:
                        BinaryField bn = (BinaryField)f;
                        bw.Write(bn.MaxLength);
                        break;
                    case FieldTypeId.Domain:
                        DomainField dom = (DomainField)f;
                        bw.Write(dom.DomainName ?? string.Empty);
                        break;
                    case FieldTypeId.LinkToDictionary:
                        DictionaryField dict = (DictionaryField)f;
                        bw.Write(dict.DictionaryName ?? string.Empty);
                        break;
                    case FieldTypeId.LinkToDocument:
                    case FieldTypeId.DocumentRef:
                        DocumentField doc = (DocumentField)f;
                        // A null or empty document name adds no bytes here, whereas the other
                        // cases write an empty string.
                        if (!string.IsNullOrEmpty(doc.DocumentName))
                        {
                            bw.Write(doc.DocumentName);
                        }
                        break;
                }
            }

            // Key columns are sorted, so two keys with the same columns in a different order hash
            // the same.
            foreach (Field pk in metadata.PrimaryKey.OrderBy(x => x.DbFieldName ?? string.Empty, Comparer))
            {
                bw.Write(pk.DbFieldName ?? string.Empty);
            }

            foreach (Prisanix.Database.Config.IndexInfo ind in OrderedIndexes(metadata.Indexes))
            {
                bw.Write(ind.Clustered);
                bw.Write(ind.Unique);
                // Index columns keep their declared order, unlike fields and keys. A null column
                // list writes nothing after the two flags.
                foreach (string fieldName in ind.Fields ?? new List<string>())
                {
                    bw.Write(fieldName ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Stable ordering of indexes for the hash.
        /// </summary>
        private static IEnumerable<Prisanix.Database.Config.IndexInfo> OrderedIndexes(IReadOnlyList<Prisanix.Database.Config.IndexInfo> indexes)
        {
            // The sort key joins column names with "\0", so ["a","b"] becomes "a\0b" and stays
            // distinct from ["ab"]. Ties are broken by Clustered and then Unique, with false
            // before true.
            return (indexes ?? Array.Empty<Prisanix.Database.Config.IndexInfo>())
                .OrderBy(i => string.Join("\0", i.Fields ?? new List<string>()), Comparer)
                .ThenBy(i => i.Clustered)
                .ThenBy(i => i.Unique);
        }
    }
}
