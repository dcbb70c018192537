/*
 * Service contract that returns the list of Language records.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ILanguageService
{
    Task<List<Language>> GetLanguages();
}
