/*
 * Adapts the Jering Node.js service to the domain's INodeServices interface by passing module
 * path, export name and arguments straight to InvokeFromFileAsync.
 */
using valdaRia.Core.Domain.Interfaces;
using Jering.Javascript.NodeJS;

namespace valdaRia.Core.Application.Services
{
    public class NodeServicesImp : INodeServices
    {
        private readonly INodeJSService _service;
        public NodeServicesImp(INodeJSService service)
        {
            this._service = service;
        }

        public Task<T?> InvokeModuleAsync<T>(string modulePath, string exportName, params object?[]? args)
        {
            return this._service.InvokeFromFileAsync<T>(modulePath, exportName, args);
        }
    }
}
