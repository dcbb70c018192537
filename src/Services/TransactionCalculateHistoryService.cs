/*
 * Works out a billing period from a year, a month and a round day, loads the transaction
 * calculation histories in that range, and maps them into a response with totals. When RoundDay is
 * 1, the period is the calendar month. Otherwise it runs from the round day of the previous month
 * to the day before the round day of the requested month.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.ViewModels;

namespace valdaRia.Core.Application.Services
{
    public class TransactionCalculateHistoryService : ITransactionCalculateHistoryService
    {
        private readonly ITransactionCalculateHistoryRepository transactionCalculateHistoryRepository;
        public TransactionCalculateHistoryService(ITransactionCalculateHistoryRepository repository)
        {
            transactionCalculateHistoryRepository = repository;
        }
        public async Task<ResponseMessage> GetTransactionHistoriesByRequestAsync(TransactionHistoryRequest request)
        {
            DateTime startDate;
            DateTime endDate;

            // Example: Month 2 in a leap year gives days 1 to 29 of that month.
            if (request.RoundDay == 1)
            {
                startDate = new DateTime(request.Year, request.Month, 1);

                endDate = new DateTime(request.Year, request.Month, DateTime.DaysInMonth(request.Year, request.Month));
            }
            else
            {
                // Example: Month 3 with RoundDay 25 gives day 25 of month 2 through day 24 of
                // month 3. For Month 1, AddMonths moves back to December of the previous year. A
                // RoundDay that does not exist in the previous month, such as 30 before a 28-day
                // month, makes the DateTime constructor throw.
                var toMonth = new DateTime(request.Year, request.Month, 1);
                
                var fromMonth = toMonth.AddMonths(-1);

                startDate = new DateTime(fromMonth.Year, fromMonth.Month, request.RoundDay);

                endDate = new DateTime(request.Year, request.Month, request.RoundDay).AddDays(-1);
            }

            var result = await transactionCalculateHistoryRepository.GetTransactionHistoriesAsync(startDate, endDate);

            return MapResultToResponse(result);
        }

        private ResponseMessage MapResultToResponse(IEnumerable<valdaRia.Domain.Core.Models.TransactionCalculateHistories> result)
        {
            var items = result.Select(x => new TransactionHistoryResponse
            {
                Id = x.Id,
                CompanyCode = x.CompanyCode,
                DateStart = x.DateStart,
                DateEnd = x.DateEnd,
                Transaction = x.Transaction,
                PackagePrice = x.TransactionPrice,
                OverPackage = x.OverTransaction,
                OverPackagePrice = x.OverTransactionPrice,
                Total = x.Total,
                DateCreated = x.DateCreated,
                CustomerNumber = x.CustomerCode,
                CustomerName = x.CompanyName,
                Package = x.Package,
            }).ToList();


            // With item totals of 1000, vat is 70.00, summary is 1070.00 and discount is 642.00.
            // The discount is 60 percent of summary and is returned beside it, not subtracted from
            // it.
            var total = items.Sum(x => x.Total);
            
            var vat = Math.Round(total * 0.07M, 2);
            
            var summary = total + vat;
            
            var discount = Math.Round(summary * 0.6M, 2);
            
            return new ResponseMessage( new
            {
                Items = items,
                Sum = total,
                Vat = vat,
                Summary = summary,
                Discount = discount,
            });

        }
    }
}
