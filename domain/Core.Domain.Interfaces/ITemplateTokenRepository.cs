/*
 * Template tokens: look one up by its token string, or add one along with its creator.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ITemplateTokenRepository : IRepository<TemplateToken>
{
    Task<TemplateToken> GetByToken(string token);
    Task AddTemplateToken(TemplateToken templateToken, string createdBy);
}
