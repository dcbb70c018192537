/*
 * Stores tax profiles and trader registrations, each keyed by profile code, and skips any record
 * whose code is already stored. Storing a new profile also marks the trader registration with the
 * same code, if one exists, as accepted before the profile repository saves.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Domain.Core.Models;
using System.Threading.Tasks;
using valdaRia.Domain.Core.Interfaces;

namespace valdaRia.Core.Application.Services
{
    public class RdResponseService : IRdResponseService
    {
        private readonly IRdProfileRepository rdProfileRepository;
        private readonly ITraderRegistrationRepository traderRegistrationRepository;

        public RdResponseService(IRdProfileRepository rdProfileRepository,ITraderRegistrationRepository traderRegistrationRepository)
        {
            this.rdProfileRepository = rdProfileRepository;
            this.traderRegistrationRepository = traderRegistrationRepository;
        }

        public async Task AddRdProfileAsync(RdProfile data)
        {
            var profile = await rdProfileRepository.FindByProfileCodeAsync(data.ProfileCode);
            // A duplicate profile code returns with no changes, so the registration is not
            // touched.
            if (profile != null)
            {
                return;
            }
            rdProfileRepository.Add(data);
            var traderRegister = await traderRegistrationRepository.FindByProfileCodeAsync(data.ProfileCode);
            if (traderRegister is object)
            {
                // Set before the single save below; no separate save is made through the
                // registration repository.
                traderRegister.IsAccepted = true;
            }
          
            await rdProfileRepository.SaveChangesAsync();
        }

        public async Task AddTraderRegisterAsync(TraderRegistration data)
        {
            var registration = await traderRegistrationRepository.FindByProfileCodeAsync(data.ProfileCode);
            // A registration with an existing profile code is ignored; the stored one is not
            // updated.
            if (registration != null)
            {
                return;
            }

            traderRegistrationRepository.Add(data);
            await traderRegistrationRepository.SaveChangesAsync();
        }
    }
}
