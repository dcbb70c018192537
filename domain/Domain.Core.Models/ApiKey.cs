/*
 * A company's stored API key. Only the hash is held, so checking a presented key means hashing it
 * the same way and comparing the result with HashedKey.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

public class ApiKey
{
    [Key]
    public int ApiKeyId { get; set; }
    public string CompanyCode { get; set; }
    public string TokenName { get; set; }
    // Base64 SHA-256 of the plain key.
    public string HashedKey { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedBy { get; set; }
}
