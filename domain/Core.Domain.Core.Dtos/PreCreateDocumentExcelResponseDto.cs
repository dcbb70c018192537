/*
 * The coin cost preview of an Excel import: the balance, the total needed and one entry per
 * seller, with Sellers starting as an empty list.
 */
namespace valdaRia.Core.Domain.Core.Dtos;

public class PreCreateDocumentExcelResponseDto
{
    public decimal CoinBalance { get; set; }
    public decimal TotalCoinNeeded { get; set; }
    public List<PreCreateDocumentExcelDto> Sellers { get; set; } = new List<PreCreateDocumentExcelDto>();
}
