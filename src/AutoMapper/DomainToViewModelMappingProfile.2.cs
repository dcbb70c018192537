using AutoMapper;
using valdaRia.Core.Domain.Core.Dtos;
using valdaRia.Core.Domain.Core.Enums;
using valdaRia.Core.Domain.Core.Models;
using valdaRia.Core.Domain.Core.ViewModels;
using valdaRia.Core.Generator.Core;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Gofive.RabbitMail.Client;
using Mapster;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace valdaRia.Core.Application.AutoMapper
{
    internal partial class DomainToViewModelMappingProfile : Profile
    {
        /// <summary>
        /// Builds the summary from the first detail entry only; further entries are ignored. With
        /// no details, or a null collection, every detail field falls back to null, except
        /// DateCreated, which becomes default(DateTime).
        /// </summary>
        private static SubscriptionDetailDto MapSubscriptionDetail(Subscription src)
        {
            var detail = src.SubscriptionDetails?.FirstOrDefault();
            return new SubscriptionDetailDto
            {
                SubscriptionId = detail?.SubscriptionId,
                CoinVolume = detail?.CoinVolumeJson == null ? null : JsonConvert.DeserializeObject<List<SubscriptionCoinVolumeDto>>(detail.CoinVolumeJson),
                DateCreated = detail?.DateCreated ?? default,
                DateModified = detail?.DateModified,
                SmsCoin = src.SmsCoin,
            };
        }
    }
}
