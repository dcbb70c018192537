using AutoMapper;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Domain.ViewModels.Addresses;
using valdaRia.Core.Domain.ViewModels.Companies;
using valdaRia.Core.Domain.ViewModels.Downloads;
using valdaRia.Core.Domain.ViewModels.TaxDocument;
using valdaRia.Domain.Core.Models;
using valdaRia.Delivery.Domain.ViewModels.ThaigovModel.Authorize;

namespace valdaRia.Core.Application.AutoMapper
{
    internal partial class DomainToViewModelMappingProfile : Profile
    {
        /// <summary>
        /// All maps are registered when the profile is built. AutoMapper applies them through
        /// IMapper.
        /// </summary>
        public DomainToViewModelMappingProfile()
        {

            #region UserInfoViewModel
            // Company settings are read through CompanyCodeNavigation, so that navigation has to
            // be loaded, or projected in a query, for these members to carry values.
            // EmailAccountAlert takes the same source as EmailAlert. DateExpire comes from the
            // user's password expiry date.
            CreateMap<User, UserInfoViewModel>()
                .ForMember(opt => opt.CompanyName, src => src.MapFrom(f => f.CompanyCodeNavigation.CompanyName))
                .ForMember(opt => opt.DayOfKeepFile, src => src.MapFrom(f => f.CompanyCodeNavigation.DayOfKeepFile))
                .ForMember(opt => opt.IsAutoSendMail, src => src.MapFrom(f => f.CompanyCodeNavigation.IsAutoSendMail))
                .ForMember(opt => opt.IsAutoSendSms, src => src.MapFrom(f => f.CompanyCodeNavigation.IsAutoSendSms))
                .ForMember(opt => opt.IsAutoSendRd, src => src.MapFrom(f => f.CompanyCodeNavigation.IsAutoSendRd))
                .ForMember(opt => opt.IsDocOne, src => src.MapFrom(f => f.CompanyCodeNavigation.IsDocOne))
                .ForMember(opt => opt.EmailAlert, src => src.MapFrom(f => f.CompanyCodeNavigation.EmailAlert))
                .ForMember(opt => opt.EmailAccountAlert, src => src.MapFrom(f => f.CompanyCodeNavigation.EmailAlert))
                .ForMember(opt => opt.DayOfRecordDisplay, src => src.MapFrom(f => f.CompanyCodeNavigation.DayOfRecordDisplay))
                .ForMember(opt => opt.DateExpire, src => src.MapFrom(f => f.DateExpirePassword))
            ;

            // Only these three members are configured explicitly. Any other member whose name
            // matches still maps by AutoMapper's name convention.
            CreateMap<CoreUserInfoModel, UserInfoViewModel>()
                .ForMember(opt => opt.FullName, src => src.MapFrom(f => f.FullName))
                .ForMember(opt => opt.EmailAddress, src => src.MapFrom(f => f.EmailAddress))
                .ForMember(opt => opt.IsActiveVenio, src => src.MapFrom(f => f.IsActiveVenio))
            ;

            // This map has no FullName or EmailAddress members, while the CoreUserInfoModel map
            // sets them. Mapping both sources onto the same view model combines user fields and
            // company fields.
            CreateMap<Company, UserInfoViewModel>()
                .ForMember(opt => opt.CompanyName, src => src.MapFrom(f => f.CompanyName))
                .ForMember(opt => opt.CompanyCode, src => src.MapFrom(f => f.CompanyCode))
                .ForMember(opt => opt.DayOfKeepFile, src => src.MapFrom(f => f.DayOfKeepFile))
                .ForMember(opt => opt.IsAutoSendMail, src => src.MapFrom(f => f.IsAutoSendMail))
                .ForMember(opt => opt.IsAutoSendSms, src => src.MapFrom(f => f.IsAutoSendSms))
                .ForMember(opt => opt.IsAutoSendRd, src => src.MapFrom(f => f.IsAutoSendRd))
                .ForMember(opt => opt.IsDocOne, src => src.MapFrom(f => f.IsDocOne))
                .ForMember(opt => opt.DayOfRecordDisplay, src => src.MapFrom(f => f.DayOfRecordDisplay))
                .ForMember(opt => opt.EmailAlert, src => src.MapFrom(f => f.EmailAlert))
            ;
            #endregion

            #region User
            CreateMap<CoreUserInfoModel, User>()
                .ForMember(opt => opt.UserId, src => src.MapFrom(f => f.UserId))
                .ForMember(opt => opt.IsActiveVenio, src => src.MapFrom(f => f.IsActiveVenio))
                .ForMember(opt => opt.DateCreated, src => src.MapFrom(f => f.DateCreated))
                .ForMember(opt => opt.CreatedBy, src => src.MapFrom(f => f.CreatedBy))
                .ForMember(opt => opt.FullName, src => src.MapFrom(f => f.FullName))
                .ForMember(opt => opt.DateLogin, src => src.MapFrom(f => f.DateLogin))
                .ForMember(opt => opt.PictureURL, src => src.MapFrom(f => f.PictureURL))
            ;

            // CompanyCodeNavigation is mapped from the whole Company object through the Company to
            // User map, so applying this map also sets CompanyCode on the nested user and assigns
            // its CompanyCodeNavigation again.
            CreateMap<Company, User>()
                .ForMember(opt => opt.CompanyCode, src => src.MapFrom(f => f.CompanyCode))
                .ForMember(opt => opt.CompanyCodeNavigation, src => src.MapFrom(f => f))
            ;
            #endregion

            #region Addresses
            // District, sub-district and province rows share AddressDropDownModel, with Value
            // holding the code and TextTH and TextEN holding the Thai and English names.
            CreateMap<District, AddressDropDownModel>()
                .ForMember(opt => opt.Value, src => src.MapFrom(f => f.DistrictCode))
                .ForMember(opt => opt.TextTH, src => src.MapFrom(f => f.DistrictName))
                .ForMember(opt => opt.TextEN, src => src.MapFrom(f => f.DistrictNameEn))
            ;

            CreateMap<SubDistrict, AddressDropDownModel>()
                .ForMember(opt => opt.Value, src => src.MapFrom(f => f.SubDistrictCode))
                .ForMember(opt => opt.TextTH, src => src.MapFrom(f => f.SubDistrictName))
                .ForMember(opt => opt.TextEN, src => src.MapFrom(f => f.SubDistrictNameEn))
            ;

            CreateMap<Province, AddressDropDownModel>()
                .ForMember(opt => opt.Value, src => src.MapFrom(f => f.ProvinceCode))
                .ForMember(opt => opt.TextTH, src => src.MapFrom(f => f.ProvinceName))
                .ForMember(opt => opt.TextEN, src => src.MapFrom(f => f.ProvinceNameEn))
            ;

            // Post rows fill Value from PostCode and ProvinceCode from SubDistrictCode, so a
            // postcode list is keyed by sub-district rather than by province. ProvinceCode is
            // configured twice, and the second ForMember for a member replaces the first. TextTH
            // and TextEN get no explicit source here.
            CreateMap<Post, AddressDropDownModel>()
                .ForMember(opt => opt.Value, src => src.MapFrom(f => f.PostCode))
                .ForMember(opt => opt.ProvinceCode, src => src.MapFrom(f => f.SubDistrictCode))
                .ForMember(opt => opt.ProvinceCode, src => src.MapFrom(f => f.SubDistrictCode))
            ;

            #endregion

            #region Job
            // Line item text fields become decimals through ConvertStringToDecimal, declared in
            // another part of this partial class, so its rules for empty or non-numeric text
            // decide what ChargeAmount, ChargeQuantity and ActualDeductedAmount hold. The charge
            // unit comes from BilledQuantityUnit, not from a charge field.
            CreateMap<Detail, JobTaskDetailItem>()
                .ForMember(opt => opt.Id, src => src.MapFrom(f => f.IncludedSupplyChainTradeLineItem.Id))
                .ForMember(opt => opt.Name, src => src.MapFrom(f => f.IncludedSupplyChainTradeLineItem.Name))
                .ForMember(opt => opt.Description, src => src.MapFrom(f => f.IncludedSupplyChainTradeLineItem.Description))
                .ForMember(opt => opt.ChargeUnit, src => src.MapFrom(f => f.IncludedSupplyChainTradeLineItem.BilledQuantityUnit))
                .ForMember(opt => opt.ChargeAmount, src => src.MapFrom(f => ConvertStringToDecimal(f.IncludedSupplyChainTradeLineItem.ChargeAmount)))
                .ForMember(opt => opt.ChargeQuantity, src => src.MapFrom(f => ConvertStringToDecimal(f.IncludedSupplyChainTradeLineItem.BilledQuantity)))
                .ForMember(opt => opt.ActualDeductedAmount, src => src.MapFrom(f => ConvertStringToDecimal(f.SpecifiedTradeAllowance.ActualAmount)))

            ;
            #endregion
        }
    }
}
