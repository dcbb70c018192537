/*
 * Stores and reads back request logs. A write maps an optional response onto a new log entry,
 * stamps it with request details and the current zoned time, and saves it. Reads look entries up
 * by e-tax number or by id, or load only the raw payload.
 */
using AutoMapper;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Domain.Core.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using ZonedDateTime;

namespace valdaRia.Core.Application.Services
{
    public class RequestLogService : IRequestLogService
    {
        private readonly IMapper mapper;
        private readonly IRequestLogRepository requestLogRepository;

        public RequestLogService(IMapper mapper, IRequestLogRepository requestLogRepository)
        {
            this.mapper = mapper;
            this.requestLogRepository = requestLogRepository;
        }

        /// <summary>
        /// Yields first so the rest runs as a continuation. When response is null the log starts
        /// empty; otherwise mapped fields are overwritten by the values set below. IpAddress is
        /// always cleared. The method returns whatever the repository's SaveChanges returns.
        /// </summary>
        public async Task<int> AddRequestLog(string action, string jsonContent, string eTaxNo, Response response, bool? isBatch)
        {
            await Task.Yield();
            var requestLog = response is null ? new RequestLog() : mapper.Map<RequestLog>(response);
            requestLog.EtaxNo = eTaxNo;
            requestLog.Action = action;
            requestLog.IpAddress = null;
            requestLog.RawData = jsonContent;
            requestLog.IsBatch = isBatch;
            requestLog.DateCreated = ZonedDateTimeHelper.Now;
            requestLogRepository.Add(requestLog);
            return requestLogRepository.SaveChanges();
        }

        public Task<RequestLog> GetLogByEtaxNoAsync(string etaxNo)
        {
            return requestLogRepository.GetLogByEtaxNo(etaxNo);
        }

        public Task<RequestLog> GetLogById(long id)
        {
            return requestLogRepository.GetLogByIdAsync(id);
        }

        public Task<string> GetLogDataAsync(long id)
        {
            // Projects only RawData without change tracking. An unknown id yields null.
            return requestLogRepository.GetAll()
                .AsNoTracking()
                .Where(it => it.Id == id)
                .Select(it => it.RawData)
                .FirstOrDefaultAsync();
        }
    }
}
