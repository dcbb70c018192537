/*
 * A customer id paired with the list of its owners.
 */
namespace valdaRia.Domain.Core.Dtos;

public class VenioCustomerDto
{
    public int CustomerId { get; set; }
    public List<string> Owners { get; set; }
}
