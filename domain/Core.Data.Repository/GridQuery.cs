using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Newtonsoft.Json.Linq;

namespace valdaRia.Core.Data.Repository;

// Applies the filter, quick search, sort and paging of a MUI or Syncfusion grid to a row query,
// naming the row's properties (case-insensitive, dotted paths allowed). Unknown fields are ignored.
// Values are passed as query parameters.
public static class GridQuery
{
    public static async Task<MuiDataGridResponse<T>> ToMuiGridAsync<T>(this IQueryable<T> source, MuiDataGridQueryOption query, CancellationToken cancellationToken = default)
    {
        source = source.WhereMui(query);
        var count = await CountAsync(source, cancellationToken);
        source = source.OrderByMui(query);
        if (query != null && query.PageSize > 0)
        {
            source = source.Skip(Math.Max(query.Page, 0) * query.PageSize).Take(query.PageSize);
        }
        return new MuiDataGridResponse<T> { Result = await ToListAsync(source, cancellationToken), Count = count };
    }

    public static async Task<ListWithIndexOf<T>> ToSyncfusionGridAsync<T>(this IQueryable<T> source, SyncfusionDataAdapterRequest request, CancellationToken cancellationToken = default)
    {
        source = source.WhereSyncfusion(request);
        var count = await CountAsync(source, cancellationToken);
        if (request != null)
        {
            source = source.SortBy(request.Sorted?.Select(s => (s.Name, string.Equals(s.Direction, "descending", StringComparison.OrdinalIgnoreCase))));
            if (request.Skip > 0) source = source.Skip(request.Skip);
            if (request.Take > 0) source = source.Take(request.Take);
        }
        return new ListWithIndexOf<T> { Result = await ToListAsync(source, cancellationToken), Count = count };
    }

    public static IQueryable<T> WhereMui<T>(this IQueryable<T> source, MuiDataGridQueryOption query)
    {
        var filter = query?.FilterModel;
        if (filter == null) return source;
        var p = Expression.Parameter(typeof(T), "x");
        var parts = (filter.Items ?? new()).Select(i => Condition(p, i.Field, i.Operator, i.Value)).Where(e => e != null).ToList();
        if (parts.Count > 0)
        {
            var body = Combine(parts, string.Equals(filter.LogicOperator, "or", StringComparison.OrdinalIgnoreCase));
            source = source.Where(Expression.Lambda<Func<T, bool>>(body, p));
        }
        foreach (var word in filter.QuickFilterValues ?? new())
        {
            source = source.SearchContains(word, null);
        }
        return source;
    }

    public static IQueryable<T> WhereSyncfusion<T>(this IQueryable<T> source, SyncfusionDataAdapterRequest request)
    {
        if (request == null) return source;
        foreach (var search in request.Search ?? new())
        {
            source = source.SearchContains(search.Key, search.Fields);
        }
        var p = Expression.Parameter(typeof(T), "x");
        var parts = (request.Where ?? new()).Select(w => SyncfusionCondition(p, w)).Where(e => e != null).ToList();
        return parts.Count == 0 ? source : source.Where(Expression.Lambda<Func<T, bool>>(Combine(parts, false), p));
    }

    public static IQueryable<T> OrderByMui<T>(this IQueryable<T> source, MuiDataGridQueryOption query) =>
        source.SortBy(query?.SortModel?.Select(s => (s.Field, string.Equals(s.Sort, "desc", StringComparison.OrdinalIgnoreCase))));

    // Rows where any of the fields (all string properties when none are given) contains the key, ignoring case.
    public static IQueryable<T> SearchContains<T>(this IQueryable<T> source, string key, IEnumerable<string> fields)
    {
        if (string.IsNullOrWhiteSpace(key)) return source;
        var p = Expression.Parameter(typeof(T), "x");
        var members = (fields?.Any() == true
                ? fields.Select(f => Member(p, f))
                : typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(pi => pi.PropertyType == typeof(string) && pi.CanRead && pi.GetIndexParameters().Length == 0)
                    .Select(pi => (Expression)Expression.Property(p, pi)))
            .Where(m => m != null && m.Type == typeof(string)).ToList();
        if (members.Count == 0) return source;
        var body = Combine(members.Select(m => StringCondition(m, "contains", key.Trim())).ToList(), true);
        return source.Where(Expression.Lambda<Func<T, bool>>(body, p));
    }

