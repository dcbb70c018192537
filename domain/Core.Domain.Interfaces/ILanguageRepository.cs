/*
 * Language data access: the full list, or one language by its numeric id.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ILanguageRepository : IRepository<Language>
{
    Task<List<Language>> GetAllLanguages();
    Task<Language> GetLanguageById(long languageId);
}
