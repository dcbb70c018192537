using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace valdaRia.Core.Data.Repository;

// Server-side paging, sorting and filtering of MUI and Syncfusion grid queries over any IQueryable.
// Field names are matched to properties of T ignoring case; unknown fields and values that do not
// convert to the property type are ignored. Text comparisons ignore case.
public static class GridQueryExtensions
{
    public static async Task<MuiDataGridResponse<T>> ToMuiDataGridResponseAsync<T>(this IQueryable<T> query, MuiDataGridQueryOption option,
        Func<IQueryable<T>, IOrderedQueryable<T>> defaultOrder = null, params string[] quickFilterFields)
    {
        query = query.FilterByMui(option, quickFilterFields);
        var count = await query.CountAsync();
        query = query.SortByMui(option, defaultOrder);
        if (option != null && option.PageSize > 0)
        {
            query = query.Skip(Math.Max(option.Page, 0) * option.PageSize).Take(option.PageSize);
        }
        return new MuiDataGridResponse<T> { Result = await query.ToListAsync(), Count = count };
    }

    public static IQueryable<T> FilterByMui<T>(this IQueryable<T> query, MuiDataGridQueryOption option, params string[] quickFilterFields)
    {
        var filter = option?.FilterModel;
        if (filter == null)
        {
            return query;
        }
        var parameter = Expression.Parameter(typeof(T), "x");
        var conditions = (filter.Items ?? new List<MuiDataGridFilterItem>())
            .Select(item => BuildCondition(parameter, item.Field, MapMuiOperator(item.Operator), item.Value))
            .Where(c => c != null)
            .ToList();
        if (conditions.Count > 0)
        {
            var isOr = string.Equals(filter.LogicOperator, "or", StringComparison.OrdinalIgnoreCase);
            var body = conditions.Aggregate((a, b) => isOr ? Expression.OrElse(a, b) : Expression.AndAlso(a, b));
            query = query.Where(Expression.Lambda<Func<T, bool>>(body, parameter));
        }
        foreach (var value in (filter.QuickFilterValues ?? new List<string>()).Where(v => !string.IsNullOrWhiteSpace(v)))
        {
            query = query.SearchAnyField(value, quickFilterFields);
        }
        return query;
    }

    public static IQueryable<T> SortByMui<T>(this IQueryable<T> query, MuiDataGridQueryOption option, Func<IQueryable<T>, IOrderedQueryable<T>> defaultOrder = null)
    {
        var sorts = (option?.SortModel ?? new List<MuiDataGridSortItem>())
            .Select(s => (s.Field, Descending: string.Equals(s.Sort, "desc", StringComparison.OrdinalIgnoreCase)));
        return query.OrderByFields(sorts, defaultOrder);
    }

