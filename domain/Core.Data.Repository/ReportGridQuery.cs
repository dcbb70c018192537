using System.Collections;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

// Applies MUI / Syncfusion grid queries (filter, quick search, sort, paging) to an IQueryable of
// entities or of member-init projections. Field names are matched case-insensitively against the
// properties of T; unknown fields are ignored. Aliases map read-only properties to stored ones.
internal static class ReportGridQuery
{
    public static async Task<MuiDataGridResponse<T>> ToMuiPageAsync<T>(this IQueryable<T> query, MuiDataGridQueryOption option,
        Func<IQueryable<T>, IOrderedQueryable<T>> defaultOrder, IReadOnlyDictionary<string, string> aliases = null,
        CancellationToken cancellationToken = default)
    {
        option ??= new MuiDataGridQueryOption();
        query = query.ApplyMuiFilter(option.FilterModel, aliases);
        var count = await query.CountAsync(cancellationToken);
        var ordered = query.ApplySort(option.SortModel?.Select(s => (s.Field, !string.Equals(s.Sort, "desc", StringComparison.OrdinalIgnoreCase))), defaultOrder, aliases);
        IQueryable<T> page = ordered;
        if (option.PageSize > 0)
        {
            page = page.Skip(Math.Max(option.Page, 0) * option.PageSize).Take(option.PageSize);
        }
        return new MuiDataGridResponse<T> { Result = await page.ToListAsync(cancellationToken), Count = count };
    }

    public static IQueryable<T> ApplyMuiFilter<T>(this IQueryable<T> query, MuiDataGridFilterModel filter, IReadOnlyDictionary<string, string> aliases = null)
    {
        if (filter == null) return query;
        var x = Expression.Parameter(typeof(T), "x");
        var parts = (filter.Items ?? new()).Select(i => BuildCondition(x, i.Field, i.Operator, i.Value, aliases)).Where(e => e != null).ToList();
        if (parts.Count > 0)
        {
            var or = string.Equals(filter.LogicOperator, "or", StringComparison.OrdinalIgnoreCase);
            var body = parts.Aggregate((a, b) => or ? Expression.OrElse(a, b) : Expression.AndAlso(a, b));
            query = query.Where(Expression.Lambda<Func<T, bool>>(body, x));
        }
        foreach (var value in (filter.QuickFilterValues ?? new()).Where(v => !string.IsNullOrWhiteSpace(v)))
        {
            query = query.Search(value, null);
        }
        return query;
    }

    public static async Task<ListWithIndexOf<T>> ToSyncfusionPageAsync<T>(this IQueryable<T> query, SyncfusionDataAdapterRequest request,
        Func<IQueryable<T>, IOrderedQueryable<T>> defaultOrder, IReadOnlyDictionary<string, string> aliases = null)
    {
        request ??= new SyncfusionDataAdapterRequest();
        var x = Expression.Parameter(typeof(T), "x");
        foreach (var where in request.Where ?? new())
        {
            var condition = BuildSyncfusionCondition(x, where, aliases);
            if (condition != null) query = query.Where(Expression.Lambda<Func<T, bool>>(condition, x));
        }
        foreach (var search in (request.Search ?? new()).Where(s => !string.IsNullOrWhiteSpace(s.Key)))
        {
            query = query.Search(search.Key, search.Fields, aliases);
        }
        var count = await query.CountAsync();
        IQueryable<T> page = query.ApplySort(request.Sorted?.Select(s => (s.Name, !string.Equals(s.Direction, "descending", StringComparison.OrdinalIgnoreCase))), defaultOrder, aliases);
        if (request.Skip > 0) page = page.Skip(request.Skip);
        if (request.Take > 0) page = page.Take(request.Take);
        return new ListWithIndexOf<T> { Result = await page.ToListAsync(), Count = count };
    }

    // Rows where any of the fields (all string properties when none are given) contains the text.
    public static IQueryable<T> Search<T>(this IQueryable<T> query, string text, IEnumerable<string> fields, IReadOnlyDictionary<string, string> aliases = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return query;
        var x = Expression.Parameter(typeof(T), "x");
        var properties = fields?.Any() == true
            ? fields.Select(f => FindProperty(typeof(T), f, aliases)).Where(p => p?.PropertyType == typeof(string))
            : typeof(T).GetProperties().Where(p => p.PropertyType == typeof(string) && IsUsable(p));
        var parts = properties.Distinct().Select(p => StringCall(Expression.Property(x, p), "Contains", text.Trim())).ToList();
        if (parts.Count == 0) return query;
        return query.Where(Expression.Lambda<Func<T, bool>>(parts.Aggregate(Expression.OrElse), x));
    }

