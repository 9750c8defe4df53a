/*
 * Turns a QueryCriteria into one SQL text with a list of parameter values, runs it through the
 * server context's data accessor, and wraps the rows in a QueryResult or in a type generated from
 * it. BuildSql drives the work on a SqlBuilder. It registers table aliases and recursively built
 * subquery joins first. It then writes the select list, FROM and JOIN parts, WHERE, GROUP BY,
 * HAVING and ORDER BY, in that order, and wraps everything in an outer SELECT when unions are
 * present. Field names from the criteria are mapped to database columns through the server
 * context's metadata, the builder's alias table and its joined sub-builders. Parameter names come
 * from one static counter, so every @N number is unique across all queries and instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Prisanix.Core;
using Prisanix.Query;
using Prisanix.Metadata.Fields;
using Prisanix.Metadata;
using Prisanix.Server;
using Prisanix.Server.Database;

namespace QuerySqlBuilding
{
    /// <summary>
    /// Holds only the server context; all per-query state lives in a SqlBuilder, apart from the
    /// static parameter counter.
    /// </summary>
    internal class QueryProcessor
    {
        /// <summary>
        /// Every metadata lookup, the query execution, result-type generation and the name passed
        /// to results go through this context.
        /// </summary>
        public KServerContext GetServerContext() { return this.serverContext; }
        
        /// <summary>
        /// Maps an object name or a table name to the table to read from, using the first metadata
        /// entry whose ObjectName or TableName matches. Two cases apply only when that entry is the
        /// criteria's own object. A register marked IsRest, read with UseRestSource, gives its
        /// ViewTableName. A document with a TableIndex below its table count gives that detail
        /// table's name. Otherwise the entry's TableName is returned, and an unknown name gives
        /// null. With a null builder only the plain TableName path is reachable.
        /// </summary>
        private string ResolveTableName(string objectName, QueryProcessor.SqlBuilder builder)
        {
            BaseMetadata baseMetadata = (from m in this.GetServerContext().Metadata.All
                                         where m.ObjectName == objectName || m.TableName == objectName
                                         select m).FirstOrDefault<BaseMetadata>();
            if (baseMetadata != null)
            {
                RegisterMetadata registerMetadata = baseMetadata as RegisterMetadata;
                // Only the criteria's own object is redirected; a REST register used as a join
                // target still reads its TableName.
                if (registerMetadata != null && builder != null && registerMetadata.ObjectName == builder.GetCriteria().ObjectName && registerMetadata.IsRest && builder.GetCriteria().UseRestSource)
                {
                    return registerMetadata.ViewTableName;
                }
                DocumentMetadata documentMetadata = baseMetadata as DocumentMetadata;
                if (documentMetadata != null && builder != null && documentMetadata.ObjectName == builder.GetCriteria().ObjectName)
                {
                    // Only an index below Tables.Count chooses a detail table; an index at or
                    // above it falls back to the document's main TableName.
                    int? tableIndex = builder.GetCriteria().TableIndex;
                    if (tableIndex != null)
                    {
                        if ((tableIndex = builder.GetCriteria().TableIndex) < documentMetadata.Tables.Count)
                        {
                            return documentMetadata.Tables[builder.GetCriteria().TableIndex.Value].TableName;
                        }
                    }
                }
                return baseMetadata.TableName;
            }
            return null;
        }

        /// <summary>
        /// Looks up the database column for a field of the criteria's object. Unlike
        /// ResolveTableName, it throws when more than one metadata entry matches, for example one
        /// by object name and another by table name. For a document with an in-range TableIndex,
        /// the document-level result is replaced by the detail table's lookup. Returns null when
        /// the object or the field is unknown, which ResolveFieldSql treats as a cue to try result
        /// fields.
        /// </summary>
        private string GetCriteriaDbFieldName(QueryCriteria criteria, string fieldName)
        {
            List<BaseMetadata> list = (from m in this.GetServerContext().Metadata.All
                                       where m.ObjectName == criteria.ObjectName || m.TableName == criteria.ObjectName
                                       select m).ToList<BaseMetadata>();
            if (list.Count > 1)
            {
                throw new PrisanixException("无法确定对象名" + criteria.ObjectName + "是数据表还是数据对象");
            }
            BaseMetadata baseMetadata = list.FirstOrDefault<BaseMetadata>();
            if (baseMetadata != null)
            {
                Field field = baseMetadata.GetFieldByAllNames(fieldName);
                DocumentMetadata documentMetadata = baseMetadata as DocumentMetadata;
                if (documentMetadata != null)
                {
                    int? tableIndex = criteria.TableIndex;
                    if (tableIndex != null)
                    {
                        if ((tableIndex = criteria.TableIndex) < documentMetadata.Tables.Count)
                        {
                            field = documentMetadata.Tables[criteria.TableIndex.Value].GetFieldByAllNames(fieldName);
                        }
                    }
                }
                if (field == null)
                {
                    return null;
                }
                return field.DbFieldName;
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetCriteriaDbFieldName but against the matched metadata only, with no
        /// detail-table selection; used for alias-qualified names. Throws on ambiguous matches and
        /// returns null when nothing matches.
        /// </summary>
        private string GetObjectDbFieldName(string objectName, string fieldName)
        {
            List<BaseMetadata> list = (from m in this.GetServerContext().Metadata.All
                                       where m.ObjectName == objectName || m.TableName == objectName
                                       select m).ToList<BaseMetadata>();
            if (list.Count > 1)
            {
                throw new PrisanixException("无法确定对象名" + objectName + "是数据表还是数据对象");
            }
            Field field = list.FirstOrDefault<BaseMetadata>()?.GetFieldByAllNames(fieldName);
            if (field == null)
            {
                return null;
            }
            return field.DbFieldName;
        }

        /// <summary>
        /// Turns a field reference from the criteria into the bracketed SQL used in every clause.
        /// Brackets are stripped first, so "[o].[Qty]" and "o.Qty" are handled alike. A dotted name
        /// is treated as prefix and field. An undotted name is looked up on the criteria's own
        /// object, and failing that among result fields already added to the builder.
        /// </summary>
        private string ResolveFieldSql(QueryProcessor.SqlBuilder builder, string fieldName)
        {
            string name = fieldName.Replace("[", string.Empty).Replace("]", string.Empty);
            if (name.Contains("."))
            {
                string[] parts = name.Split(new char[]
                {
                    '.'
                }, StringSplitOptions.RemoveEmptyEntries);
                // Empty parts are dropped before counting, so "a.b.c" and ".b" both reach this
                // test and throw.
                if (parts.Length != 2)
                {
                    throw new PrisanixException("自定义字段格式错误！字段名称：" + fieldName);
                }
                string fieldPart = parts[1];
                string alias = parts[0];
                QueryProcessor.SqlBuilder joinedBuilder;
                // A subquery join is tried first: the field must be a result field of that
                // sub-builder, matched by FieldName, and its DbFieldName becomes the column.
                if (builder.GetJoinedBuilders().TryGetValue(alias, out joinedBuilder))
                {
                    Field field = joinedBuilder.GetFields().FirstOrDefault((Field f) => f.FieldName == fieldPart);
                    if (field != null)
                    {
                        // For alias o and a sub-builder field Qty whose DbFieldName is QTY_COL,
                        // the result is [o.[QTY_COL]].
                        return "[" + alias + ".[" + field.DbFieldName + "]]";
                    }
                }
                string table;
                // When the prefix is not a registered alias, it is treated as an object or table
                // name, and the alias already registered for the resolved table is used instead.
                // Example: aliases {"[]": T_A, "b": T_B} and a prefix naming the object stored in
                // T_B give alias b. If neither the table nor an alias for it is found, it throws.
                if (!builder.GetTableAliases().TryGetValue(alias, out table))
                {
                    table = this.ResolveTableName(alias, builder);
                    string tableAlias = (from kv in builder.GetTableAliases()
                                         where kv.Value == table
                                         select kv.Key).FirstOrDefault<string>();
                    if (table == null || tableAlias == null)
                    {
                        throw new PrisanixException("无法找到自定义字段的对象：" + alias);
                    }
                    alias = tableAlias;
                }
                // The lookup is by table name; GetObjectDbFieldName matches TableName as well as
                // ObjectName, so the table from the alias map is enough.
                string dbFieldName = this.GetObjectDbFieldName(table, fieldPart);
                if (dbFieldName == null)
                {
                    throw new PrisanixException(string.Concat(new string[]
                    {
                        "无法找到自定义字段[",
                        table,
                        ".",
                        fieldPart,
                        "]数据表对应的数据库字段"
                    }));
                }
                return "[" + alias + ".[" + dbFieldName + "]]";
            }
            else
            {
                // On success the criteria lookup runs twice, once to test and once to build the
                // result; both calls use the bracket-free name.
                if (this.GetCriteriaDbFieldName(builder.GetCriteria(), name) == null)
                {
                    // A name missing from metadata may still match a result field already added to
                    // this builder, such as an auto name like allf0; it is then referenced by that
                    // name. This comparison uses the name as passed in, brackets included.
                    if ((from f in builder.GetFields()
                         where f.FieldName == fieldName
                         select f).FirstOrDefault<Field>() != null)
                    {
                        return "[" + fieldName + "]";
                    }
                    throw new PrisanixException("无法找到自定义字段：" + fieldName);
                }
                else
                {
                    return "[" + this.GetCriteriaDbFieldName(builder.GetCriteria(), name) + "]";
                }
            }
        }

        /// <summary>
        /// Finds the Field object for a column taken into the result. It searches in turn: the
        /// criteria's document detail table when TableIndex is in range, metadata whose ObjectName
        /// matches, the result fields of a subquery join with that alias, and metadata whose
        /// TableName is the table behind a plain alias. It throws only when all of these miss. A
        /// metadata match returns whatever GetFieldByAllNames gives rather than moving on to later
        /// sources.
        /// </summary>
        private Field FindField(QueryProcessor.SqlBuilder builder, string fieldName, string objectName)
        {
            BaseMetadata baseMetadata = (from m in this.GetServerContext().Metadata.All
                                         where m.ObjectName == objectName
                                         select m).FirstOrDefault<BaseMetadata>();
            DocumentMetadata documentMetadata = baseMetadata as DocumentMetadata;
            if (documentMetadata != null && builder.GetCriteria().ObjectName == objectName)
            {
                int? tableIndex = builder.GetCriteria().TableIndex;
                if (tableIndex != null)
                {
                    if ((tableIndex = builder.GetCriteria().TableIndex) < documentMetadata.Tables.Count)
                    {
                        return documentMetadata.Tables[builder.GetCriteria().TableIndex.Value].GetFieldByAllNames(fieldName);
                    }
                }
            }
            if (baseMetadata != null)
            {
                return baseMetadata.GetFieldByAllNames(fieldName);
            }
            // Reached only when no metadata has this ObjectName, so object names take precedence
            // over aliases.
            if (builder.GetJoinedBuilders().TryGetValue(objectName, out QueryProcessor.SqlBuilder joinedBuilder))
            {
                Field joinedField = joinedBuilder.GetFields().FirstOrDefault((Field f) => f.FieldName == fieldName);
                if (joinedField != null)
                {
                    return joinedField;
                }
            }
            if (builder.GetTableAliases().TryGetValue(objectName, out string tableName))
            {
                baseMetadata = (from m in this.GetServerContext().Metadata.All
                                where m.TableName == tableName
                                select m).FirstOrDefault<BaseMetadata>();
                if (baseMetadata != null)
                {
                    return baseMetadata.GetFieldByAllNames(fieldName);
                }
            }
            throw new PrisanixException("无法找到自定义字段：" + objectName);
        }

        /// <summary>
        /// Generated column names count the result fields so far: with two fields already added,
        /// the next auto name is allf2. Each select entry adds its field after its name is made, so
        /// auto names within one builder do not repeat.
        /// </summary>
        private string GetAutoFieldName(QueryProcessor.SqlBuilder builder)
        {
            return "allf" + builder.GetFields().Count;
        }

        /// <summary>
        /// Registers the Field for one selected column, in select order; QueryResult and the union
        /// wrapper rely on that order. A one-part path is looked up on the criteria's object and a
        /// two-part path as prefix and field. A path of any other length leaves field null and
        /// throws. The copy takes the SQL column name and the alternative name, or the bare field
        /// name when there is none.
        /// </summary>
        private void AddResultField(QueryProcessor.SqlBuilder builder, string fieldPath, string columnName, string alternativeName, Field codeField)
        {
            string[] parts = fieldPath.Replace("[", "").Replace("]", "").Split(new char[]
            {
                '.'
            }, StringSplitOptions.RemoveEmptyEntries);
            Field field = null;
            string fieldName = null;
            if (parts.Length == 1)
            {
                fieldName = parts[0];
                field = this.FindField(builder, fieldName, builder.GetCriteria().ObjectName);
            }
            if (parts.Length == 2)
            {
                fieldName = parts[1];
                field = this.FindField(builder, parts[1], parts[0]);
            }
            if (field != null)
            {
                Field copy = field.Copy(columnName, alternativeName ?? fieldName);
                // Reference comparison: only the exact Field instance picked as codeField in
                // BuildSelectClause matches. Aggregate callers pass null, so they never set the
                // count field.
                if (field == codeField)
                {
                    builder.SetCountField(copy);
                }
                builder.GetFields().Add(copy);
                return;
            }
            throw new PrisanixException("无法找到自定义字段" + fieldPath);
        }

        /// <summary>
        /// Appends the select list to sqlText and fills the builder's result fields, one per
        /// handled select entry. First it picks the code field of the criteria's object: the
        /// DocCodeField column for common documents and documents, or
        /// DictionaryMetadata.CodeFieldName for dictionaries. Each entry kind writes its own SQL:
        /// plain column, MIN, MAX, SUM in three variants, SUM over a stub name, or a stub ending.
        /// </summary>
        private void BuildSelectClause(QueryProcessor.SqlBuilder builder)
        {
            BaseMetadata metadata = this.GetServerContext().Metadata.All.FirstOrDefault((BaseMetadata m) => m.ObjectName == builder.GetCriteria().ObjectName);
            Field codeField = null;
            CommonDocumentMetadata commonDocumentMetadata = metadata as CommonDocumentMetadata;
            if (commonDocumentMetadata != null)
            {
                codeField = commonDocumentMetadata.Fields.FirstOrDefault((Field f) => f.DbFieldName == commonDocumentMetadata.DocCodeField);
            }
            else
            {
                DocumentMetadata documentMetadata = metadata as DocumentMetadata;
                if (documentMetadata != null)
                {
                    codeField = documentMetadata.Fields.FirstOrDefault((Field f) => f.DbFieldName == documentMetadata.CommonMetaData.DocCodeField);
                }
                else
                {
                    DictionaryMetadata dictionaryMetadata = metadata as DictionaryMetadata;
                    if (dictionaryMetadata != null)
                    {
                        codeField = dictionaryMetadata.Fields.FirstOrDefault((Field f) => f.DbFieldName == DictionaryMetadata.CodeFieldName);
                    }
                }
            }
            // Empty before the first entry and a comma from then on; it is set after every entry,
            // including one of a kind not handled here.
            string separator = string.Empty;
            foreach (QueryCriteria.BaseField baseField in builder.GetCriteria().Selects)
            {
                QueryCriteria.SimpleField simpleField = baseField as QueryCriteria.SimpleField;
                if (simpleField != null)
                {
                    string fieldSql = this.ResolveFieldSql(builder, simpleField.FieldName);
                    // The column name is the AlternativeName when given, otherwise allfN; opening
                    // brackets are removed from it.
                    string columnName = (simpleField.AlternativeName ?? this.GetAutoFieldName(builder)).Replace("[", string.Empty);
                    builder.SetSqlText(builder.GetSqlText() + separator + "[" + fieldSql + "] AS[" + columnName);
                    this.AddResultField(builder, simpleField.FieldName, columnName, simpleField.AlternativeName, codeField);
                }
                QueryCriteria.MinField minField = baseField as QueryCriteria.MinField;
                if (minField != null)
                {
                    string minSql = this.ResolveFieldSql(builder, minField.FieldName);
                    string minColumn = (minField.AlternativeName ?? this.GetAutoFieldName(builder)).Replace("[", string.Empty);
                    builder.SetSqlText(builder.GetSqlText() + separator + " MIN([" + minSql + "]) AS[" + minColumn);
                    this.AddResultField(builder, minField.FieldName, minColumn, minField.AlternativeName, null);
                }
                QueryCriteria.MaxField maxField = baseField as QueryCriteria.MaxField;
                if (maxField != null)
                {
                    string maxSql = this.ResolveFieldSql(builder, maxField.FieldName);
                    string maxColumn = (maxField.AlternativeName ?? this.GetAutoFieldName(builder)).Replace("[", string.Empty);
                    builder.SetSqlText(builder.GetSqlText() + separator + "MAX([" + maxSql + "]) AS[" + maxColumn);
                    this.AddResultField(builder, maxField.FieldName, maxColumn, maxField.AlternativeName, null);
                }
                QueryCriteria.SumField sumField = baseField as QueryCriteria.SumField;
                if (sumField != null)
                {
                    string sumSql = this.ResolveFieldSql(builder, sumField.FieldName);
                    string sumColumn = (sumField.AlternativeName ?? this.GetAutoFieldName(builder)).Replace("[", string.Empty);
                    // SUM and stub column names also lose backslashes and slashes, unlike plain,
                    // MIN and MAX columns.
                    sumColumn = sumColumn.Replace("\\", "").Replace("/", "");
                    // WhenPositive adds only values above zero and WhenNegative only values below
                    // zero. Values 5, -3 and 2 give 7 and -3 respectively, while None gives 4. Any
                    // other SumType value writes a plain SUM.
                    switch (sumField.SumType)
                    {
                        case QueryCriteria.SumField.Type.None:
                            builder.SetSqlText(builder.GetSqlText() + separator + "SUM([" + sumSql + "]) AS[" + sumColumn);
                            break;
                        case QueryCriteria.SumField.Type.WhenPositive:
                            builder.SetSqlText(builder.GetSqlText() + separator + "SUM(CASE WHEN [" + sumSql + "]>0 THEN [" + sumSql + "] ELSE 0 END) AS[" + sumColumn);
                            break;
                        case QueryCriteria.SumField.Type.WhenNegative:
                            builder.SetSqlText(builder.GetSqlText() + separator + "SUM(CASE WHEN [" + sumSql + "]<0 THEN [" + sumSql + "] ELSE 0 END) AS[" + sumColumn);
                            break;
                        default:
                            builder.SetSqlText(builder.GetSqlText() + separator + "SUM([" + sumSql + "]) AS[" + sumColumn);
                            break;
                    }
                    this.AddResultField(builder, sumField.FieldName, sumColumn, sumField.AlternativeName, null);
                }
                QueryCriteria.SumStubField sumStubField = baseField as QueryCriteria.SumStubField;
                if (sumStubField != null)
                {
                    string sumStubName = (sumStubField.AlternativeName ?? this.GetAutoFieldName(builder)).Replace("[", string.Empty);
                    sumStubName = sumStubName.Replace("\\", "").Replace("/", "");
                    // A SumStubField has no source column: the stub name itself is placed inside
                    // SUM, and its result field is an ObjectField instead of a metadata copy.
                    builder.SetSqlText(builder.GetSqlText() + separator + "SUM(" + sumStubName);
                    builder.GetFields().Add(new ObjectField(sumStubName, sumStubField.AlternativeName ?? sumStubName));
                }
                QueryCriteria.StubField stubField = baseField as QueryCriteria.StubField;
                // The second test keeps an entry already emitted as a SumStubField from being
                // emitted again as a plain stub.
                if (stubField != null && sumStubField == null)
                {
                    string stubName = (stubField.AlternativeName ?? this.GetAutoFieldName(builder)).Replace("[", string.Empty);
                    stubName = stubName.Replace("\\", "").Replace("/", "");
                    // The per-type branch is taken only for a typed stub on a PgDatabaseAccessor;
                    // every branch, like the else path, appends closing END) AS text followed by
                    // the stub name.
                    if (stubField.Field != null && this.GetServerContext().Data is PgDatabaseAccessor)
                    {
                        switch (stubField.Field.TypeId)
                        {
                            case FieldTypeId.DateTime:
                                builder.SetSqlText(builder.GetSqlText() + separator + " END) AS " + stubName);
                                break;

                            case FieldTypeId.Int32:
                            case FieldTypeId.Int64:
                            case FieldTypeId.Decimal:
                                builder.SetSqlText(builder.GetSqlText() + separator + " END) AS " + stubName);
                                break;

                            case FieldTypeId.String:
                                builder.SetSqlText(builder.GetSqlText() + separator + " END) AS " + stubName);
                                break;

                            case FieldTypeId.Guid:
                                builder.SetSqlText(builder.GetSqlText() + separator + " END) AS " + stubName);
                                break;

                            case FieldTypeId.DataRelation:
                            case FieldTypeId.DictionaryRelation:
                                builder.SetSqlText(builder.GetSqlText() + separator + "END)AS " + stubName);
                                break;

                            case FieldTypeId.Boolean:
                                builder.SetSqlText(builder.GetSqlText() + separator + " END) AS " + stubName);
                                break;

                            case FieldTypeId.Float:
                            case FieldTypeId.Double:
                            case FieldTypeId.Currency:
                                builder.SetSqlText(builder.GetSqlText() + separator + " END) AS " + stubName);
                                break;

                            default:
                                builder.SetSqlText(builder.GetSqlText() + separator + " END) AS " + stubName);
                                break;
                        }
                    }
                    else
                    {
                        builder.SetSqlText(builder.GetSqlText() + separator + " END) AS " + stubName);
                    }
                    // Stub result fields are ObjectFields named by the stub name, with the
                    // AlternativeName or that name as the second value.
                    builder.GetFields().Add(new ObjectField(stubName, stubField.AlternativeName ?? stubName));
                }
                separator = ",";
            }
            // When every entry is a SUM or SUM-stub, a constant 1 column follows them; the union
            // wrapper adds the same constant to its outer list.
            if (builder.GetCriteria().Selects.Any<QueryCriteria.BaseField>())
            {
                if (builder.GetCriteria().Selects.All((QueryCriteria.BaseField s) => s is QueryCriteria.SumField || s is QueryCriteria.SumStubField))
                {
                    builder.SetSqlText(builder.GetSqlText() + separator + "1");
                }
            }
            // No result field means either an empty select list or only entries of kinds not
            // handled above. The code column is then selected without a separator, and no result
            // field is added. The count field becomes a synthetic field: a DocumentField with an
            // empty object name for a common document, one carrying the object name for a
            // document, otherwise a DictionaryField.
            if (builder.GetFields().Count == 0)
            {
                if (codeField != null)
                {
                    string codeSql = "[" + codeField.DbFieldName + "]";
                    builder.SetSqlText(builder.GetSqlText() + codeSql);
                    if (metadata is CommonDocumentMetadata)
                    {
                        builder.SetCountField(new DocumentField("", "", string.Empty, string.Empty, this.GetServerContext().Name, false));
                        return;
                    }
                    if (metadata is DocumentMetadata)
                    {
                        builder.SetCountField(new DocumentField("", "", string.Empty, metadata.ObjectName, this.GetServerContext().Name, false));
                        return;
                    }
                    builder.SetCountField(new DictionaryField("", "", string.Empty, metadata.ObjectName, this.GetServerContext().Name, false));
                    return;
                }
                else
                {
                    throw new PrisanixException("无法确定编号字段，请使用SelectFields()方法指定查询的字段！");
                }
            }
        }

        /// <summary>
        /// Post-increments the static counter, so indexes run 0, 1, 2 and onward across every query
        /// of every instance.
        /// </summary>
        private int NextParameterIndex()
        {
            return QueryProcessor.parameterIndex++;
        }

        /// <summary>
        /// Builds the HAVING text held aside on the builder; BuildSql appends it only when there
        /// are no unions. Only SumNotEqualsZeroField entries contribute, each as
        /// (SUM([col])&lt;&gt;0). When Havings is empty the clause stays null, which concatenates
        /// as empty text.
        /// </summary>
        private void BuildHavingClause(QueryProcessor.SqlBuilder builder)
        {
            if (builder.GetCriteria().Havings.Count > 0)
            {
                List<string> conditions = new List<string>();
                foreach (QueryCriteria.BaseField baseField in builder.GetCriteria().Havings)
                {
                    QueryCriteria.SumNotEqualsZeroField sumNotEqualsZeroField = baseField as QueryCriteria.SumNotEqualsZeroField;
                    if (sumNotEqualsZeroField != null)
                    {
                        conditions.Add("(SUM([" + this.ResolveFieldSql(builder, sumNotEqualsZeroField.FieldName) + "])<>0)");
                    }
                }
                // Conditions are joined with +; when Havings has entries but none is a
                // SumNotEqualsZeroField, the clause becomes empty text.
                builder.SetHavingClause((conditions.Count > 0) ? ("HAVING " + string.Join("+", conditions.ToArray())) : "");
            }
        }

        /// <summary>
        /// Appends a WHERE clause built from WhereDatas in order. WhereQuote entries open and close
        /// groups; other entries are joined with * inside a group and + outside one. Example: A,
        /// open, B, C, close, D yields (A)+((B)*(C))+(D). Each entry's own text is wrapped in
        /// parentheses, and its parameters are appended to the builder in the same order. With no
        /// entries, nothing is appended.
        /// </summary>
        private void BuildWhereClause(QueryProcessor.SqlBuilder builder)
        {
            if (builder.GetCriteria().WhereDatas.Count > 0)
            {
                bool isFirst = true;
                bool inGroup = false;
                string whereText = string.Empty;
                foreach (QueryCriteria.BaseWhere baseWhere in builder.GetCriteria().WhereDatas)
                {
                    QueryCriteria.WhereQuote whereQuote = baseWhere as QueryCriteria.WhereQuote;
                    if (whereQuote != null)
                    {
                        if (!isFirst && whereQuote.Start)
                        {
                            whereText += "+";
                        }
                        whereText += (whereQuote.Start ? "(" : ")");
                        // A group start resets isFirst so the first entry inside gets no joiner; a
                        // group end leaves isFirst false, so the next entry is joined with +.
                        inGroup = whereQuote.Start;
                        isFirst = whereQuote.Start;
                    }
                    else
                    {
                        if (!isFirst)
                        {
                            whereText += (inGroup ? "*" : "+");
                        }
                        isFirst = false;
                    }
                    QueryCriteria.WhereData whereData = baseWhere as QueryCriteria.WhereData;
                    if (whereData != null)
                    {
                        // Placeholders of the form @ followed by digits are field references: each
                        // distinct one is replaced by what ResolveFieldSql returns for the
                        // placeholder text itself.
                        Regex regex = new Regex("@\\d+");
                        MatchCollection matchCollection = regex.Matches(whereData.Condition);
                        string condition = whereData.Condition;
                        if (matchCollection.Count > 0)
                        {
                            foreach (string placeholder in (from Match m in matchCollection
                                                            select m.ToString()).Distinct<string>().ToList<string>())
                            {
                                // The (?!\d) lookahead stops @1 from also matching the start of
                                // @12; the distinct list keeps each placeholder from being
                                // resolved twice.
                                condition = Regex.Replace(condition, Regex.Escape(placeholder) + "(?!\\d)", this.ResolveFieldSql(builder, placeholder));
                            }
                        }
                        // Placeholders of the form @字段 followed by digits are value slots: each
                        // distinct one gets a fresh @N from the shared counter, in order of first
                        // appearance. The entry's Parameters are then appended in list order.
                        // Example: with the counter at 7, a condition using @字段0 twice and then
                        // @字段1 becomes @7 twice and @8.
                        Regex fieldRegex = new Regex("@字段\\d+");
                        matchCollection = fieldRegex.Matches(condition);
                        HashSet<string> replaced = new HashSet<string>();
                        foreach (Match match in matchCollection)
                        {
                            if (!replaced.Contains(match.ToString()))
                            {
                                replaced.Add(match.ToString());
                                condition = Regex.Replace(condition, Regex.Escape(match.ToString()) + "(?!\\d)", "@" + this.NextParameterIndex());
                            }
                        }
                        whereText = whereText + "(" + condition + ")";
                        builder.GetParameters().AddRange(whereData.Parameters);
                    }
                    // IN over literal values. A null list gives (1=0) whether or not Not is set.
                    // An empty list gives (1=0) for NOT IN and (1=1) for IN. Fewer than 10 values
                    // get one parameter each. Longer lists go as one typed list when every value
                    // is of the same one of int, string, DateTime, decimal or Guid, tried in that
                    // order; otherwise they fall back to one parameter each.
                    QueryCriteria.WhereInData whereInData = baseWhere as QueryCriteria.WhereInData;
                    if (whereInData != null)
                    {
                        string inOperator = (whereInData.Not ? "NOT" : "") + "IN";
                        if (whereInData.Values == null)
                        {
                            whereText += "(1=0)";
                        }
                        else if (!whereInData.Values.Any<object>())
                        {
                            if (whereInData.Not)
                            {
                                whereText += "(1=0)";
                            }
                            else
                            {
                                whereText += "(1=1)";
                            }
                        }
                        else if (whereInData.Values.Count<object>() < 10)
                        {
                            this.AppendInParameters(builder, ref whereText, whereInData, inOperator);
                        }
                        else if (!this.TryAppendInArray<int>(builder, ref whereText, whereInData, inOperator) && !this.TryAppendInArray<string>(builder, ref whereText, whereInData, inOperator) && !this.TryAppendInArray<DateTime>(builder, ref whereText, whereInData, inOperator) && !this.TryAppendInArray<decimal>(builder, ref whereText, whereInData, inOperator) && !this.TryAppendInArray<Guid>(builder, ref whereText, whereInData, inOperator))
                        {
                            this.AppendInParameters(builder, ref whereText, whereInData, inOperator);
                        }
                    }
                    // IN over a subquery: the nested criteria is built recursively with BuildSql
                    // and embedded whole, and its parameters are appended after those already on
                    // the builder. A null criteria gives (1=0).
                    QueryCriteria.WhereInCriteria whereInCriteria = baseWhere as QueryCriteria.WhereInCriteria;
                    if (whereInCriteria != null)
                    {
                        if (whereInCriteria.Criteria == null)
                        {
                            whereText += "(1=0)";
                        }
                        else
                        {
                            string criteriaOperator = (whereInCriteria.Not ? "NOT" : "") + "IN";
                            string fieldSql = this.ResolveFieldSql(builder, whereInCriteria.FieldName);
                            QueryProcessor.SqlBuilder subBuilder = this.BuildSql(whereInCriteria.Criteria);
                            string inCondition = fieldSql + criteriaOperator + "(" + subBuilder.GetSqlText() + ")";
                            whereText = whereText + "(" + inCondition + ")";
                            builder.GetParameters().AddRange(subBuilder.GetParameters());
                        }
                    }
                }
                // The clause is added only when some entry produced text.
                if (!string.IsNullOrEmpty(whereText))
                {
                    builder.SetSqlText(builder.GetSqlText() + " WHERE " + whereText);
                }
            }
        }

        private void AppendInParameters(QueryProcessor.SqlBuilder builder, ref string whereText, QueryCriteria.WhereInData whereInData, string inOperator)
        {
            // NextParameterName ignores its argument; Select only supplies one name per value, in
            // value order.
            string inList = inOperator + "(" + string.Join(",", whereInData.Values.Select(this.NextParameterName).ToArray<string>()) + ")";
            List<string> conditions = new List<string>();
            foreach (string fieldName in whereInData.FieldNames)
            {
                string fieldSql = this.ResolveFieldSql(builder, fieldName);
                conditions.Add(fieldSql + inList);
            }
            builder.GetParameters().AddRange(whereInData.Values);
            whereText = whereText + "(" + string.Join("+", conditions.ToArray()) + ")";
        }

        /// <summary>
        /// Succeeds only when every value is a T. The whole list is then cast into a List&lt;T&gt;
        /// and added as a single parameter, and the IN target is a subselect token carrying that
        /// parameter's index. The index is taken only after the type check passes, so a failed
        /// attempt uses no number. Each field in FieldNames is tested against the same token, and
        /// the tests are joined with +.
        /// </summary>
        private bool TryAppendInArray<T>(QueryProcessor.SqlBuilder builder, ref string whereText, QueryCriteria.WhereInData whereInData, string inOperator)
        {
            if (whereInData.Values.All(i => i is T))
            {
                string inList = string.Concat(new object[]
                {
                    inOperator,
                    "(SELECT _$$INARR FROM INARR{",
                    this.NextParameterIndex(),
                    "}_))"
                });
                List<string> conditions = new List<string>();
                foreach (string fieldName in whereInData.FieldNames)
                {
                    string fieldSql = this.ResolveFieldSql(builder, fieldName);
                    conditions.Add(fieldSql + inList);
                }
                builder.GetParameters().Add(whereInData.Values.Select(i => (T)i).ToList<T>());
                whereText = whereText + "(" + string.Join("+", conditions.ToArray()) + ")";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Produces two GROUP BY lists from the SimpleField entries of Groups. The inner list,
        /// appended straight to sqlText, uses each field's AlternativeName or its resolved SQL. The
        /// outer list is kept on the builder for the union wrapper. It uses the result field's
        /// DbFieldName, else the AlternativeName of a matching simple select, else the resolved
        /// SQL. A group name equal to a stub select's AlternativeName goes only to the outer list.
        /// </summary>
        private void BuildGroupByClause(QueryProcessor.SqlBuilder builder)
        {
            List<string> groupFields = new List<string>();
            List<string> outerGroupFields = new List<string>();
            foreach (QueryCriteria.BaseField baseField in builder.GetCriteria().Groups)
            {
                QueryCriteria.SimpleField simpleField = baseField as QueryCriteria.SimpleField;
                if (simpleField != null)
                {
                    if (builder.GetCriteria().Selects.Where((QueryCriteria.BaseField s) => s is QueryCriteria.StubField).Cast<QueryCriteria.StubField>().Any((QueryCriteria.StubField s) => s.AlternativeName == simpleField.FieldName))
                    {
                        outerGroupFields.Add(simpleField.FieldName);
                    }
                    else
                    {
                        string groupName = (from f in builder.GetFields()
                                            where f.FieldName == simpleField.FieldName
                                            select f.DbFieldName).FirstOrDefault<string>() ?? (from s in builder.GetCriteria().Selects.OfType<QueryCriteria.SimpleField>()
                                                                                                where s.FieldName == simpleField.FieldName
                                                                                                select s.AlternativeName).FirstOrDefault<string>();
                        if (groupName == null)
                        {
                            groupName = this.ResolveFieldSql(builder, simpleField.FieldName);
                        }
                        outerGroupFields.Add(groupName);
                        // The inner list always uses freshly resolved SQL, even when the outer
                        // list took a result-field name.
                        groupName = this.ResolveFieldSql(builder, simpleField.FieldName);
                        string item = simpleField.AlternativeName ?? groupName;
                        groupFields.Add(item);
                    }
                }
            }
            if (groupFields.Count > 0)
            {
                builder.SetSqlText(builder.GetSqlText() + " GROUP BY " + string.Join(",", groupFields.ToArray()));
            }
            if (outerGroupFields.Count > 0)
            {
                // Appended to any earlier outer text, which starts as null and so concatenates as
                // empty.
                builder.SetGroupByClause(builder.GetGroupByClause() + " GROUP BY " + string.Join(",", outerGroupFields.ToArray()));
            }
        }

        /// <summary>
        /// Collects ORDER BY terms into the builder's separate order clause, which BuildSql appends
        /// last whether or not unions wrap the query. Null entries are skipped, and descending
        /// order adds DESC. A result field's DbFieldName is preferred; otherwise the name goes
        /// through ResolveFieldSql.
        /// </summary>
        private void BuildOrderByClause(QueryProcessor.SqlBuilder builder)
        {
            List<string> orderFields = new List<string>();
            foreach (QueryCriteria.Order order in builder.GetCriteria().Orders)
            {
                if (order != null)
                {
                    // Names starting with ENTRY_ and ending with _AUTOINC skip resolution. A
                    // substring of the name, taken from index 4 and five characters shorter than
                    // the whole, is written as is.
                    if (order.FieldName.StartsWith("ENTRY_") && order.FieldName.EndsWith("_AUTOINC"))
                    {
                        string item = order.FieldName.Substring(4, order.FieldName.Length - 5);
                        orderFields.Add(item + (order.Asc ? "" : " DESC"));
                    }
                    else
                    {
                        string orderName = (from f in builder.GetFields()
                                            where f.FieldName == order.FieldName
                                            select f.DbFieldName).FirstOrDefault<string>();
                        orderName = (orderName ?? this.ResolveFieldSql(builder, order.FieldName));
                        orderFields.Add(orderName + (order.Asc ? "" : " DESC"));
                    }
                }
            }
            if (orderFields.Count > 0)
            {
                builder.SetOrderByClause(builder.GetOrderByClause() + " ORDER BY " + string.Join(",", orderFields.ToArray()));
            }
        }

        /// <summary>
        /// Builds the complete SQL for one criteria, recursing for subquery joins, IN-subqueries
        /// and unions. Order matters. Aliases and joined builders must exist before the select list
        /// is built, because ResolveFieldSql and FindField read them. The select list must come
        /// before WHERE, GROUP BY and ORDER BY, which look up result fields. Parameters are
        /// appended in the order the pieces are built.
        /// </summary>
        private QueryProcessor.SqlBuilder BuildSql(QueryCriteria criteria)
        {
            QueryProcessor.SqlBuilder builder = new QueryProcessor.SqlBuilder(criteria);
            builder.SetSqlText("SELECT ");
            // The main table is registered under the key "[]", which matches the empty bracketed
            // alias written after it in the FROM part.
            builder.GetTableAliases().Add("[]", this.ResolveTableName(criteria.ObjectName, builder));
            foreach (QueryCriteria.JoinInfo joinInfo in criteria.Joins)
            {
                string tableName = this.ResolveTableName(joinInfo.ObjectName, builder);
                if (joinInfo.Criteria == null)
                {
                    // A plain join maps its alias, or the table name when no alias is given, to
                    // the table; repeating an alias overwrites the earlier entry instead of
                    // throwing.
                    builder.GetTableAliases()[joinInfo.Alias ?? tableName] = tableName;
                }
                else
                {
                    if (string.IsNullOrEmpty(joinInfo.Alias))
                    {
                        throw new PrisanixException("当使用自定义InnerJoinSelect的时候必须指定Alias的值！");
                    }
                    // A subquery join is built right away and registered under its alias in both
                    // maps, with the alias mapping to itself. Its parameters go onto this builder
                    // before any parameter of the outer query's own clauses. A repeated alias
                    // throws from Dictionary.Add.
                    builder.GetJoinedBuilders().Add(joinInfo.Alias, this.BuildSql(joinInfo.Criteria));
                    builder.GetTableAliases().Add(joinInfo.Alias, joinInfo.Alias);
                    builder.GetParameters().AddRange(builder.GetJoinedBuilders()[joinInfo.Alias].GetParameters());
                }
            }
            this.BuildSelectClause(builder);
            // FROM is written after the select list and names the resolved main table with the
            // empty alias [].
            builder.SetSqlText(builder.GetSqlText() + "  FROM  [" + this.ResolveTableName(criteria.ObjectName, builder) + "] []");
            foreach (QueryCriteria.JoinInfo joinInfo2 in criteria.Joins)
            {
                // The join type stays INNER for any value other than Inner, Left or Right.
                string joinType = "INNER ";
                switch (joinInfo2.Type)
                {
                    case QueryCriteria.JoinInfo.JoinType.Inner:
                        joinType = "INNER ";
                        break;
                    case QueryCriteria.JoinInfo.JoinType.Left:
                        joinType = "LEFT ";
                        break;
                    case QueryCriteria.JoinInfo.JoinType.Right:
                        joinType = "RIGHT ";
                        break;
                }
                if (joinInfo2.Criteria == null)
                {
                    string joinTable = this.ResolveTableName(joinInfo2.ObjectName, builder);
                    builder.SetSqlText(builder.GetSqlText() + joinType + "  JOIN [" + joinTable + "] [" + (joinInfo2.Alias ?? string.Empty) + "]  ON ");
                    // Left and right field lists are paired by position, so RightFieldNames must
                    // be at least as long as LeftFieldNames; pairs are joined with +. Right names
                    // are qualified with the alias, or with the table name when no alias is set.
                    for (int i = 0; i < joinInfo2.LeftFieldNames.Length; i++)
                    {
                        if (i > 0)
                        {
                            builder.SetSqlText(builder.GetSqlText() + "+");
                        }
                        builder.SetSqlText(builder.GetSqlText() + this.ResolveFieldSql(builder, joinInfo2.LeftFieldNames[i]) + "=" + this.ResolveFieldSql(builder, (joinInfo2.Alias ?? this.ResolveTableName(joinInfo2.ObjectName, builder)) + "." + joinInfo2.RightFieldNames[i]));
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(joinInfo2.Alias))
                    {
                        throw new PrisanixException("当使用自定义InnerJoinSelect的时候必须指定Alias的值！");
                    }
                    QueryProcessor.SqlBuilder joinedBuilder;
                    if (builder.GetJoinedBuilders().TryGetValue(joinInfo2.Alias, out joinedBuilder))
                    {
                        // The sub-builder made in the first loop is embedded as a derived table
                        // under its alias; right-hand fields resolve against its result fields.
                        builder.SetSqlText(builder.GetSqlText() + joinType + "  JOIN (" + joinedBuilder.GetSqlText() + ") " + joinInfo2.Alias + "  ON ");
                        for (int j = 0; j < joinInfo2.LeftFieldNames.Length; j++)
                        {
                            if (j > 0)
                            {
                                builder.SetSqlText(builder.GetSqlText() + "+");
                            }
                            builder.SetSqlText(builder.GetSqlText() + this.ResolveFieldSql(builder, joinInfo2.LeftFieldNames[j]) + "=" + this.ResolveFieldSql(builder, joinInfo2.Alias + "." + joinInfo2.RightFieldNames[j]));
                        }
                    }
                }
            }
            // WHERE goes straight into sqlText, and GROUP BY writes its inner list there too.
            // HAVING, ORDER BY and the outer GROUP BY are held aside until the union decision
            // below.
            this.BuildWhereClause(builder);
            this.BuildGroupByClause(builder);
            this.BuildHavingClause(builder);
            this.BuildOrderByClause(builder);
            // With unions, the query and each union query are stacked with UNION ALL inside a
            // derived table named allu, and an outer SELECT re-aggregates it. Outer columns are
            // taken by index from the result fields. This relies on one result field per select
            // entry, in the same order BuildSelectClause adds them.
            if (builder.GetCriteria().Unions.Count > 0)
            {
                List<string> columns = new List<string>();
                List<string> havings = new List<string>();
                // Plain and stub columns are selected by name; SUM and SUM-stub columns are summed
                // again across the stacked rows.
                for (int k = 0; k < builder.GetCriteria().Selects.Count; k++)
                {
                    if (builder.GetCriteria().Selects[k] is QueryCriteria.SimpleField)
                    {
                        columns.Add(builder.GetFields()[k].DbFieldName);
                    }
                    if (builder.GetCriteria().Selects[k] is QueryCriteria.SumField)
                    {
                        columns.Add(string.Format("SUM([{0}])", builder.GetFields()[k].DbFieldName));
                    }
                    QueryCriteria.SumStubField sumStubField = builder.GetCriteria().Selects[k] as QueryCriteria.SumStubField;
                    if (sumStubField != null)
                    {
                        columns.Add(string.Format("SUM([{0}])", builder.GetFields()[k].DbFieldName));
                    }
                    if (builder.GetCriteria().Selects[k] is QueryCriteria.StubField && sumStubField == null)
                    {
                        columns.Add(string.Format("[{0}]", builder.GetFields()[k].DbFieldName));
                    }
                }
                // Each SumNotEqualsZero test is repeated against the result field's column name; a
                // test whose field is not among the result fields is dropped.
                foreach (QueryCriteria.BaseField baseField in builder.GetCriteria().Havings)
                {
                    QueryCriteria.SumNotEqualsZeroField sumNotEqualsZeroField = baseField as QueryCriteria.SumNotEqualsZeroField;
                    if (sumNotEqualsZeroField != null)
                    {
                        Field field = builder.GetFields().FirstOrDefault((Field f) => f.FieldName == sumNotEqualsZeroField.FieldName);
                        if (field != null)
                        {
                            havings.Add("HAVING SUM([" + field.DbFieldName + "])<>0");
                        }
                    }
                }
                // Read before the unions are built; each union gets its own builder, so this value
                // belongs to the outer query only.
                string groupByClause = builder.GetGroupByClause();
                if (builder.GetCriteria().Selects.Any<QueryCriteria.BaseField>() && builder.GetCriteria().Selects.All((QueryCriteria.BaseField s) => s is QueryCriteria.SumField || s is QueryCriteria.SumStubField))
                {
                    columns.Add("1");
                }
                // For result-field column names c1 and c2 behind a plain and a SUM select, the
                // outer text starts SELECT c1,SUM([c2]) FROM ( and is followed by the inner SQL
                // and each union after UNION ALL.
                string unionSql = "SELECT " + string.Join(",", columns.ToArray()) + " FROM  (";
                unionSql = unionSql + "\r\n" + builder.GetSqlText() + "\r\n";
                foreach (QueryCriteria unionCriteria in builder.GetCriteria().Unions)
                {
                    QueryProcessor.SqlBuilder unionBuilder = this.BuildSql(unionCriteria);
                    unionSql = unionSql + " UNION ALL \r\n" + unionBuilder.GetSqlText() + "\r\n";
                    // Each union's parameters follow those of the main query, in union order.
                    builder.GetParameters().AddRange(unionBuilder.GetParameters());
                }
                if (groupByClause == null && havings.Count > 0)
                {
                    groupByClause = "1=1";
                }
                // The inner HAVING from BuildHavingClause is not used on this path; the outer
                // HAVING texts and the order clause follow the derived table and its group clause.
                unionSql = unionSql + ") allu " + groupByClause + ((havings.Count > 0) ? (" " + string.Join(" ", havings.ToArray())) : "") + builder.GetOrderByClause();
                builder.SetSqlText(unionSql);
            }
            else
            {
                // Without unions, the held-aside HAVING and ORDER BY are appended; either may
                // still be null, which adds nothing.
                builder.SetSqlText(builder.GetSqlText() + builder.GetHavingClause() + builder.GetOrderByClause());
            }
            return builder;
        }

        /// <summary>
        /// Per-query state for BuildSql: the growing SQL text, the clauses held aside for final
        /// assembly, the parameter list, the result fields and count field, and the alias and
        /// subquery maps used for name resolution. One builder is made per criteria, including each
        /// subquery and union.
        /// </summary>
        private class SqlBuilder
        {
            public SqlBuilder(QueryCriteria criteria)
            {
                this.criteria = criteria;
                this.fields = new List<Field>();
                this.parameters = new List<object>();
                this.tableAliases = new Dictionary<string, string>();
                this.joinedBuilders = new Dictionary<string, QueryProcessor.SqlBuilder>();
            }
            public QueryCriteria GetCriteria()
            {
                return this.criteria;
            }   
            public string GetSqlText()
            {
                return this.sqlText;
            }        
            public void SetSqlText(string value)
            {
                this.sqlText = value;
            }
            public string GetOrderByClause()
            {
                return this.orderByClause;
            }
            public void SetOrderByClause(string value)
            {
                this.orderByClause = value;
            }
            public string GetGroupByClause()
            {
                return this.groupByClause;
            }
            public void SetGroupByClause(string value)
            {
                this.groupByClause = value;
            }
            public string GetHavingClause()
            {
                return this.havingClause;
            }
            public void SetHavingClause(string value)
            {
                this.havingClause = value;
            }
            public List<object> GetParameters()
            {
                return this.parameters;
            }
            public Field GetCountField()
            {
                return this.countField;
            }
            public void SetCountField(Field value)
            {
                this.countField = value;
            }
            public List<Field> GetFields()
            {
                return this.fields;
            }
            public Dictionary<string, string> GetTableAliases()
            {
                return this.tableAliases;
            }
            public Dictionary<string, QueryProcessor.SqlBuilder> GetJoinedBuilders()
            {
                return this.joinedBuilders;
            }
            private readonly QueryCriteria criteria;
            /// <summary>
            /// Starts null; BuildSql sets it to SELECT before anything is appended.
            /// </summary>
            private string sqlText;
            /// <summary>
            /// These three clauses are held apart from sqlText so they can follow either the plain
            /// query or the union wrapper; each stays null until set.
            /// </summary>
            private string orderByClause;
            private string groupByClause;
            private string havingClause;
            /// <summary>
            /// Values in the order they were appended, passed as an array by ExecuteQuery; a typed
            /// IN list occupies one entry.
            /// </summary>
            private readonly List<object> parameters;
            /// <summary>
            /// Given to QueryResult as its count field; set from the selected code field or a
            /// synthetic field, and otherwise left null.
            /// </summary>
            private Field countField;
            /// <summary>
            /// Result fields in select order; ResolveFieldSql, FindField, GROUP BY, ORDER BY and
            /// the union wrapper all look names up here.
            /// </summary>
            private readonly List<Field> fields;
            /// <summary>
            /// Alias to table name, with "[]" for the main table; a subquery join maps its alias to
            /// itself.
            /// </summary>
            private readonly Dictionary<string, string> tableAliases;
            /// <summary>
            /// Alias of each subquery join to the builder made for its criteria.
            /// </summary>
            private readonly Dictionary<string, QueryProcessor.SqlBuilder> joinedBuilders;
        }
        
        /// <summary>
        /// Builds the SQL, runs it with the collected parameters, and hands the rows, result fields
        /// and count field to the result. For exactly QueryResult the class is constructed
        /// directly. For any other type, CodeGenerator makes a type from resultType and
        /// QueryResult, which is created with the same four constructor arguments, so it must
        /// accept them.
        /// </summary>
        public IQueryResult ExecuteQuery(QueryCriteria criteria, Type resultType)
        {
            QueryProcessor.SqlBuilder builder = this.BuildSql(criteria);
            IList<KDataRow> dataSource = this.GetServerContext().Data.ExecuteToList(builder.GetSqlText(), builder.GetParameters().ToArray());
            if (resultType == typeof(QueryResult))
            {
                return new QueryResult(this.GetServerContext().Name, dataSource, builder.GetFields(), builder.GetCountField());
            }
            return (IQueryResult)Activator.CreateInstance(this.GetServerContext().CodeGenerator.GenerateType(resultType, typeof(QueryResult)), BindingFlags.CreateInstance, null, new object[]
            {
                this.GetServerContext().Name,
                dataSource,
                builder.GetFields(),
                builder.GetCountField()
            }, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Stores the context used for metadata, data access, code generation and the name passed
        /// to results.
        /// </summary>
        public QueryProcessor(KServerContext context)
        {
            serverContext = context;
        }

        /// <summary>
        /// Used as a Select selector; the argument is not read, and each call takes the next
        /// counter value.
        /// </summary>
        private string NextParameterName(object value)
        {
            return "@" + NextParameterIndex();
        }

        /// <summary>
        /// Shared by all instances and never reset in this class, so parameter numbers keep
        /// increasing for as long as the type is loaded.
        /// </summary>
        private static int parameterIndex;
        private readonly KServerContext serverContext;
    }
}