    public static async Task<ListWithIndexOf<T>> ToListWithIndexOfAsync<T>(this IQueryable<T> query, SyncfusionDataAdapterRequest request,
        Func<IQueryable<T>, IOrderedQueryable<T>> defaultOrder = null)
    {
        if (request != null)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            foreach (var where in request.Where ?? new List<SyncfusionWhereFilter>())
            {
                var condition = BuildSyncfusionCondition(parameter, where);
                if (condition != null)
                {
                    query = query.Where(Expression.Lambda<Func<T, bool>>(condition, parameter));
                }
            }
            foreach (var search in request.Search ?? new List<SyncfusionSearchFilter>())
            {
                if (!string.IsNullOrWhiteSpace(search.Key))
                {
                    query = query.SearchAnyField(search.Key, search.Fields?.ToArray() ?? Array.Empty<string>());
                }
            }
        }
        var count = await query.CountAsync();
        var sorts = (request?.Sorted ?? new List<SyncfusionSort>())
            .Select(s => (s.Name, Descending: string.Equals(s.Direction, "descending", StringComparison.OrdinalIgnoreCase)));
        query = query.OrderByFields(sorts, defaultOrder);
        if (request != null && request.Skip > 0)
        {
            query = query.Skip(request.Skip);
        }
        if (request != null && request.Take > 0)
        {
            query = query.Take(request.Take);
        }
        return new ListWithIndexOf<T> { Result = await query.ToListAsync(), Count = count };
    }

    // Rows where any of the fields (all string properties when none are given) contains the text.
    public static IQueryable<T> SearchAnyField<T>(this IQueryable<T> query, string text, params string[] fields)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return query;
        }
        var parameter = Expression.Parameter(typeof(T), "x");
        var properties = fields != null && fields.Length > 0
            ? fields.Select(f => FindProperty(typeof(T), f)).Where(p => p != null)
            : typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.PropertyType == typeof(string) && p.CanRead);
        var conditions = properties.Distinct()
            .Select(p => BuildCondition(parameter, p.Name, "contains", text.Trim()))
            .Where(c => c != null)
            .ToList();
        if (conditions.Count == 0)
        {
            return query;
        }
        var body = conditions.Aggregate(Expression.OrElse);
        return query.Where(Expression.Lambda<Func<T, bool>>(body, parameter));
    }

    public static IQueryable<T> OrderByFields<T>(this IQueryable<T> query, IEnumerable<(string Field, bool Descending)> sorts,
        Func<IQueryable<T>, IOrderedQueryable<T>> defaultOrder = null)
    {
        IOrderedQueryable<T> ordered = null;
        foreach (var (field, descending) in sorts ?? Enumerable.Empty<(string, bool)>())
        {
            var property = FindProperty(typeof(T), field);
            if (property == null)
            {
                continue;
            }
            var parameter = Expression.Parameter(typeof(T), "x");
            var selector = Expression.Lambda(Expression.Property(parameter, property), parameter);
            var method = ordered == null ? (descending ? "OrderByDescending" : "OrderBy") : (descending ? "ThenByDescending" : "ThenBy");
            ordered = (IOrderedQueryable<T>)(ordered ?? query).Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method,
                new[] { typeof(T), property.PropertyType }, (ordered ?? query).Expression, Expression.Quote(selector)));
        }
        if (ordered != null)
        {
            return ordered;
        }
        return defaultOrder != null ? defaultOrder(query) : query;
    }

    private static string MapMuiOperator(string op) => op switch
    {
        "=" or "is" or "equals" => "equal",
        "!=" or "not" or "doesNotEqual" => "notequal",
        ">" or "after" => "greaterthan",
        ">=" or "onOrAfter" => "greaterthanorequal",
        "<" or "before" => "lessthan",
        "<=" or "onOrBefore" => "lessthanorequal",
        _ => op?.ToLowerInvariant()
    };

    private static Expression BuildSyncfusionCondition(ParameterExpression parameter, SyncfusionWhereFilter filter)
    {
        if (filter == null)
        {
            return null;
        }
        if (filter.IsComplex || (filter.Predicates?.Count ?? 0) > 0)
        {
            var parts = (filter.Predicates ?? new List<SyncfusionWhereFilter>())
                .Select(p => BuildSyncfusionCondition(parameter, p)).Where(p => p != null).ToList();
            if (parts.Count == 0)
            {
                return null;
            }
            var isOr = string.Equals(filter.Condition, "or", StringComparison.OrdinalIgnoreCase);
            return parts.Aggregate((a, b) => isOr ? Expression.OrElse(a, b) : Expression.AndAlso(a, b));
        }
        return BuildCondition(parameter, filter.Field, filter.Operator?.ToLowerInvariant(), filter.Value);
    }

    private static Expression BuildCondition(ParameterExpression parameter, string field, string op, object rawValue)
    {
        var property = FindProperty(parameter.Type, field);
        if (property == null || string.IsNullOrEmpty(op))
        {
            return null;
        }
        var member = Expression.Property(parameter, property);
        var type = property.PropertyType;
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        var canBeNull = !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        var nullValue = Expression.Constant(null, type);

        switch (op)
        {
            case "isempty":
                return type == typeof(string)
                    ? Expression.OrElse(Expression.Equal(member, nullValue), Expression.Equal(member, Expression.Constant(string.Empty)))
                    : canBeNull ? Expression.Equal(member, nullValue) : null;
            case "isnotempty":
                return type == typeof(string)
                    ? Expression.AndAlso(Expression.NotEqual(member, nullValue), Expression.NotEqual(member, Expression.Constant(string.Empty)))
                    : canBeNull ? Expression.NotEqual(member, nullValue) : null;
            case "isanyof":
            {
                var values = ToStrings(rawValue).Select(v => ConvertValue(v, underlying)).Where(v => v != null).ToList();
                if (values.Count == 0)
                {
                    return null;
                }
                return values.Select(v => (Expression)Expression.Equal(member, Expression.Constant(v, type))).Aggregate(Expression.OrElse);
            }
        }

        var text = ToStrings(rawValue).FirstOrDefault();
        if (text == null)
        {
            return null;
        }

        if (underlying == typeof(string))
        {
            var lowered = Expression.Call(member, typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!);
            var value = Expression.Constant(text.ToLowerInvariant());
            var notNull = Expression.NotEqual(member, nullValue);
            Expression StringCall(string name) => Expression.AndAlso(notNull,
                Expression.Call(lowered, typeof(string).GetMethod(name, new[] { typeof(string) })!, value));
            return op switch
            {
                "contains" => StringCall(nameof(string.Contains)),
                "doesnotcontain" or "notcontains" => Expression.Not(StringCall(nameof(string.Contains))),
                "startswith" => StringCall(nameof(string.StartsWith)),
                "endswith" => StringCall(nameof(string.EndsWith)),
                "equal" => Expression.AndAlso(notNull, Expression.Equal(lowered, value)),
                "notequal" => Expression.Not(Expression.AndAlso(notNull, Expression.Equal(lowered, value))),
                _ => null
            };
        }

        var converted = ConvertValue(text, underlying);
        if (converted == null)
        {
            return null;
        }
        if (underlying == typeof(DateTime) && (op == "equal" || op == "notequal") && ((DateTime)converted).TimeOfDay == TimeSpan.Zero)
        {
            var day = (DateTime)converted;
            var sameDay = Expression.AndAlso(
                Expression.GreaterThanOrEqual(member, Expression.Constant(day, type)),
                Expression.LessThan(member, Expression.Constant(day.AddDays(1), type)));
            return op == "equal" ? sameDay : Expression.Not(sameDay);
        }
        var constant = Expression.Constant(converted, type);
        var comparable = underlying != typeof(bool) && underlying != typeof(Guid) && !underlying.IsEnum;
        return op switch
        {
            "equal" => Expression.Equal(member, constant),
            "notequal" => Expression.NotEqual(member, constant),
            "greaterthan" when comparable => Expression.GreaterThan(member, constant),
            "greaterthanorequal" when comparable => Expression.GreaterThanOrEqual(member, constant),
            "lessthan" when comparable => Expression.LessThan(member, constant),
            "lessthanorequal" when comparable => Expression.LessThanOrEqual(member, constant),
            "contains" when underlying != typeof(bool) => Expression.Equal(member, constant),
            _ => null
        };
    }

    private static PropertyInfo FindProperty(Type type, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        return type.GetProperty(name.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
    }

    private static List<string> ToStrings(object value)
    {
        switch (value)
        {
            case null:
                return new List<string>();
            case string s:
                return new List<string> { s };
            case JsonElement element:
                if (element.ValueKind == JsonValueKind.Array)
                {
                    return element.EnumerateArray().SelectMany(e => ToStrings(e)).ToList();
                }
                if (element.ValueKind == JsonValueKind.Null || element.ValueKind == JsonValueKind.Undefined)
                {
                    return new List<string>();
                }
                return new List<string> { element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText() };
            case JArray array:
                return array.SelectMany(e => ToStrings(e)).ToList();
            case JValue jValue:
                return jValue.Value == null ? new List<string>() : new List<string> { Convert.ToString(jValue.Value, CultureInfo.InvariantCulture) };
            case DateTime date:
                return new List<string> { date.ToString("o", CultureInfo.InvariantCulture) };
            case IEnumerable enumerable:
                return enumerable.Cast<object>().SelectMany(ToStrings).ToList();
            default:
                return new List<string> { Convert.ToString(value, CultureInfo.InvariantCulture) };
        }
    }

    private static object ConvertValue(string text, Type type)
    {
        if (text == null)
        {
            return null;
        }
        text = text.Trim();
        try
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Guid)) return Guid.Parse(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(DateTime))
            {
                // A value with an offset ("Z", "+07:00") is turned into the zone's wall-clock time.
                return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var offset)
                    && (text.EndsWith("Z", StringComparison.OrdinalIgnoreCase) || text.LastIndexOfAny(new[] { '+', '-' }) > 10)
                    ? TimeZoneInfo.ConvertTime(offset, ZonedDateTime.ZonedDateTimeHelper.TimeZone).DateTime
                    : DateTime.Parse(text, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