    public static IQueryable<T> ApplySort<T>(this IQueryable<T> query, IEnumerable<(string Field, bool Ascending)> sorts,
        Func<IQueryable<T>, IOrderedQueryable<T>> defaultOrder, IReadOnlyDictionary<string, string> aliases = null)
    {
        IOrderedQueryable<T> ordered = null;
        foreach (var (field, ascending) in sorts ?? Enumerable.Empty<(string, bool)>())
        {
            var property = FindProperty(typeof(T), field, aliases);
            if (property == null || !IsSimple(property.PropertyType)) continue;
            var x = Expression.Parameter(typeof(T), "x");
            var key = Expression.Lambda(Expression.Property(x, property), x);
            var name = ordered == null ? (ascending ? "OrderBy" : "OrderByDescending") : (ascending ? "ThenBy" : "ThenByDescending");
            var method = typeof(Queryable).GetMethods().First(m => m.Name == name && m.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(T), property.PropertyType);
            ordered = (IOrderedQueryable<T>)method.Invoke(null, new object[] { (object)ordered ?? query, key });
        }
        return ordered ?? (defaultOrder != null ? defaultOrder(query) : query);
    }

    private static Expression BuildSyncfusionCondition(ParameterExpression x, SyncfusionWhereFilter filter, IReadOnlyDictionary<string, string> aliases)
    {
        if (filter == null) return null;
        if (filter.IsComplex || (filter.Predicates?.Count > 0 && string.IsNullOrEmpty(filter.Field)))
        {
            var parts = (filter.Predicates ?? new()).Select(p => BuildSyncfusionCondition(x, p, aliases)).Where(e => e != null).ToList();
            if (parts.Count == 0) return null;
            var or = string.Equals(filter.Condition, "or", StringComparison.OrdinalIgnoreCase);
            return parts.Aggregate((a, b) => or ? Expression.OrElse(a, b) : Expression.AndAlso(a, b));
        }
        var op = (filter.Operator ?? "").ToLowerInvariant() switch
        {
            "equal" => "=",
            "notequal" => "!=",
            "greaterthan" => ">",
            "greaterthanorequal" => ">=",
            "lessthan" => "<",
            "lessthanorequal" => "<=",
            "startswith" => "startsWith",
            "endswith" => "endsWith",
            "in" => "isAnyOf",
            var other => other
        };
        return BuildCondition(x, filter.Field, op, filter.Value, aliases);
    }

