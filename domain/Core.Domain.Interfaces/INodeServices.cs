/*
 * Invokes a named export of a module at a path and returns the result as T.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface INodeServices
{
    Task<T> InvokeModuleAsync<T>(string modulePath, string exportName, params object[] args);
}
