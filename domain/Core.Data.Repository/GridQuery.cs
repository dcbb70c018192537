/*
 * Turns grid requests into LINQ expression trees built at run time, so EF can translate them to
 * SQL and in-memory queries can run them directly. Both grid entry points follow the same
 * pipeline: filter and search, count, sort, then page, so Count is the total before paging. Each
 * filter item becomes one Condition, which resolves the field with FindProperty, maps the operator
 * through Canonical, converts the value to the column type and builds a comparison. Combine joins
 * the pieces with AndAlso or OrElse and drops every piece that came back null.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Newtonsoft.Json.Linq;
using ZonedDateTime;

namespace valdaRia.Core.Data.Repository;

// Applies the filter, quick search, sort and paging of a MUI or Syncfusion grid to a row query (EF or in
// memory). Fields name the row's simple, writable, mapped properties, ignoring case; aliases map other
// names to them. Unknown fields, unknown operators and values that do not convert are ignored; text
// comparisons ignore case. Without a usable sort the default order applies (or the source's own order).
public static class GridQuery
{
    public static async Task<MuiDataGridResponse<T>> ToMuiGridAsync<T>(this IQueryable<T> source, MuiDataGridQueryOption query,
        Func<IQueryable<T>, IOrderedQueryable<T>> defaultOrder = null, IReadOnlyDictionary<string, string> aliases = null,
        string[] quickFilterFields = null)
    {
        source = source.WhereMui(query, aliases, quickFilterFields);
        var count = await CountRowsAsync(source);
        // A sort item whose direction is "desc", in any case, sorts descending; any other
        // direction sorts ascending.
        source = Sort(source, query?.SortModel?.Select(s => (s.Field, Is(s.Sort, "desc"))), defaultOrder, aliases);
        if (query?.PageSize > 0)
        {
            // Page is zero-based and a negative page counts as 0, so page 2 with size 25 skips 50
            // rows and takes 25. A PageSize of 0 or less, or a null query, returns every row.
            source = source.Skip(Math.Max(query.Page, 0) * query.PageSize).Take(query.PageSize);
        }
        return new MuiDataGridResponse<T> { Result = await RowsAsync(source), Count = count };
    }

    public static async Task<ListWithIndexOf<T>> ToSyncfusionGridAsync<T>(this IQueryable<T> source, SyncfusionDataAdapterRequest request,
        Func<IQueryable<T>, IOrderedQueryable<T>> defaultOrder = null)
    {
        request ??= new SyncfusionDataAdapterRequest();
        // Top-level Where items are all required (AND). A null request is replaced by an empty
        // one, so nothing is filtered, sorted or paged.
        source = Filter(source, x => (request.Where ?? new()).Select(w => SyncfusionCondition(x, w)), or: false);
        // Each search entry narrows the rows further, so a row must match every entry's key in at
        // least one of that entry's fields.
        foreach (var search in request.Search ?? new())
        {
            source = source.Search(search.Key, search.Fields?.ToArray());
        }
        var count = await CountRowsAsync(source);
        // Only "descending", in any case, sorts descending.
        source = Sort(source, request.Sorted?.Select(s => (s.Name, Is(s.Direction, "descending"))), defaultOrder, null);
        // Skip and Take apply only when they are positive, so 0 leaves them out.
        if (request.Skip > 0) source = source.Skip(request.Skip);
        if (request.Take > 0) source = source.Take(request.Take);
        return new ListWithIndexOf<T> { Result = await RowsAsync(source), Count = count };
    }

    // The filter items and quick-filter words (searched in quickFilterFields, or all text fields) of a MUI grid.
    public static IQueryable<T> WhereMui<T>(this IQueryable<T> source, MuiDataGridQueryOption query,
        IReadOnlyDictionary<string, string> aliases = null, string[] quickFilterFields = null)
    {
        var filter = query?.FilterModel;
        if (filter == null) return source;
        // LogicOperator "or" joins the items with OrElse; anything else, including no operator,
        // joins them with AndAlso. Items that give no condition are dropped, so an "or" of one
        // valid item and one invalid item keeps only the valid one.
        source = Filter(source, x => (filter.Items ?? new()).Select(i => Condition(x, i.Field, i.Operator, i.Value, aliases)), Is(filter.LogicOperator, "or"));
        // Each quick-filter word must be found, so the two words "abc" and "12" both have to
        // match, each in some field.
        foreach (var word in filter.QuickFilterValues ?? new())
        {
            source = source.Search(word, quickFilterFields);
        }
        return source;
    }

    // Rows where any of the text fields (all of them when none are given) contains the text.
    public static IQueryable<T> Search<T>(this IQueryable<T> source, string text, params string[] fields)
    {
        if (string.IsNullOrWhiteSpace(text)) return source;
        // Named fields that are unknown or not strings are dropped, as are repeats. If no field
        // remains, Combine returns null and the search adds no filter.
        var properties = fields?.Length > 0 ? fields.Select(f => FindProperty(typeof(T), f, null)) : Properties(typeof(T));
        return Filter(source, x => properties.Where(p => p?.PropertyType == typeof(string)).Distinct()
            .Select(p => StringCondition(Expression.Property(x, p), "contains", text.Trim())), or: true);
    }

    private static IQueryable<T> Sort<T>(IQueryable<T> source, IEnumerable<(string Field, bool Descending)> sorts,
        Func<IQueryable<T>, IOrderedQueryable<T>> defaultOrder, IReadOnlyDictionary<string, string> aliases)
    {
        IQueryable<T> sorted = null;
        foreach (var (field, descending) in sorts ?? [])
        {
            var property = FindProperty(typeof(T), field, aliases);
            if (property == null) continue;
            var x = Expression.Parameter(typeof(T), "x");
            // Unknown fields are skipped, so the first usable field gets OrderBy and each later
            // one gets ThenBy.
            var method = (sorted == null ? "OrderBy" : "ThenBy") + (descending ? "Descending" : "");
            // Queryable's method is called by name with the property's own type as the key type,
            // so a DateTime? column sorts as DateTime? without a cast.
            sorted = source.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, new[] { typeof(T), property.PropertyType },
                (sorted ?? source).Expression, Expression.Quote(Expression.Lambda(Expression.Property(x, property), x))));
        }
        // A usable sort replaces the default order entirely. Without one, the default order
        // applies; without a default, the source keeps whatever order it already had.
        return sorted ?? defaultOrder?.Invoke(source) ?? source;
    }

    private static IQueryable<T> Filter<T>(IQueryable<T> source, Func<ParameterExpression, IEnumerable<Expression>> conditions, bool or)
    {
        var x = Expression.Parameter(typeof(T), "x");
        var body = Combine(conditions(x), or);
        // With no conditions the query is returned unchanged, instead of gaining an always-true
        // Where.
        return body == null ? source : source.Where(Expression.Lambda<Func<T, bool>>(body, x));
    }

    // Null when there is nothing to combine.
    private static Expression Combine(IEnumerable<Expression> parts, bool or) =>
        parts.Where(p => p != null).Aggregate((Expression)null, (a, b) => a == null ? b : or ? Expression.OrElse(a, b) : Expression.AndAlso(a, b));

    /// <summary>
    /// A complex node, or one without a field, is a group: its predicates are combined recursively,
    /// with OrElse when its Condition is "or" and AndAlso otherwise. A leaf becomes one Condition.
    /// An empty or null group yields null and is dropped by the caller's Combine.
    /// </summary>
    private static Expression SyncfusionCondition(ParameterExpression x, SyncfusionWhereFilter filter) =>
        filter == null ? null
        : filter.IsComplex || string.IsNullOrEmpty(filter.Field) ? Combine((filter.Predicates ?? new()).Select(p => SyncfusionCondition(x, p)), Is(filter.Condition, "or"))
        : Condition(x, filter.Field, filter.Operator, filter.Value, null);

    // MUI and Syncfusion names of the same operator.
    private static string Canonical(string op) => op?.Trim().ToLowerInvariant() switch
    {
        "equals" or "equal" or "is" => "=",
        "doesnotequal" or "notequal" or "not" => "!=",
        "after" or "greaterthan" => ">",
        "onorafter" or "greaterthanorequal" => ">=",
        "before" or "lessthan" => "<",
        "onorbefore" or "lessthanorequal" => "<=",
        "notcontains" => "doesnotcontain",
        "in" => "isanyof",
        var other => other
    };

    /// <summary>
    /// Returns null whenever a condition cannot be built (unknown field, missing or unconvertible
    /// value, or an unsupported operator), so Combine leaves it out.
    /// </summary>
    private static Expression Condition(ParameterExpression x, string field, string op, object value, IReadOnlyDictionary<string, string> aliases)
    {
        var property = FindProperty(x.Type, field, aliases);
        if (property == null) return null;
        var member = Expression.Property(x, property);
        var type = property.PropertyType;
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        op = Canonical(op);

        // On a non-nullable value type "isempty" is the constant false, because such a column
        // cannot be null. On a string, an empty string also counts as empty.
        if (op is "isempty" or "isnotempty")
        {
            Expression empty = type.IsValueType && underlying == type ? Expression.Constant(false) : Expression.Equal(member, Expression.Constant(null, type));
            if (type == typeof(string)) empty = Expression.OrElse(empty, Expression.Equal(member, Expression.Constant("")));
            return op == "isempty" ? empty : Expression.Not(empty);
        }
        if (op == "isanyof")
        {
            // Each value becomes one equality, and the equalities are joined with OrElse. Values
            // that do not convert are dropped, and if none remain there is no condition. For
            // example, "1, x, 3" on an int column gives x = 1 or x = 3.
            return Combine(Values(value).Select(v => type == typeof(string) ? StringCondition(member, "=", v)
                : Convert(v, underlying) is { } item ? Expression.Equal(member, Expression.Constant(item, type)) : null), or: true);
        }

        var text = Text(value);
        // A missing or empty value drops the item; only the empty tests above work without a
        // value.
        if (string.IsNullOrEmpty(text)) return null;
        if (type == typeof(string)) return StringCondition(member, op, text);
        var converted = Convert(text, underlying);
        if (converted == null) return null;
        var constant = Expression.Constant(converted, type);
        if (converted is DateTime date && date.TimeOfDay == TimeSpan.Zero && op is "=" or "!=" or ">" or "<=")
        {
            // A date without a time of day stands for that whole day.
            var next = Expression.Constant(date.AddDays(1), type);
            // For a midnight date D and the next day D+1: "=" becomes D <= x < D+1, and "!=" is
            // its negation. ">" becomes x >= D+1, and "<=" becomes x < D+1. ">=" and "<" keep the
            // plain comparison with midnight, which already covers the whole day.
            var sameDay = Expression.AndAlso(Expression.GreaterThanOrEqual(member, constant), Expression.LessThan(member, next));
            return op switch
            {
                "=" => sameDay,
                "!=" => Expression.Not(sameDay),
                ">" => Expression.GreaterThanOrEqual(member, next),
                _ => Expression.LessThan(member, next)
            };
        }
        // Bool, Guid and enum columns take only equality and inequality; an ordering operator on
        // them drops the item. On a non-string column, "contains" means equals.
        var ordered = underlying != typeof(bool) && underlying != typeof(Guid) && !underlying.IsEnum;
        return op switch
        {
            "=" or "contains" => Expression.Equal(member, constant),
            "!=" => Expression.NotEqual(member, constant),
            ">" when ordered => Expression.GreaterThan(member, constant),
            ">=" when ordered => Expression.GreaterThanOrEqual(member, constant),
            "<" when ordered => Expression.LessThan(member, constant),
            "<=" when ordered => Expression.LessThanOrEqual(member, constant),
            _ => null
        };
    }

    // Case-insensitive; a null column matches only the negated operators.
    private static Expression StringCondition(Expression member, string op, string text)
    {
        // Both sides are lowered: the constant here, and the column through ToLower inside the
        // query. So a search for "ABC" matches "abc".
        var lower = Expression.Call(member, typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!);
        var value = Expression.Constant(text.ToLowerInvariant());
        // The null test comes first, so ToLower never runs on a null column when the query runs in
        // memory, where it would throw NullReferenceException.
        Expression NotNullAnd(Expression test) => Expression.AndAlso(Expression.NotEqual(member, Expression.Constant(null, typeof(string))), test);
        Expression Call(string method) => Expression.Call(lower, typeof(string).GetMethod(method, new[] { typeof(string) })!, value);
        return op switch
        {
            "contains" => NotNullAnd(Call(nameof(string.Contains))),
            "doesnotcontain" => Expression.Not(NotNullAnd(Call(nameof(string.Contains)))),
            "startswith" => NotNullAnd(Call(nameof(string.StartsWith))),
            "endswith" => NotNullAnd(Call(nameof(string.EndsWith))),
            "=" => NotNullAnd(Expression.Equal(lower, value)),
            "!=" => Expression.Not(NotNullAnd(Expression.Equal(lower, value))),
            _ => null
        };
    }

    private static PropertyInfo FindProperty(Type type, string field, IReadOnlyDictionary<string, string> aliases)
    {
        if (string.IsNullOrWhiteSpace(field)) return null;
        field = field.Trim();
        // The alias is looked up with the trimmed field, using the dictionary's own comparer. The
        // resulting name is then matched to a property ignoring case.
        if (aliases != null && aliases.TryGetValue(field, out var stored)) field = stored;
        return Properties(type).FirstOrDefault(p => string.Equals(p.Name, field, StringComparison.OrdinalIgnoreCase));
    }

    // Read-only and [NotMapped] properties are not in the database, so a query cannot use them.
    private static IEnumerable<PropertyInfo> Properties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0
            && p.GetCustomAttribute<NotMappedAttribute>() == null && IsSimple(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));

    /// <summary>
    /// Nullable wrappers are removed before this check, so int? and DateTime? count as simple,
    /// while DateTimeOffset, TimeSpan and object properties do not.
    /// </summary>
    private static bool IsSimple(Type t) =>
        t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid);

    private static bool Is(string value, string expected) => string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// EF's async operators need a provider that implements IAsyncQueryProvider. In-memory queries
    /// made with AsQueryable lack one, so they are counted and listed synchronously.
    /// </summary>
    private static Task<int> CountRowsAsync<T>(IQueryable<T> source) =>
        source.Provider is IAsyncQueryProvider ? source.CountAsync() : Task.FromResult(source.Count());

    private static Task<List<T>> RowsAsync<T>(IQueryable<T> source) =>
        source.Provider is IAsyncQueryProvider ? source.ToListAsync() : Task.FromResult(source.ToList());

    private static object Convert(string text, Type type)
    {
        text = text.Trim();
        try
        {
            // Enums parse by name or number, ignoring case. Guid, bool and DateTime use TryParse,
            // so bad text gives null without an exception. Other types go through ChangeType,
            // where format, cast and overflow errors also give null; for example, "300" for a byte
            // column overflows and drops the filter.
            if (type.IsEnum) return Enum.TryParse(type, text, true, out var e) ? e : null;
            if (type == typeof(Guid)) return Guid.TryParse(text, out var g) ? g : null;
            if (type == typeof(bool)) return bool.TryParse(text, out var b) ? b : null;
            if (type == typeof(DateTime)) return TryDate(text, out var d) ? d : null;
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    // A value with an offset ("Z", "+07:00") becomes the wall-clock time of the application's zone.
    private static bool TryDate(string text, out DateTime date)
    {
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date)) return false;
        // RoundtripKind reads "Z" as Utc and an offset as Local, so both are converted. Text
        // without an offset stays Unspecified and is taken as already being in the application's
        // zone.
        if (date.Kind != DateTimeKind.Unspecified) date = TimeZoneInfo.ConvertTime(date, ZonedDateTimeHelper.TimeZone);
        return true;
    }

    /// <summary>
    /// Values come as plain objects from either JSON library. Strings unwrap, and a JSON null or
    /// undefined gives null. Other JSON kinds use their raw text, so 5 becomes "5" and true becomes
    /// "true". DateTime uses the round-trip "o" form and other formattable values use the invariant
    /// culture, so Convert can parse the text back.
    /// </summary>
    private static string Text(object value) => value switch
    {
        null => null,
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
        JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
        JsonElement e => e.GetRawText(),
        JValue v => Text(v.Value),
        DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    // The values of an "is any of" filter: a list, or a comma-separated text.
    private static IEnumerable<string> Values(object value) => (value switch
    {
        null => Enumerable.Empty<string>(),
        string s => s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        JsonElement { ValueKind: JsonValueKind.Array } e => e.EnumerateArray().Select(i => Text(i)),
        IEnumerable items and not JValue => items.Cast<object>().Select(Text),
        _ => new[] { Text(value) }
    }).Where(v => v != null);
}
