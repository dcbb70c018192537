/*
 * Implements the V2 tracking service contract around an EF Core database context passed in at
 * construction.
 */
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Domain.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Application.Services
{
    public class TrackingV2Service : ITrackingV2Service
    {
        /// <summary>
        /// Assigned only by the constructor and never created here.
        /// </summary>
        private readonly ValdaRiaDbContext _dbContext;

        public TrackingV2Service(ValdaRiaDbContext dbContext)
        {
            _dbContext = dbContext;
        }
    }
}
