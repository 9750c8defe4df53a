/*
 * Builds parameterized SELECT, UPDATE, DELETE and INSERT statements and returns each as an
 * SqlQuery holding the text and the values in the same order as their placeholders. Values always
 * become @Name placeholders, while table, field and order names are written into the text as
 * given. In UPDATE statements the condition placeholders get a "1" suffix so they stay distinct
 * from SET placeholders for the same column. Truncate is a separate string-cutting helper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Prisanix.Core;

namespace Prisanix.Database
{
    public static class SqlHelper
    {
        /// <summary>
        /// Null, empty or short-enough strings come back unchanged. For example, ("abcdef", 3)
        /// gives "abc", but ("abcdef", 0) or a negative length returns "abcdef" whole instead of an
        /// empty string.
        /// </summary>
        public static string Truncate(String value, int length)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= length)
                return value;
            return length <= 0 ? value : value.Substring(0, length);
        }

        public static SqlQuery GenerateSelectSql(String tableName, string conditionField, object conditionValue)
        {
            var parameters = new List<object>();
            StringBuilder sb = new StringBuilder("SELECT * FROM ");
            sb.Append(tableName);
            if (conditionField != null)
            {
                sb.AppendFormat(" WHERE {0}=@{0}", conditionField);
                parameters.Add(conditionValue);
            }
            return new SqlQuery { Sql = sb.ToString(), Parameters = parameters.ToArray() };
        }

        public static SqlQuery GenerateSelectSql(String tableName, string conditionField, object conditionValue, string orderField)
        {
            // A null conditionField becomes null arrays, which the overload below treats as no
            // condition.
            return GenerateSelectSql(tableName, conditionField == null ? null : new[] { conditionField }, conditionField == null ? null : new[] { conditionValue }, orderField);
        }

        public static SqlQuery GenerateSelectSql(String tableName, string[] conditionFields, object[] conditionValues, string orderField)
        {
            var parameters = new List<object>();
            StringBuilder sb = new StringBuilder("SELECT * FROM ");
            sb.Append(tableName);

            if (conditionFields != null && conditionFields.Length > 0)
            {
                sb.Append(" WHERE ");
                sb.Append(string.Join(" AND ", conditionFields.Select(c => string.Format("{0}=@{0}", c)).ToArray()));
                // conditionValues must match conditionFields by position and count, and nothing
                // checks this; AddRange throws if conditionValues is null.
                parameters.AddRange(conditionValues);
            }
            if (orderField != null)
            {
                // orderField is inserted verbatim; for example, "DateTime DESC" yields " ORDER BY
                // DateTime DESC".
                sb.AppendFormat(" ORDER BY {0}", orderField);
            }

            return new SqlQuery { Sql = sb.ToString(), Parameters = parameters.ToArray() };
        }

        public static SqlQuery GenerateUpdateSql(KDataRow row, String tableName)
        {
            // Empty condition arrays produce an UPDATE with no WHERE clause, which affects every
            // row of the table.
            return GenerateUpdateSql(row, tableName, new string[] { }, new object[] { });
        }

        public static SqlQuery GenerateUpdateSql(KDataRow row, String tableName, string conditionField, object conditionValue)
        {
            return GenerateUpdateSql(row, tableName, new[] { conditionField }, new[] { conditionValue });
        }

        public static SqlQuery GenerateUpdateSql(KDataRow row, String tableName, string[] conditionFields, object[] conditionValues)
        {
            // Passing null for changedFields makes the main overload use row.GetChangedFields().
            return GenerateUpdateSql(row, null, tableName, conditionFields, conditionValues);
        }

        public static SqlQuery GenerateUpdateSql(KDataRow row, IEnumerable<string> changedFields, String tableName, string[] conditionFields, object[] conditionValues)
        {
            var parameters = new List<object>();
            StringBuilder sb = new StringBuilder("UPDATE " + tableName + " SET ");
            // Each field adds "Field=@Field," and its row value, so the parameters follow the SET
            // order.
            foreach (String fieldName in changedFields ?? row.GetChangedFields())
            {
                sb.AppendFormat("{0}=@{0},", fieldName);
                parameters.Add(row[fieldName]);
            }
            // Removes the trailing comma left by the last SET item.
            sb.Remove(sb.Length - 1, 1);

            // conditionFields must not be null; the overloads above always pass arrays.
            if (conditionFields.Length > 0)
            {
                sb.Append(" WHERE ");
                // For example, changed Data with condition Code=5 gives "UPDATE t SET Data=@Data
                // WHERE Code=@Code1" and parameters [Data value, 5]. All SET values come first,
                // then all condition values.
                sb.Append(String.Join(" AND ", conditionFields.Select(c => string.Format("{0}=@{0}1", c)).ToArray()));
                parameters.AddRange(conditionValues);
            }

            return new SqlQuery { Sql = sb.ToString(), Parameters = parameters.ToArray() };
        }

        public static SqlQuery GenerateDeleteSql(String tableName, string[] conditionFields, object[] conditionValues)
        {
            var parameters = new List<object>();
            StringBuilder sb = new StringBuilder("DELETE FROM " + tableName);

            // With an empty conditionFields array there is no WHERE clause, so the statement
            // deletes every row.
            if (conditionFields.Length > 0)
            {
                sb.Append(" WHERE ");
                sb.Append(string.Join(" AND ", conditionFields.Select(c => string.Format("{0}=@{0}", c)).ToArray()));
                parameters.AddRange(conditionValues);
            }

            return new SqlQuery { Sql = sb.ToString(), Parameters = parameters.ToArray() };
        }

        public static SqlQuery GenerateInsertSql(KDataRow row, String tableName)
        {
            var parameters = new List<object>();
            StringBuilder sb = new StringBuilder("INSERT INTO " + tableName + " (");
            StringBuilder sbVals = new StringBuilder(" VALUES (");
            foreach (var field in row.GetFields())
            {
                // DBNull.Value is a singleton, so this reference comparison detects database
                // nulls.
                if (row[field] != DBNull.Value)
                {
                    sb.AppendFormat("{0},", field);
                    sbVals.AppendFormat("@{0},", field);
                    parameters.Add(row[field]);
                }
            }
            // Both builders lose their trailing comma before being closed with parentheses.
            sb.Remove(sb.Length - 1, 1);
            sb.Append(") ");
            sbVals.Remove(sbVals.Length - 1, 1);
            sbVals.Append(")");

            return new SqlQuery { Sql = sb + sbVals.ToString(), Parameters = parameters.ToArray() };
        }

        /// <summary>
        /// Unlike GenerateInsertSql, this writes every field, and DBNull values are passed as
        /// parameters so those columns are set to NULL explicitly.
        /// </summary>
        public static SqlQuery GenerateInsertSqlByAllFields(KDataRow row, String tableName)
        {
            var parameters = new List<object>();
            StringBuilder sb = new StringBuilder("INSERT INTO " + tableName + " (");
            StringBuilder sbVals = new StringBuilder(" VALUES (");
            foreach (String field in row.GetFields())
            {
                sb.AppendFormat("{0},", field);
                sbVals.AppendFormat("@{0},", field);
                parameters.Add(row[field]);
            }
            sb.Remove(sb.Length - 1, 1);
            sb.Append(") ");
            sbVals.Remove(sbVals.Length - 1, 1);
            sbVals.Append(")");

            return new SqlQuery { Sql = sb + sbVals.ToString(), Parameters = parameters.ToArray() };
        }

        /// <summary>
        /// The order of Parameters matches the order in which the placeholders appear in Sql.
        /// </summary>
        public class SqlQuery
        {
            public string Sql { get; set; }

            public object[] Parameters { get; set; }
        }
    }
}
