// Stand-in for the ZonedDateTime library: the current time in one configured time zone.
namespace ZonedDateTime;

public static class ZonedDateTimeHelper
{
    public const string DefaultTimeZoneId = "Asia/Bangkok";

    private static TimeZoneInfo timeZone = FindDefault();

    /// <summary>IANA (or Windows) id of the zone; the host sets it from its settings.</summary>
    public static string TimeZoneId
    {
        get => timeZone.Id;
        set => timeZone = string.IsNullOrWhiteSpace(value) ? FindDefault() : TimeZoneInfo.FindSystemTimeZoneById(value);
    }

    public static TimeZoneInfo TimeZone => timeZone;

    /// <summary>Now in the zone, with the zone's offset.</summary>
    public static DateTimeOffset OffsetNow => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, timeZone);

    /// <summary>The zone's wall-clock time now (Kind Unspecified).</summary>
    public static DateTime Now => OffsetNow.DateTime;

    private static TimeZoneInfo FindDefault()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(DefaultTimeZoneId);
        }
        catch (TimeZoneNotFoundException)
        {
            // Bangkok has kept UTC+7 without daylight saving since 1920.
            return TimeZoneInfo.CreateCustomTimeZone(DefaultTimeZoneId, TimeSpan.FromHours(7), DefaultTimeZoneId, DefaultTimeZoneId);
        }
    }
}
