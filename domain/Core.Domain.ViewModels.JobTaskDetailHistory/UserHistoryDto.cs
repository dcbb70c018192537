/*
 * Who made a timeline entry: user id, full name, link and user type.
 */
namespace valdaRia.Core.Domain.ViewModels.JobTaskDetailHistory;

public class UserHistoryDto
{
    public string UserId { get; set; }
    public string FullName { get; set; }
    public string Url { get; set; }
    public UserHistoryType Type { get; set; }
}
