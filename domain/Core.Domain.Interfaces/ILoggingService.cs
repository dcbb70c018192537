/*
 * Logging contract that takes a message plus a model of any type to record with it.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ILoggingService
{
    void Log<T>(string message, T model);
}
