namespace valdaRia.Core.Domain.Models.Enums;

// When documents of a company profile are sent to the Revenue Department automatically.
public enum AutoSendRdType
{
    SendForAllReceipt = 0,
    OnlyProgram = 1,
    CustomDay = 2
}
