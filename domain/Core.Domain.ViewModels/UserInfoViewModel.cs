/*
 * Implements IUser with the user's own data first and the settings of the user's company after it,
 * so one object answers both kinds of lookup.
 */
namespace valdaRia.Core.Domain.ViewModels;

// The signed-in user with the settings of the company. AccessLevel: see AccessLevel.
public class UserInfoViewModel : valdaRia.Domain.Core.Models.IUser
{
    public string UserId { get; set; }
    public string DisplayName { get; set; }
    public string FullName { get; set; }
    public string EmailAddress { get; set; }
    public bool IsActive { get; set; }
    public int AccessLevel { get; set; }
    public long LanguageId { get; set; }
    public string LanguageCode { get; set; }
    public DateTime DatePasswordExpired { get; set; }

    public string CompanyCode { get; set; }
    public string CompanyName { get; set; }
    public string CompanyImage { get; set; }
    /// <summary>
    /// The three DayOf fields are plain day counts, one each for email re-delivery, keeping files
    /// and showing records; the IsAutoSend flags that follow are separate switches.
    /// </summary>
    public int DayOfEmailReDelivery { get; set; }
    public int DayOfKeepFile { get; set; }
    public int DayOfRecordDisplay { get; set; }
    public bool IsAutoSendMail { get; set; }
    public bool IsAutoSendSMS { get; set; }
    public bool IsAutoSendRD { get; set; }
    public bool IsDocOne { get; set; }
    public string EmailAlert { get; set; }
}
