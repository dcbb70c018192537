using System.ComponentModel;
using System.Reflection;

namespace valdaRia.Domain.Core.Enums;

public static class EnumExtensions
{
    // The [Description] text of an enum value, or its name when it has none.
    public static string GetDescription(this Enum value)
    {
        var name = value.ToString();
        var field = value.GetType().GetField(name);
        return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
    }
}
