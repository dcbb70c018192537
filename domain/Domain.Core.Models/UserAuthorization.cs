/*
 * EF Core entity granting one user one section of one product, keyed by UserAuthorizationId, with
 * an active flag and audit fields.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

public class UserAuthorization
{
    [Key]
    public int UserAuthorizationId { get; set; }
    /// <summary>
    /// Holds a User.UserId value, but this class declares no foreign key or navigation to User.
    /// </summary>
    public string UserId { get; set; }
    public string ProductCode { get; set; }
    public string SectionName { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedBy { get; set; }
}
