/*
 * Gives the current time both as UTC and as local time.
 */
namespace valdaRia.Domain.Core.Interfaces;

public interface IDateTimeService
{
    DateTime NowUtc { get; }
    DateTime Now { get; }
}
