// Stands in for the Venio CRM's records: customers (id and owner staff codes) by customer code, and the tasks created for them.
using valdaRia.Domain.Core.Dtos;

namespace valdaRia.Stubs.Services.Delivery;

public class VenioState
{
    public static VenioState Instance { get; } = new VenioState();

    private readonly object gate = new object();
    private readonly Dictionary<string, VenioCustomerDto> customers = new Dictionary<string, VenioCustomerDto>(StringComparer.OrdinalIgnoreCase);
    private readonly List<VenioCreationTaskDto> tasks = new List<VenioCreationTaskDto>();

    public void SetCustomer(string customerCode, VenioCustomerDto customer)
    {
        if (customerCode == null)
            throw new ArgumentNullException(nameof(customerCode));
        lock (gate)
        {
            if (customer == null)
                customers.Remove(customerCode);
            else
                customers[customerCode] = Copy(customer);
        }
    }

    public VenioCustomerDto GetCustomer(string customerCode)
    {
        if (string.IsNullOrEmpty(customerCode))
            return null;
        lock (gate)
        {
            return customers.TryGetValue(customerCode, out var customer) ? Copy(customer) : null;
        }
    }

    public bool HasCustomerId(int customerId)
    {
        lock (gate)
        {
            return customers.Values.Any(c => c.CustomerId == customerId);
        }
    }

    public void AddTask(VenioCreationTaskDto task)
    {
        lock (gate)
        {
            tasks.Add(Copy(task));
        }
    }

    public List<VenioCreationTaskDto> GetTasks()
    {
        lock (gate)
        {
            return tasks.Select(Copy).ToList();
        }
    }

    public void Reset()
    {
        lock (gate)
        {
            customers.Clear();
            tasks.Clear();
        }
    }

    private static VenioCustomerDto Copy(VenioCustomerDto c) => new VenioCustomerDto
    {
        CustomerId = c.CustomerId,
        Owners = c.Owners?.ToList()
    };

    private static VenioCreationTaskDto Copy(VenioCreationTaskDto t) => new VenioCreationTaskDto
    {
        Subject = t.Subject,
        Note = t.Note,
        DateDue = t.DateDue,
        CustomerId = t.CustomerId,
        AssignStaffCodes = t.AssignStaffCodes?.ToList()
    };
}
