/*
 * EF Core entity of a user, keyed by the string UserId. CompanyCode links it to its Company and
 * LanguageId links it to its Language, each through a navigation property.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

public class User : IUser
{
    [Key]
    public string UserId { get; set; }
    public string CompanyCode { get; set; }
    public string DisplayName { get; set; }
    public string PictureUrl { get; set; }
    // 99 = Admin (see AccessLevel); any other level is staff.
    public int AccessLevel { get; set; }
    /// <summary>
    /// Nullable, so a row may hold null here as well as true or false.
    /// </summary>
    public bool? IsActive { get; set; }
    public long? LanguageId { get; set; }
    public DateTime? DateLastLogin { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedBy { get; set; }

    /// <summary>
    /// The attribute names CompanyCode as the foreign key behind this navigation.
    /// </summary>
    [ForeignKey(nameof(CompanyCode))]
    public Company CompanyCodeNavigation { get; set; }

    /// <summary>
    /// LanguageId is nullable, so this relation is optional.
    /// </summary>
    [ForeignKey(nameof(LanguageId))]
    public Language Language { get; set; }
}
