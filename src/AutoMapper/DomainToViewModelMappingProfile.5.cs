using System.Collections.Generic;
using AutoMapper;
using valdaRia.Core.Domain.Core.Dtos;
using valdaRia.Core.Domain.Crawl.Models;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Generator.XmlDtos.Violation;
using valdaRia.Core.Generator.XmlDtos;
using valdaRia.Core.ViewModels;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.Dtos.JobAppend;
using valdaRia.Domain.Core.Models.Proxy;
using valdaRia.Domain.Delivery.Models;
using valdaRia.Domain.Delivery.Dtos;
using valdaRia.Core.Domain.Models.JobAppend;
using valdaRia.Core.Domain.Dtos;
using valdaRia.Core.Domain.Dtos.ProviderE1801;
using valdaRia.Core.Domain.ViewModels.BookInvoice;
using valdaRia.Core.Domain.ViewModels.InvoiceByNumber;
using valdaRia.Delivery.Domain.Models;
using valdaRia.Delivery.Domain.Dtos;
using valdaRia.Core.Domain.ViewModels.InvoiceLuuTru68;
using valdaRia.Core.ViewModels.Invoices;
using valdaRia.Core.ViewModels.Status;
using Newtonsoft.Json;
using valdaRia.Domain.Core.ViewModels;
using Microsoft.Extensions.Configuration;

namespace valdaRia.Core.Application.AutoMapper
{
    /// <summary>
    /// Mapper
    /// </summary>
    internal partial class DomainToViewModelMappingProfile : Profile
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DomainToViewModelMappingProfile(IConfiguration configuration = null)
        {
            // Net revenue is Price minus Discount, and a missing discount counts as 0. For
            // example, Price 100 with Discount null gives 100, and with Discount 15 gives 85.
            CreateMap<ReportJobTaskDaily, ReportDto>()
                .ForMember(dest => dest.Revenue, opt => opt.MapFrom(src => src.Price - (src.Discount ?? 0)))
                .ForMember(dest => dest.Vat, opt => opt.MapFrom(src => src.Vat))
                .ForMember(dest => dest.Total, opt => opt.MapFrom(src => src.Total))
                .ForMember(dest => dest.DataType, opt => opt.MapFrom(src => src.DataType))
                .ForMember(dest => dest.RefDocumentNo, opt => opt.MapFrom(src => src.RefDocumentNo))
                .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => src.DisplayName))
                .ForMember(dest => dest.CreatedDate, opt => opt.MapFrom(src => src.DateCreated))
                .ForMember(dest => dest.SellerName, opt => opt.MapFrom(src => src.SellerName))
                .ForMember(dest => dest.SellerTaxNo, opt => opt.MapFrom(src => src.SellerTaxNo))
                .ForMember(dest => dest.ProductGroupName, opt => opt.MapFrom(src => src.ProductGroupName))
                .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.Purpose))
                .ForMember(dest => dest.StatusId, opt => opt.MapFrom(src => src.StatusId));
            // The two view model types share a name but live in different namespaces. This maps
            // them both ways.
            CreateMap<global::valdaRia.Core.Domain.ViewModels.UserInfoViewModel, valdaRia.Domain.Core.ViewModels.UserInfoViewModel>().ReverseMap();

            CreateMap<SubscriptionDetail, SubscriptionDetailDto>()
                .ForMember(dest => dest.SubscriptionId, opt => opt.MapFrom(src => src.SubscriptionId));

            // When SubscriptionDetails is null, SmsCoin becomes 0 and SubscriptionDetails becomes
            // null. CreditBalance is never filled from the DTO.
            CreateMap<SubscriptionDto, Subscription>()
    .ForMember(dest => dest.SubscriptionDetails, opt => opt.Ignore())
    .ForMember(dest => dest.CreditBalance, opt => opt.Ignore())
    .ForMember(dest => dest.SmsCoin, opt => opt.MapFrom(src =>
        src.SubscriptionDetails != null
            ? src.SubscriptionDetails.SmsCoin
            : 0))
    .ForMember(dest => dest.SubscriptionDetails, opt => opt.MapFrom(src =>
        src.SubscriptionDetails == null ? null : new List<SubscriptionDetail>
        {
            new SubscriptionDetail
            {
                // The single detail takes its id from the DTO detail's SubscriptionId. CoinVolume
                // is stored as a JSON string, and a null CoinVolume stays null rather than
                // becoming the text "null".
                SubscriptionDetailId = src.SubscriptionDetails.SubscriptionId,
                CoinVolumeJson = src.SubscriptionDetails.CoinVolume == null
                    ? null
                    : JsonConvert.SerializeObject(src.SubscriptionDetails.CoinVolume)
            }
        }
    ));

            // The nested detail DTO is built by MapSubscriptionDetail, not by matching member
            // names.
            CreateMap<Subscription, SubscriptionDto>()
          .ForMember(dest => dest.SubscriptionDetails, opt => opt.MapFrom(src => MapSubscriptionDetail(src)));

            // The re-delivery day count is read from configuration each time a map runs, and the
            // configuration string is converted to the destination type. These maps need a
            // non-null configuration, although the constructor defaults it to null. In the reverse
            // direction the value is not set from configuration.
            CreateMap<valdaRia.Core.Domain.Models.CoreUserInfoModel, valdaRia.Core.Domain.ViewModels.UserInfoViewModel>()
               .ForMember(dest => dest.DayOfEmailReDelivery, opt => opt.MapFrom(src => configuration["AppSettings:DayOfEmailReDelivery"]))
               .ReverseMap();
            // Same rule as above: the configured re-delivery days are needed, and only the
            // direction towards the view model reads them.
            CreateMap<User, valdaRia.Core.Domain.ViewModels.UserInfoViewModel>()
                .ForMember(dest => dest.DayOfEmailReDelivery, opt => opt.MapFrom(src => configuration["AppSettings:DayOfEmailReDelivery"]))
                .ReverseMap();
        }
    }
}
