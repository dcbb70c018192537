/*
 * Contract for a synchronous lookup that returns the current LocalizationModel.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ILocalizationService
{
    LocalizationModel GetLocalization();
}