    public static IQueryable<T> SortBy<T>(this IQueryable<T> source, IEnumerable<(string Field, bool Descending)> sorts)
    {
        var first = true;
        foreach (var (field, descending) in sorts ?? Enumerable.Empty<(string, bool)>())
        {
            var p = Expression.Parameter(typeof(T), "x");
            var member = Member(p, field);
            if (member == null) continue;
            var method = (first ? "OrderBy" : "ThenBy") + (descending ? "Descending" : "");
            source = source.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, new[] { typeof(T), member.Type },
                source.Expression, Expression.Quote(Expression.Lambda(member, p))));
            first = false;
        }
        return source;
    }

    public static Task<int> CountAsync<T>(IQueryable<T> source, CancellationToken cancellationToken = default) =>
        source.Provider is IAsyncQueryProvider ? EntityFrameworkQueryableExtensions.CountAsync(source, cancellationToken) : Task.FromResult(source.Count());

    public static Task<List<T>> ToListAsync<T>(IQueryable<T> source, CancellationToken cancellationToken = default) =>
        source.Provider is IAsyncQueryProvider ? EntityFrameworkQueryableExtensions.ToListAsync(source, cancellationToken) : Task.FromResult(source.ToList());

    private static Expression SyncfusionCondition(ParameterExpression p, SyncfusionWhereFilter filter)
    {
        if (filter == null) return null;
        if (!filter.IsComplex) return Condition(p, filter.Field, filter.Operator, filter.Value);
        var parts = (filter.Predicates ?? new()).Select(f => SyncfusionCondition(p, f)).Where(e => e != null).ToList();
        return parts.Count == 0 ? null : Combine(parts, string.Equals(filter.Condition, "or", StringComparison.OrdinalIgnoreCase));
    }

    private static Expression Combine(List<Expression> parts, bool or) =>
        parts.Aggregate((a, b) => or ? Expression.OrElse(a, b) : Expression.AndAlso(a, b));

    private static Expression Member(Expression p, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        Expression current = p;
        foreach (var name in path.Split('.'))
        {
            var prop = current.Type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null || prop.GetIndexParameters().Length > 0) return null;
            current = Expression.Property(current, prop);
        }
        return current;
    }

    private static Expression Condition(ParameterExpression p, string field, string op, object value)
    {
        var member = Member(p, field);
        if (member == null) return null;
        op = (op ?? "").Trim().ToLowerInvariant();
        var type = Nullable.GetUnderlyingType(member.Type) ?? member.Type;
        var nullable = !member.Type.IsValueType || Nullable.GetUnderlyingType(member.Type) != null;

        if (op is "isempty" or "isnotempty")
        {
            if (!nullable) return null;
            Expression empty = Expression.Equal(member, Expression.Constant(null, member.Type));
            if (type == typeof(string)) empty = Expression.OrElse(empty, Expression.Equal(member, Expression.Constant("")));
            return op == "isempty" ? empty : Expression.Not(empty);
        }

        if (op is "isanyof" or "in")
        {
            var items = Values(value).Select(v => type == typeof(string) ? v : Convert(v, type)).Where(v => v != null).ToList();
            if (items.Count == 0) return null;
            return Combine(items.Select(v => type == typeof(string)
                ? StringCondition(member, "equals", (string)v)
                : Expression.Equal(member, Parameter(v, member.Type))).ToList(), true);
        }

        var text = Text(value);
        if (string.IsNullOrEmpty(text)) return null;
        if (type == typeof(string)) return StringCondition(member, op, text);

        if (type == typeof(DateTime))
        {
            if (!TryDate(text, out var date)) return null;
            var dayOnly = date.TimeOfDay == TimeSpan.Zero;
            var next = date.AddDays(1);
            Expression At(DateTime d) => Parameter(d, member.Type);
            return op switch
            {
                "is" or "equals" or "equal" or "=" => dayOnly
                    ? Expression.AndAlso(Expression.GreaterThanOrEqual(member, At(date)), Expression.LessThan(member, At(next)))
                    : Expression.Equal(member, At(date)),
                "not" or "notequal" or "!=" => dayOnly
                    ? Expression.Not(Expression.AndAlso(Expression.GreaterThanOrEqual(member, At(date)), Expression.LessThan(member, At(next))))
                    : Expression.NotEqual(member, At(date)),
                "after" or "greaterthan" or ">" => dayOnly ? Expression.GreaterThanOrEqual(member, At(next)) : Expression.GreaterThan(member, At(date)),
                "onorafter" or "greaterthanorequal" or ">=" => Expression.GreaterThanOrEqual(member, At(date)),
                "before" or "lessthan" or "<" => Expression.LessThan(member, At(date)),
                "onorbefore" or "lessthanorequal" or "<=" => dayOnly ? Expression.LessThan(member, At(next)) : Expression.LessThanOrEqual(member, At(date)),
                _ => null
            };
        }

        var converted = Convert(text, type);
        if (converted == null) return null;
        var constant = Parameter(converted, member.Type);
        var comparable = type != typeof(bool) && !type.IsEnum && type != typeof(Guid);
        return op switch
        {
            "not" or "notequal" or "doesnotequal" or "!=" => Expression.NotEqual(member, constant),
            ">" or "greaterthan" or "after" when comparable => Expression.GreaterThan(member, constant),
            ">=" or "greaterthanorequal" or "onorafter" when comparable => Expression.GreaterThanOrEqual(member, constant),
            "<" or "lessthan" or "before" when comparable => Expression.LessThan(member, constant),
            "<=" or "lessthanorequal" or "onorbefore" when comparable => Expression.LessThanOrEqual(member, constant),
            _ => Expression.Equal(member, constant)
        };
    }

    private static Expression StringCondition(Expression member, string op, string text)
    {
        var lower = Expression.Call(member, typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!);
        var value = Parameter(text.ToLowerInvariant(), typeof(string));
        Expression Call(string name) => Expression.Call(lower, typeof(string).GetMethod(name, new[] { typeof(string) })!, value);
        var notNull = Expression.NotEqual(member, Expression.Constant(null, typeof(string)));
        return op switch
        {
            "equals" or "equal" or "is" or "=" => Expression.AndAlso(notNull, Expression.Equal(lower, value)),
            "doesnotequal" or "notequal" or "not" or "!=" => Expression.OrElse(Expression.Not(notNull), Expression.NotEqual(lower, value)),
            "startswith" => Expression.AndAlso(notNull, Call(nameof(string.StartsWith))),
            "endswith" => Expression.AndAlso(notNull, Call(nameof(string.EndsWith))),
            "doesnotcontain" or "notcontains" => Expression.OrElse(Expression.Not(notNull), Expression.Not(Call(nameof(string.Contains)))),
            _ => Expression.AndAlso(notNull, Call(nameof(string.Contains)))
        };
    }

    private static Expression Parameter(object value, Type type)
    {
        var box = Activator.CreateInstance(typeof(Box<>).MakeGenericType(type), value);
        return Expression.Property(Expression.Constant(box), "Value");
    }

    private sealed class Box<TValue>
    {
        public Box(TValue value) => Value = value;
        public TValue Value { get; }
    }

    private static bool TryDate(string text, out DateTime date) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    private static object Convert(string text, Type type)
    {
        if (text == null) return null;
        text = text.Trim();
        try
        {
            if (type.IsEnum) return Enum.TryParse(type, text, true, out var e) ? e : null;
            if (type == typeof(Guid)) return Guid.TryParse(text, out var g) ? g : null;
            if (type == typeof(bool)) return bool.TryParse(text, out var b) ? b : text == "1" ? true : text == "0" ? false : null;
            if (type == typeof(DateTime)) return TryDate(text, out var d) ? d : null;
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    private static string Text(object value) => value switch
    {
        null => null,
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } je => je.GetString(),
        JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
        JsonElement je => je.GetRawText(),
        JValue { Type: JTokenType.Null } => null,
        JValue { Type: JTokenType.Date } jv => ((DateTime)jv).ToString("o", CultureInfo.InvariantCulture),
        JValue jv => System.Convert.ToString(jv.Value, CultureInfo.InvariantCulture),
        DateTime dt => dt.ToString("o", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    private static IEnumerable<string> Values(object value) => value switch
    {
        null => Enumerable.Empty<string>(),
        string s => s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        JsonElement { ValueKind: JsonValueKind.Array } je => je.EnumerateArray().Select(e => Text(e)),
        JArray ja => ja.Select(t => Text(t)),
        IEnumerable e => e.Cast<object>().Select(Text),
        _ => new[] { Text(value) }
    };
}
