namespace valdaRia.Core.Domain.Models.Enums;

// Status codes of a Client Portal subscription (CurrentSubscriptionModel.Status).
public static class SubscriptionStatus
{
    public const int Active = 1;
    public const int Inactive = 2;
    public const int Cancelled = 3;
}