    private static Expression BuildCondition(ParameterExpression x, string field, string op, object rawValue, IReadOnlyDictionary<string, string> aliases)
    {
        var property = FindProperty(x.Type, field, aliases);
        if (property == null || !IsSimple(property.PropertyType) || string.IsNullOrEmpty(op)) return null;
        var member = Expression.Property(x, property);
        var type = property.PropertyType;
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        var canBeNull = !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        var nullConstant = canBeNull ? Expression.Constant(null, type) : null;
        op = op.Trim();

        switch (op)
        {
            case "isEmpty":
                return type == typeof(string)
                    ? Expression.OrElse(Expression.Equal(member, nullConstant), Expression.Equal(member, Expression.Constant("")))
                    : canBeNull ? Expression.Equal(member, nullConstant) : Expression.Constant(false);
            case "isNotEmpty":
                return type == typeof(string)
                    ? Expression.AndAlso(Expression.NotEqual(member, nullConstant), Expression.NotEqual(member, Expression.Constant("")))
                    : canBeNull ? Expression.NotEqual(member, nullConstant) : Expression.Constant(true);
            case "isAnyOf":
                {
                    var values = ValueList(rawValue).Select(v => TryConvert(v, underlying, out var c) ? c : null).Where(c => c != null).ToList();
                    if (values.Count == 0) return null;
                    return values.Select(v => (Expression)Expression.Equal(member, Expression.Constant(v, type))).Aggregate(Expression.OrElse);
                }
        }

        var text = ValueText(rawValue);
        if (text == null) return null;

        if (type == typeof(string))
        {
            return op switch
            {
                "contains" => StringCall(member, "Contains", text),
                "doesNotContain" => Expression.Not(StringCall(member, "Contains", text)),
                "startsWith" => StringCall(member, "StartsWith", text),
                "endsWith" => StringCall(member, "EndsWith", text),
                "equals" or "is" or "=" => Expression.Equal(Lower(member), Expression.Constant(text.ToLower())),
                "doesNotEqual" or "not" or "!=" => Expression.NotEqual(Lower(member), Expression.Constant(text.ToLower())),
                _ => null
            };
        }

        if (!TryConvert(text, underlying, out var converted)) return null;
        var constant = Expression.Constant(converted, type);

        if (underlying == typeof(DateTime))
        {
            var date = (DateTime)converted;
            var dateOnly = date.TimeOfDay == TimeSpan.Zero;
            var nextDay = Expression.Constant(date.AddDays(1), type);
            switch (op)
            {
                case "is" or "equals" or "=" when dateOnly:
                    return Expression.AndAlso(Expression.GreaterThanOrEqual(member, constant), Expression.LessThan(member, nextDay));
                case "not" or "!=" when dateOnly:
                    return Expression.OrElse(Expression.LessThan(member, constant), Expression.GreaterThanOrEqual(member, nextDay));
                case "after" or ">" when dateOnly:
                    return Expression.GreaterThanOrEqual(member, nextDay);
                case "onOrBefore" or "<=" when dateOnly:
                    return Expression.LessThan(member, nextDay);
            }
        }

        return op switch
        {
            "=" or "is" or "equals" => Expression.Equal(member, constant),
            "!=" or "not" or "doesNotEqual" => Expression.NotEqual(member, constant),
            ">" or "after" => Expression.GreaterThan(member, constant),
            ">=" or "onOrAfter" => Expression.GreaterThanOrEqual(member, constant),
            "<" or "before" => Expression.LessThan(member, constant),
            "<=" or "onOrBefore" => Expression.LessThanOrEqual(member, constant),
            _ => null
        };
    }

    private static Expression Lower(Expression member) => Expression.Call(member, typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!);

    // Case-insensitive string test; a null column never matches.
    private static Expression StringCall(Expression member, string method, string text)
    {
        var call = Expression.Call(Lower(member), typeof(string).GetMethod(method, new[] { typeof(string) })!, Expression.Constant(text.ToLower()));
        return Expression.AndAlso(Expression.NotEqual(member, Expression.Constant(null, typeof(string))), call);
    }

    private static PropertyInfo FindProperty(Type type, string field, IReadOnlyDictionary<string, string> aliases)
    {
        if (string.IsNullOrWhiteSpace(field)) return null;
        if (aliases != null)
        {
            var alias = aliases.FirstOrDefault(a => string.Equals(a.Key, field, StringComparison.OrdinalIgnoreCase));
            if (alias.Value != null) field = alias.Value;
        }
        var property = type.GetProperty(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        return property != null && IsUsable(property) ? property : null;
    }

    private static bool IsUsable(PropertyInfo property) =>
        property.CanWrite && property.GetCustomAttribute<NotMappedAttribute>() == null;

    private static bool IsSimple(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid);
    }

    private static string ValueText(object value) => value switch
    {
        null => null,
        JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
        JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
        JsonElement e => e.GetRawText(),
        DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    private static IEnumerable<string> ValueList(object value) => value switch
    {
        null => Enumerable.Empty<string>(),
        JsonElement { ValueKind: JsonValueKind.Array } e => e.EnumerateArray().Select(i => ValueText(i)).Where(v => v != null).ToList(),
        string s => s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        IEnumerable items => items.Cast<object>().Select(ValueText).Where(v => v != null).ToList(),
        _ => new[] { ValueText(value) }
    };

    private static bool TryConvert(string text, Type type, out object value)
    {
        value = null;
        if (text == null) return false;
        text = text.Trim().Trim('"');
        try
        {
            if (type == typeof(string)) value = text;
            else if (type == typeof(DateTime))
            {
                if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return false;
                value = d;
            }
            else if (type == typeof(Guid))
            {
                if (!Guid.TryParse(text, out var g)) return false;
                value = g;
            }
            else if (type == typeof(bool))
            {
                if (!bool.TryParse(text, out var b)) return false;
                value = b;
            }
            else if (type.IsEnum)
            {
                if (!Enum.TryParse(type, text, true, out var e)) return false;
                value = e;
            }
            else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }
}
