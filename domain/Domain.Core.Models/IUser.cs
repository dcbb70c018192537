/*
 * Lets code read or set a company code on any implementing type.
 */
namespace valdaRia.Domain.Core.Models;

public interface IUser
{
    string CompanyCode { get; set; }
}
