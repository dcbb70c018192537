/*
 * Reads job-task rows that are waiting to be sent, through two stored procedures on the same EF
 * Core context. GetJobTaskDetailForRdDelivery maps its results through the context's
 * JobTaskDetailForRdDelivery set, using FromSqlRaw and SqlParameter objects. The custom variant
 * borrows the context's connection and runs a different procedure through Dapper. Its parameters
 * come from a helper that also hands back the command text.
 */
using Microsoft.EntityFrameworkCore;
using System.Data;
using Microsoft.Data.SqlClient;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Dapper;
using System.Data.Common;

namespace valdaRia.Core.Application.Services
{
    public class DeliveryService : IDeliveryService
    {
        private readonly ValdaRiaDbContext dbContext;

        public DeliveryService(ValdaRiaDbContext dbContext)
        {
            this.dbContext = dbContext;
        }

        public Task<List<JobTaskDetailForRdDelivery>> GetJobTaskDetailForRdDelivery(string companyCode,
            string productCode, string templateNo, DateTime dateStart, DateTime dateEnd, int limit = 1000)
        {
            var dbSet = dbContext.Set<JobTaskDetailForRdDelivery>();
            // Parameters are bound by name, so the order of the array below need not match the
            // placeholder order in this text.
            string exec = "EXECUTE [dbo].[JobTaskDetail_WaitingSendRd] @dateStart, @dateEnd, @productCode, @companyCode, @templateNo, @limit";

            // A null productCode or templateNo becomes DBNull.Value, so the procedure receives SQL
            // NULL. Both dates are typed as DateTime2 explicitly.
            var param = new[]
            {
                new SqlParameter()
                {
                    ParameterName = "companyCode",
                    Value = companyCode
                },
                new SqlParameter()
                {
                    ParameterName = "productCode",
                    Value = (object?)productCode ?? DBNull.Value
                },
                new SqlParameter()
                {
                    ParameterName = "templateNo",
                    Value = (object?)templateNo ?? DBNull.Value
                },
                new SqlParameter()
                {
                    ParameterName = "dateStart",
                    Value = dateStart,
                    SqlDbType = SqlDbType.DateTime2
                },
                new SqlParameter()
                {
                    ParameterName = "dateEnd",
                    Value = dateEnd,
                    SqlDbType = SqlDbType.DateTime2
                },
                new SqlParameter()
                {
                    ParameterName = "limit",
                    Value = limit
                }
            };

            // The method is not async: the query runs when the caller awaits the returned
            // ToListAsync task. When limit is omitted, its default of 1000 applies.
            return dbSet.FromSqlRaw(exec, param).ToListAsync();
        }
        
        public async Task<List<JobTaskDetailForRdDelivery>> GetJobTaskDetailWaitingSendRdCustomAsync(
            string companyCode, DateTime dateStart, DateTime dateEnd, int limit, CancellationToken cancellationToken = default)
        {
            var param = JobTaskDetailWaitingSendRdCustomParam(companyCode, dateStart, dateEnd, limit, out var exec);

            // Dapper runs on the DbContext's own connection and opens it for the call if it is
            // closed. No EF tracking is involved, and columns map to properties by name.
            var result = await dbContext.Database.GetDbConnection()
                .QueryAsync<JobTaskDetailForRdDelivery>(
                    new CommandDefinition(exec, param, cancellationToken: cancellationToken));

            return result.ToList();
        }
        
        private DynamicParameters JobTaskDetailWaitingSendRdCustomParam(string companyCode, DateTime dateStart,
            DateTime dateEnd, int limit, out string exec)
        {
            var result = new DynamicParameters();
            // CompanyCode is declared as a string of size 128. The dates use DbType.DateTime here,
            // unlike the DateTime2 typing in GetJobTaskDetailForRdDelivery.
            result.Add("CompanyCode", companyCode, dbType: DbType.String, ParameterDirection.Input, 128);
            result.Add("DateStart", dateStart, DbType.DateTime, ParameterDirection.Input);
            result.Add("DateEnd", dateEnd, DbType.DateTime, ParameterDirection.Input);
            result.Add("Limit", limit, DbType.Int32, ParameterDirection.Input);
            // The names in this command text must match the names added to the parameters above.
            exec = "EXEC [dbo].[JobTaskDetail_WaitingSendRdCustom] @CompanyCode, @DateStart, @DateEnd, @Limit";
            return result;
        }
    }
}
