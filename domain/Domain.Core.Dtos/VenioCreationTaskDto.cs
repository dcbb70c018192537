/*
 * Task to create for one customer: subject, note, due date and assigned staff codes.
 */
namespace valdaRia.Domain.Core.Dtos;

public class VenioCreationTaskDto
{
    public string Subject { get; set; }
    public string Note { get; set; }
    public DateTime DateDue { get; set; }
    public int CustomerId { get; set; }
    public List<string> AssignStaffCodes { get; set; }
}
