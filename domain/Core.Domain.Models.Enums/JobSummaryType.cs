/*
 * Grouping used for job summaries: by day, month or year, with values 1 to 3.
 */
namespace valdaRia.Core.Domain.Models.Enums;

public enum JobSummaryType
{
    ByDay = 1,
    ByMonth = 2,
    ByYear = 3
}
