namespace valdaRia.Core.Domain.ViewModels.RunningNumberSetting;

public static class ListAddItemExtensions
{
    // Adds a single item, as a one-item range (list.AddRange(item)).
    public static void AddRange<T>(this List<T> list, T item)
    {
        ArgumentNullException.ThrowIfNull(list);
        list.Add(item);
    }
}
