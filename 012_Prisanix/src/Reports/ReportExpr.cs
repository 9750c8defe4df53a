/*
 * Evaluates a small numeric expression. A bare name is read through the getField callback, while
 * name(args) is parsed, its arguments are evaluated recursively, and the results are combined
 * through ReportMath for div, pct and neg.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Reports;

/// <summary>
/// Минимальный вычислитель расчётных выражений отчёта (мини-DSL):
/// ссылки на поля, вызовы div(a,b) / pct(a,b) / neg(x). Без строковых
/// литералов — расчёты отчётов числовые.
/// </summary>
public static class ReportExpr
{
    /// <summary>
    /// Вычисляет выражение. <paramref name="getField"/> возвращает значение поля/колонки
    /// по имени.
    /// </summary>
    public static object Evaluate(string expr, Func<string, object> getField)
    {
        // A blank or null expression evaluates to zero, even before getField is checked.
        if (string.IsNullOrWhiteSpace(expr))
        {
            return decimal.Zero;
        }

        if (getField == null)
        {
            throw new ArgumentNullException(nameof(getField));
        }

        string trimmed = expr.Trim();

        (string Name, string[] Args)? call = ParseCall(trimmed);

        // Anything not shaped like a call, e.g. 'Сумма' or '(a)', is treated as a field name.
        if (!call.HasValue)
        {
            return getField(trimmed);
        }

        // ParseCall lowercases the name, so 'DIV(a, b)' matches 'div'. Calls may nest:
        // 'pct(neg(a), b)' evaluates neg(a) first.
        switch (call.Value.Name)
        {
            case "div":
                RequireArgCount(call.Value, 2, trimmed);
                return ReportMath.Div(Evaluate(call.Value.Args[0], getField), Evaluate(call.Value.Args[1], getField));
            case "pct":
                RequireArgCount(call.Value, 2, trimmed);
                return ReportMath.Pct(Evaluate(call.Value.Args[0], getField), Evaluate(call.Value.Args[1], getField));
            case "neg":
                RequireArgCount(call.Value, 1, trimmed);
                return ReportMath.Neg(Evaluate(call.Value.Args[0], getField));
            default:
                throw new ArgumentException($"Unknown report expression '{trimmed}'.", nameof(expr));
        }
    }

    private static void RequireArgCount((string Name, string[] Args) call, int count, string expr)
    {
        if (call.Args.Length != count)
        {
            throw new ArgumentException($"Expression '{expr}' expects {count} argument(s).", nameof(expr));
        }
    }

    private static (string Name, string[] Args)? ParseCall(string expr)
    {
        int open = expr.IndexOf('(');

        // No call is found when the first '(' is at index 0 or absent, or when the text does not
        // end with ')'.
        if (open <= 0 || !expr.EndsWith(")", StringComparison.Ordinal))
        {
            return null;
        }

        string name = expr.Substring(0, open).Trim().ToLowerInvariant();

        // A space inside the name, e.g. 'my fn(x)', also makes the text a field reference.
        if (name.Length == 0 || name.IndexOf(' ') >= 0)
        {
            return null;
        }

        // Takes everything between the first '(' and the final ')'.
        string inner = expr.Substring(open + 1, expr.Length - open - 2);

        return (name, SplitArgs(inner));
    }

    private static string[] SplitArgs(string inner)
    {
        var args = new List<string>();
        int depth = 0;
        int from = 0;

        for (int i = 0; i < inner.Length; i++)
        {
            char ch = inner[i];

            // depth counts open parentheses, so commas inside nested calls do not split: 'neg(a),
            // b' yields 'neg(a)' and 'b'.
            if (ch == '(')
            {
                depth++;
            }
            else if (ch == ')')
            {
                depth--;
            }
            else if (ch == ',' && depth == 0)
            {
                args.Add(inner.Substring(from, i - from).Trim());
                from = i + 1;
            }
        }

        args.Add(inner.Substring(from).Trim());

        // Empty pieces are dropped, so 'div(a,)' yields one argument and fails the count check.
        return args.Where(a => a.Length > 0).ToArray();
    }
}
