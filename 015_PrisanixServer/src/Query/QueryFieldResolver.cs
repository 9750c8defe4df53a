/*
 * Translates object and field names from query criteria into database table and column names by
 * searching the context's metadata. It also turns field references into bracketed SQL such as
 * [mo].[Column] or [alias].[Column]. NormalizeField tries a join's own fields, then the aliases
 * recorded on the processed criteria, then the metadata, and throws PrisanixException when nothing
 * fits. A static counter shared by all instances supplies parameter numbers.
 */
using System;
using System.Linq;
using System.Threading;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Query;

namespace Prisanix.Server.Query {
    internal sealed class QueryFieldResolver {
        public const string MainObjectAlias = "mo";
        public const string CurrentFieldAlias = "curr";
        public const string FieldPrefixAlias = "f";

        private static int _inIdentifier;

        private readonly KAppContext _context;

        public QueryFieldResolver(KAppContext context) {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Interlocked keeps concurrent callers from getting the same number, and the counter is
        /// never reset, so numbers stay unique for the life of the process. After int.MaxValue the
        /// value wraps to int.MinValue without an exception.
        /// </summary>
        public static int NextParameterId() {
            return Interlocked.Increment(ref _inIdentifier);
        }

        public string GetTableNameByObjectName(string objName, QueryManager.ProcessedCriteria criteria)
        {
            // Takes the first object-name or table-name match, unlike ResolveUniqueMetadata, so
            // duplicate names do not throw here. An unknown name yields null.
            var metadata = _context.Metadata.All.FirstOrDefault(m => m.ObjectName == objName || m.TableName == objName);
            if (metadata == null)
                return null;

            // A register named by the criteria itself reads from its view table only when it is a
            // rest register and the criteria asks for the rest source. A null criteria skips this
            // case and the document case below.
            if (metadata is RegisterMetadata registerMetadata && criteria != null && registerMetadata.ObjectName == criteria.Criteria.ObjectName && registerMetadata.IsRest && criteria.Criteria.UseRestSource)
            {
                return registerMetadata.ViewTableName;
            }

            if (metadata is DocumentMetadata doc && criteria != null && doc.ObjectName == criteria.Criteria.ObjectName)
            {
                // A TableIndex that is null, or not below the table count, falls through to the
                // document's main table.
                if (criteria.Criteria.TableIndex != null && criteria.Criteria.TableIndex < doc.Tables.Count)
                {
                    return doc.Tables[criteria.Criteria.TableIndex.Value].TableName;
                }
            }

            return metadata.TableName;
        }

        public string GetDbFieldName(QueryCriteria criteria, string fieldName)
        {
            var metadata = ResolveUniqueMetadata(criteria.ObjectName);
            if (metadata == null)
                return null;

            var field = metadata.GetFieldByAllNames(fieldName);
            // For a document with an in-range TableIndex, the lookup in that table replaces the
            // main-object result. The answer can therefore become null even when the main object
            // has the field.
            if (metadata is DocumentMetadata docMetadata && criteria.TableIndex != null && criteria.TableIndex < docMetadata.Tables.Count)
            {
                field = docMetadata.Tables[criteria.TableIndex.Value].GetFieldByAllNames(fieldName);
            }

            return field?.DbFieldName;
        }

        public string GetDbFieldName(string objName, string fieldName)
        {
            return ResolveUniqueMetadata(objName)?.GetFieldByAllNames(fieldName)?.DbFieldName;
        }

        /// <summary>
        /// Example: if the criteria's object stores field Price as PRICE_VAL, "[Price]" becomes
        /// "[mo].[PRICE_VAL]". In "[Obj.Price]", Obj is kept when it is a join or an alias;
        /// otherwise it is replaced by the alias bound to Obj's table.
        /// </summary>
        public string NormalizeField(QueryManager.ProcessedCriteria result, string fieldName) {
            var plainFieldName = fieldName.Replace("[", string.Empty).Replace("]", string.Empty);
            if (plainFieldName.Contains(".")) {
                string table;
                // Exactly two segments must remain after empty ones are dropped. So "A.B.C" and
                // ".B" throw, while "A..B" is read as A and B.
                var parts = plainFieldName.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                    throw new PrisanixException("Incorrect field name: " + fieldName);

                var fieldPart = parts[1];
                var objName = parts[0];

                QueryManager.ProcessedCriteria processed;
                // A join whose field list contains the name wins, and its key is used directly as
                // the table alias. If no join matches, processed stays null, and
                // GetTableNameByObjectName then returns the plain table name.
                if (result.JoinCriterias.TryGetValue(objName, out processed))
                {
                    var joinField = processed.Fields.FirstOrDefault(f => f.FieldName == fieldPart);
                    if (joinField != null)
                    {
                        return $"[{objName}].[{joinField.DbFieldName}]";
                    }
                }

                // A name that is not itself an alias is mapped to its table, then to the first
                // alias bound to that table. The reference is rewritten with that alias, and if
                // either step finds nothing the method throws.
                if (!result.Aliases.TryGetValue(objName, out table)) {
                    table = GetTableNameByObjectName(objName, processed);
                    var myAlias = result.Aliases.Where(kv => kv.Value == table).Select(kv => kv.Key).FirstOrDefault();
                    if ((table == null) || (myAlias == null))
                        throw new PrisanixException("Incorrect alias name: " + objName);
                    objName = myAlias;
                }

                var dbFieldName = GetDbFieldName(table, fieldPart);
                if (dbFieldName == null)
                    throw new PrisanixException($"Object or field is not found. Object: '{table}' Field: '{fieldPart}'");

                return $"[{objName}].[{dbFieldName}]";
            }

            var field = GetDbFieldName(result.Criteria, plainFieldName);
            if (field == null) {
                // A name that is not a column of the main object but matches a field already in
                // the result list, such as a computed select alias, is returned unqualified.
                var pseudoField = result.Fields.FirstOrDefault(f => f.FieldName == plainFieldName);
                if (pseudoField != null) {
                    return $"[{plainFieldName}]";
                }
                throw new PrisanixException("Object or field is not found. Field: '" + fieldName + "'");
            }

            return $"[{MainObjectAlias}].[{field}]";
        }

        public Field FindField(QueryManager.ProcessedCriteria result, string fieldName, string objectName)
        {
            var metadata = _context.Metadata.All.FirstOrDefault(m => m.ObjectName == objectName);

            if (metadata is DocumentMetadata docMetadata && result.Criteria.ObjectName == objectName)
            {
                if (result.Criteria.TableIndex != null && result.Criteria.TableIndex < docMetadata.Tables.Count)
                {
                    return docMetadata.Tables[result.Criteria.TableIndex.Value].GetFieldByAllNames(fieldName);
                }
            }

            // Any matching metadata ends the search even when it lacks the field. The method then
            // returns null rather than trying joins or aliases.
            if (metadata != null)
            {
                return metadata.GetFieldByAllNames(fieldName);
            }

            if (result.JoinCriterias.TryGetValue(objectName, out var joinCriteria))
            {
                var field = joinCriteria.Fields.FirstOrDefault(f => f.FieldName == fieldName);
                if (field != null)
                {
                    return field;
                }
            }

            if (result.Aliases.TryGetValue(objectName, out var tableName))
            {
                metadata = _context.Metadata.All.FirstOrDefault(m => m.TableName == tableName);
                if (metadata != null)
                {
                    return metadata.GetFieldByAllNames(fieldName);
                }
            }

            throw new PrisanixException("Object not found: " + objectName);
        }

        public Field FindResultField(QueryManager.ProcessedCriteria result, string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            var resultField = result.Fields.FirstOrDefault(f => f.FieldName == name || f.DbFieldName == name);
            if (resultField != null)
                return resultField;

            // Selects and Fields are walked in step, so Fields[i] is taken to be the column built
            // from Selects[i]. The shorter list bounds the loop.
            for (var i = 0; i < result.Criteria.Selects.Count && i < result.Fields.Count; i++)
            {
                var select = result.Criteria.Selects[i];

                if (select is QueryCriteria.SimpleField simpleField && (simpleField.FieldName == name || simpleField.AlternativeName == name))
                    return result.Fields[i];

                if (select is QueryCriteria.SumField sumField && (sumField.FieldName == name || sumField.AlternativeName == name))
                    return result.Fields[i];

                if (select is QueryCriteria.MinField minField && (minField.FieldName == name || minField.AlternativeName == name))
                    return result.Fields[i];

                if (select is QueryCriteria.MaxField maxField && (maxField.FieldName == name || maxField.AlternativeName == name))
                    return result.Fields[i];

                if (select is QueryCriteria.StubField stubField && stubField.AlternativeName == name)
                    return result.Fields[i];
            }

            return null;
        }

        public Field ResolveCodeField(BaseMetadata objMetadata)
        {
            // Common documents are tested before documents. A document takes its code column name
            // from its CommonMetaData.
            if (objMetadata is CommonDocumentMetadata commonMetadata)
            {
                return commonMetadata.Fields.FirstOrDefault(f => f.DbFieldName == commonMetadata.DocCodeField);
            }

            if (objMetadata is DocumentMetadata documentMetadata)
            {
                return documentMetadata.Fields.FirstOrDefault(f => f.DbFieldName == documentMetadata.CommonMetaData.DocCodeField);
            }

            if (objMetadata is DictionaryMetadata dictionaryMetadata)
            {
                return dictionaryMetadata.Fields.FirstOrDefault(f => f.DbFieldName == DictionaryMetadata.CodeFieldName);
            }

            return null;
        }

        public string GenerateFieldAlias(QueryManager.ProcessedCriteria criteria, string alternativeName) {
            // Without an alternative name, the alias is the prefix plus the current field count,
            // e.g. "f3" when three fields exist. Then spaces are removed and "+|" and "-|" become
            // "In" and "Out", so "Qty +|" gives "QtyIn".
            var result = alternativeName ?? (FieldPrefixAlias + criteria.Fields.Count);
            return result.Replace(" ", string.Empty).Replace("+|", "In").Replace("-|", "Out");
        }

        private BaseMetadata ResolveUniqueMetadata(string objName) {
            var metadataList = _context.Metadata.All.Where(m => m.ObjectName == objName || m.TableName == objName).ToList();
            // Several objects sharing the name make the lookup ambiguous, so it throws. No match
            // gives null.
            if (metadataList.Count > 1)
                throw new PrisanixException("Too many objects with same name: '" + objName + "'");

            return metadataList.FirstOrDefault();
        }
    }
}
