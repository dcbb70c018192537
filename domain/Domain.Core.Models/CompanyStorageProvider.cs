/*
 * A company's storage connection; the Type number selects which provider the ConnectionString
 * belongs to.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

public class CompanyStorageProvider
{
    [Key]
    public int CompanyStorageProviderId { get; set; }
    public string CompanyCode { get; set; }
    // (int)StorageProviderType; 4 = Cloudflare R2.
    public int Type { get; set; }
    public string ConnectionString { get; set; }
    public bool IsActive { get; set; }
}
