/*
 * Returns every language by passing the call straight through to the injected language repository,
 * adding no filtering, caching or other logic.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.Models;

namespace valdaRia.Core.Application.Services;

public class LanguageService : ILanguageService
{
    private readonly ILanguageRepository languageRepository;
    public LanguageService(ILanguageRepository languageRepository)
    {
        this.languageRepository = languageRepository;
    }
    public async Task<List<Language>> GetLanguages()
    {
        return await languageRepository.GetAllLanguages();
    }
}
