/*
 * Reports a company's new running number settings as a list of Items, one Item for each document
 * code.
 */
using EventBus.Events;

namespace valdaRia.Core.Generator.Events;

public record RunningNumberSettingsChangedEvent : IntegrationEvent
{
    public RunningNumberSettingsChangedEvent()
    {
    }

    public RunningNumberSettingsChangedEvent(string companyCode, List<Item> items)
    {
        CompanyCode = companyCode;
        Items = items;
    }

    public string CompanyCode { get; set; }
    /// <summary>
    /// Items starts empty for the parameterless constructor, but the other constructor stores the
    /// caller's list exactly as it is given, even null.
    /// </summary>
    public List<Item> Items { get; set; } = new();

    public class Item
    {
        public string DocumentCode { get; set; }
        public string Prefix { get; set; }
        public int RunningType { get; set; }
        public int StartNumber { get; set; }
        public int EndNumber { get; set; }
        public int SuffixSize { get; set; }
    }
}
