/*
 * Supplies the current time: UTC from the system clock, and zoned time from ZonedDateTimeHelper.
 */
using valdaRia.Domain.Core.Interfaces;

namespace valdaRia.Core.Application.Services;

using ZonedDateTime;

public class DateTimeService : IDateTimeService
{
    public DateTime NowUtc => DateTime.UtcNow;

    public DateTime Now => ZonedDateTimeHelper.Now;
}
