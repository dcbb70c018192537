/*
 * Provides read access to RD response log records by passing the conversation-id lookup to an
 * injected repository, with no filtering or transformation of its own.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace valdaRia.Core.Application.Services
{
    /// <summary>
    /// RD 回應紀錄 Service
    /// </summary>
    public class RdResponseLogService : IRdResponseLogService
    {
        private readonly IRdResponseLogRepository rdResponseLogRepository;

        public RdResponseLogService(IRdResponseLogRepository rdResponseLogRepository)
        {
            this.rdResponseLogRepository = rdResponseLogRepository;
        }

        /// <summary>
        /// 根據 ConversationId 取得回應紀錄
        /// </summary>
        public Task<List<RdResponseLog>> GetByConversationIdAsync(string conversationId)
        {
            // The repository's task is returned without awaiting, so its results and exceptions
            // reach the caller unchanged.
            return rdResponseLogRepository.GetByConversationIdAsync(conversationId);
        }
    }
}
