/*
 * Builds SQL text for select, update, delete and insert statements and returns it in a SqlQuery
 * together with an ordered array of parameter values. Column names go into the text as name=@name,
 * and the matching values are added to Parameters in the same order as their placeholders appear.
 * Update and insert statements take their columns and values from a KDataRow. Truncate is a
 * separate string extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Prisanix.Core;
using System.Collections;

namespace Prisanix.Database
{
    public static class Helper
    {
        /// <summary>
        /// Returns the first length characters only when value is longer than length. Null, empty
        /// or short strings, and any zero or negative length, come back unchanged: "abcdef" with 3
        /// gives "abc", and with 10 or 0 gives "abcdef".
        /// </summary>
        public static string Truncate(this string value, int length)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= length)
            {
                return value;
            }
            else
            {
                if (length <= 0)
                {
                    return value;
                }
                else
                {
                    return value.Substring(0, length);
                }
            }
        }


        public static SqlQuery GenerateSelectSql(string tableName, string conditionField, object conditionValue)
        {
            var parameters = new List<object>();

            var resultSql = new StringBuilder("SELECT * FROM " + tableName);

            // With a null field, no WHERE clause is added and conditionValue is ignored. With
            // field Id, the text becomes SELECT * FROM T WHERE Id=@Id.
            if (conditionField != null)
            {
                resultSql.AppendFormat(" WHERE {0}=@{0}", conditionField);
                parameters.Add(conditionValue);
            }
            return new SqlQuery() { Sql = resultSql.ToString(), Parameters = parameters.ToArray() };
        }

        public static SqlQuery GenerateSelectSql(string tableName, string conditionField, object conditionValue, string orderField)
        {
            // Wraps the single condition in one-element arrays. When the field is null it passes
            // null for both arrays, so the array overload adds no WHERE clause.
            return GenerateSelectSql(tableName, conditionField == null ? null : new string[] { conditionField },
                conditionField == null ? null : new object[] { conditionValue }, orderField);
        }


        public static SqlQuery GenerateSelectSql(string tableName, string[] conditionFields, object[] conditionValues,
            string orderField)
        {
            var parameters = new List<object>();
            var resultSql = new StringBuilder("SELECT * FROM " + tableName);
            // conditionValues are appended as a whole, so they must match conditionFields in count
            // and order. Fields Id and Kind give WHERE Id=@Id AND Kind=@Kind, with the values in
            // that order.
            if (conditionFields != null && conditionFields.Length > 0)
            {
                resultSql.Append(" WHERE ");
                resultSql.Append(String.Join(" AND ", conditionFields.Select(c => String.Format("{0}=@{0}", c)).ToArray()));
                parameters.AddRange(conditionValues);
            }

            if (orderField != null)
            {
                resultSql.AppendFormat(" ORDER BY {0}", orderField);
            }

            return new SqlQuery() { Sql = resultSql.ToString(), Parameters = parameters.ToArray() };
        }

        public static SqlQuery GenerateUpdateSql(KDataRow row, string tableName)
        {
            // Empty condition arrays produce no WHERE clause, so the statement applies to every
            // row of the table.
            return GenerateUpdateSql(row, tableName, new string[] { }, new object[] { });
        }

        public static SqlQuery GenerateUpdateSql(KDataRow row, string tableName, string conditionField, object conditionValue)
        {
            return GenerateUpdateSql(row, tableName, new string[] { conditionField }, new object[] { conditionValue });
        }

        public static SqlQuery GenerateUpdateSql(KDataRow row, string tableName, string[] conditionFields, object[] conditionValues)
        {
            return GenerateUpdateSql(row, null, tableName, conditionFields, conditionValues);
        }

        public static SqlQuery GenerateUpdateSql(KDataRow row, IEnumerable<string> changedFields, string tableName, string[] conditionFields, object[] conditionValues)
        {
            var parameters = new List<object>();
            var resultSql = new StringBuilder("UPDATE " + tableName + " SET ");
            // A null changedFields falls back to the row's changed-field list. Each field adds
            // field=@field, and its current row value is added in the same position.
            foreach (var field in changedFields ?? row.GetChangedFields())
            {
                resultSql.AppendFormat("{0}=@{0},", field);
                parameters.Add(row[field]);
            }
            resultSql.Remove(resultSql.Length - 1, 1);

            if (conditionFields.Length > 0)
            {
                resultSql.Append(" WHERE ");
                // Condition placeholders get a trailing 1, so a column that is both set and
                // filtered gets two separate names. With SET Id and WHERE Id, the text holds
                // Id=@Id and Id=@Id1, and Parameters holds the new value before the condition
                // value.
                resultSql.Append(String.Join(" AND ", conditionFields.Select(c => String.Format("{0}=@{0}1", c)).ToArray()));
                parameters.AddRange(conditionValues);
            }

            return new SqlQuery() { Sql = resultSql.ToString(), Parameters = parameters.ToArray() };
        }

        public static SqlQuery GenerateDeleteSql(string tableName, string[] conditionFields, object[] conditionValues)
        {
            var parameters = new List<object>();
            var resultSql = new StringBuilder("DELETE FROM " + tableName);

            if (conditionFields.Length > 0)
            {
                resultSql.Append(" WHERE ");
                resultSql.Append(String.Join(" AND ", conditionFields.Select(c => String.Format("{0}=@{0}", c)).ToArray()));
                parameters.AddRange(conditionValues);
            }

            return new SqlQuery() { Sql = resultSql.ToString(), Parameters = parameters.ToArray() };

        }

        public static SqlQuery GenerateInsertSql(KDataRow row, string tableName)
        {
            var parameters = new List<object>();
            var resultSql = new StringBuilder("INSERT INTO " + tableName + " (");
            var resultSql2 = new StringBuilder(" VALUES (");
            foreach (var field in row.GetFields())
            {
                // A column whose value is DBNull is left out of both lists and out of Parameters,
                // so all three stay aligned.
                if (row[field] != System.DBNull.Value)
                {
                    resultSql.AppendFormat("{0},", field);
                    resultSql2.AppendFormat("@{0},", field);
                    parameters.Add(row[field]);
                }
            }
            // Removes the comma the loop leaves after the last column and after the last
            // placeholder, then closes both lists and joins them into one statement.
            resultSql.Remove(resultSql.Length - 1, 1);
            resultSql.Append(") ");
            resultSql2.Remove(resultSql2.Length - 1, 1);
            resultSql2.Append(")");

            return new SqlQuery() { Sql = resultSql.ToString() + resultSql2.ToString(), Parameters = parameters.ToArray() };
        }

        /// <summary>
        /// Same as GenerateInsertSql, but keeps every field and passes DBNull values through as
        /// parameters.
        /// </summary>
        public static SqlQuery GenerateInsertSqlByAllFields(KDataRow row, string tableName)
        {
            var parameters = new List<object>();
            var resultSql = new StringBuilder("INSERT INTO " + tableName + " (");
            var resultSql2 = new StringBuilder(" VALUES (");
            foreach (var field in row.GetFields())
            {
                resultSql.AppendFormat("{0},", field);
                resultSql2.AppendFormat("@{0},", field);
                parameters.Add(row[field]);
            }
            resultSql.Remove(resultSql.Length - 1, 1);
            resultSql.Append(") ");
            resultSql2.Remove(resultSql2.Length - 1, 1);
            resultSql2.Append(")");

            return new SqlQuery() { Sql = resultSql.ToString() + resultSql2.ToString(), Parameters = parameters.ToArray() };
        }

        /// <summary>
        /// Carries the statement text and its values in placeholder order.
        /// </summary>
        public class SqlQuery
        {
            public string Sql { get; set; }
            public object[] Parameters { get; set; }
        }
    }
}
