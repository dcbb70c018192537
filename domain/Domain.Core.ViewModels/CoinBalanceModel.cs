/*
 * A coin balance held as one decimal Amount.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class CoinBalanceModel
{
    public decimal Amount { get; set; }
}
