/*
 * Flag values combine: 3 means both EReceipt and SMSNotify, and 0 means none.
 */
namespace valdaRia.Domain.Core.Enums;

[Flags]
public enum DocumentDeliveryMethods
{
    None = 0,
    EReceipt = 1,
    SMSNotify = 2
}
