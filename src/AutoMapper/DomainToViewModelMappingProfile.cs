/*
 * Registers AutoMapper maps that convert between stored entities, DTOs and screen models. They
 * cover users, companies, company profiles, address lists, job task documents and their history,
 * reports and subscriptions. All maps are declared in the constructor, which takes the application
 * configuration so that one user map can read a setting while it runs. Most maps rename members
 * with ResolveUsing or MapFrom and leave the rest to AutoMapper's matching by name. A few add
 * ReverseMap, or a hand-written map in the opposite direction, so data can go back the other way.
 * Some maps build nested objects inline, read or write JSON text with Newtonsoft.Json, or call the
 * private helper at the end to reduce a subscription's detail list to one summary.
 */
using System;
using AutoMapper;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Domain.Core.Dtos;
using valdaRia.Domain.Core.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace valdaRia.Core.Application.AutoMapper
{
    /// <summary>
    /// Inherits Profile, so each CreateMap call below only adds a map definition. AutoMapper
    /// compiles these definitions when its configuration is built, and nothing is mapped until a
    /// mapper is asked to map.
    /// </summary>
    internal class DomainToViewModelMappingProfile : Profile
    {
        /// <summary>
        /// The profile has no parameterless constructor, so whatever registers it must build it
        /// with an IConfiguration. The instance is never stored in a field. It is captured only by
        /// the MapFrom lambda for DayOfEmailReDelivery in the first user map, which keeps a
        /// reference to it for as long as the compiled map lives.
        /// </summary>
        public DomainToViewModelMappingProfile(IConfiguration configuration)
        {
            // Maps a stored user to the screen model. Company settings are read through
            // CompanyCodeNavigation, so that navigation has to be loaded, or projected in a query,
            // for these members to carry values. The re-delivery day count is read from
            // configuration each time a map runs, and the configuration string is converted to the
            // destination type; only the direction towards the view model reads it.
            CreateMap<valdaRia.Domain.Core.Models.User, UserInfoViewModel>()
                    .ForMember(m => m.CompanyName, otp =>
                      otp.ResolveUsing(mr =>
                      {
                          // CompanyCode is checked as well as the navigation. For example, a user
                          // with CompanyCode "A1" whose loaded company is named "North" gets
                          // "North". A user with a null CompanyCode gets null even when
                          // CompanyCodeNavigation happens to be set, so both must be present for a
                          // name to appear.
                          if (mr != null && mr.CompanyCode != null && mr.CompanyCodeNavigation != null)
                          {
                              return mr.CompanyCodeNavigation.CompanyName;
                          }

                          // Null, not an empty string, is the "no company" result here.
                          return null;
                      }))
                    .ForMember(m => m.DayOfKeepFile, otp => otp.MapFrom(f => f.CompanyCodeNavigation.DayOfKeepFile))
                    .ForMember(m => m.IsAutoSendMail, otp => otp.MapFrom(f => f.CompanyCodeNavigation.IsAutoSendMail))
                    .ForMember(m => m.IsDocOne, otp => otp.MapFrom(f => f.CompanyCodeNavigation.IsDocOne))
                    .ForMember(m => m.EmailAlert, otp => otp.MapFrom(f => f.CompanyCodeNavigation.EmailAlert))
                    .ForMember(m => m.DayOfRecordDisplay, otp => otp.MapFrom(f => f.CompanyCodeNavigation.DayOfRecordDisplay))
                    .ForMember(m => m.DayOfEmailReDelivery, otp => otp.MapFrom(src => configuration["AppSettings:DayOfEmailReDelivery"]))
                    .ReverseMap();


            // When a company name is present it takes the place of the person's display name. A
            // company account is then shown under the company, and a personal account keeps its
            // own display name. A null activity flag is shown as inactive. The map also runs in the
            // reverse direction, from the view model back to the core record.
            CreateMap<valdaRia.Core.Domain.Models.CoreUserInfoModel, UserInfoViewModel>()
                    .ForMember(m => m.DisplayName, otp =>
                         otp.ResolveUsing(mr => (mr.CompanyName != null) ? mr.CompanyName : mr.DisplayName)).ForMember(m => m.EmailAddress, otp =>
                        otp.ResolveUsing(mr => mr.EmailAddress ?? string.Empty)).ForMember(m => m.DayOfEmailReDelivery, otp =>
                        otp.ResolveUsing(mr => (mr.DayOfEmailReDelivery == null) ? 0 : (int)mr.DayOfEmailReDelivery)).ForMember(m => m.IsActive, otp =>
                        otp.ResolveUsing(mr => mr.IsActive ?? false))
                    .ForMember(m => m.FullName, otp => otp.MapFrom(f => f.FullName))
                    .ReverseMap();

            // This maps company-level settings onto the same user screen model. It can fill the
            // company part of a user model separately from the user's own fields. This map has no
            // FullName or EmailAddress members, while the CoreUserInfoModel map sets them. Mapping
            // both sources onto the same view model combines user fields and company fields.
            CreateMap<valdaRia.Domain.Core.Models.Company, UserInfoViewModel>()
                .ForMember(opt => opt.CompanyName, src => src.MapFrom(f => f.CompanyName))
                .ForMember(opt => opt.CompanyCode, src => src.MapFrom(f => f.CompanyCode))
                .ForMember(opt => opt.DayOfKeepFile, src => src.MapFrom(f => f.DayOfKeepFile))
                .ForMember(opt => opt.IsAutoSendMail, src => src.MapFrom(f => f.IsAutoSendMail))
                .ForMember(opt => opt.IsDocOne, src => src.MapFrom(f => f.IsDocOne))
                .ForMember(opt => opt.DayOfRecordDisplay, src => src.MapFrom(f => f.DayOfRecordDisplay))
                .ForMember(opt => opt.EmailAlert, src => src.MapFrom(f => f.EmailAlert))
            ;

            // Builds a User entity from a core user model. UserId comes from CabinetUserId and
            // CreatedBy from Username. DateCreated and DateLastLogin both take the current UTC
            // time at the moment of mapping, so mapping onto an existing User replaces both stored
            // times. PictureUrl is always set to an empty string, never left null.
            CreateMap<CoreUserInfoModel, User>()
                    .ForMember(m => m.UserId, otp =>
                         otp.ResolveUsing(mr => mr.CabinetUserId))
                    .ForMember(f => f.IsActive, otp =>
                         otp.ResolveUsing(mr => mr.IsActive))
                    .ForMember(f => f.DateCreated, otp =>
                         otp.ResolveUsing(mr => DateTime.UtcNow))
                    .ForMember(f => f.CreatedBy, otp =>
                         otp.ResolveUsing(mr => mr.Username))
                    .ForMember(f => f.DisplayName, otp =>
                         otp.ResolveUsing(mr => (mr.Firstname + " " + mr.Lastname).Trim()))
                    .ForMember(f => f.DateLastLogin, otp =>
                         otp.ResolveUsing(mr => DateTime.UtcNow))
                    .ForMember(f => f.PictureUrl, otp =>
                         otp.ResolveUsing(mr => string.Empty));


            // Links a user to a company. Mapping a Company onto a User sets CompanyCode and
            // attaches the company object itself as CompanyCodeNavigation. The first user map can
            // then read the company settings from that same user without a database load. Members
            // the two types share by name are also copied by matching.
            CreateMap<Company, User>()
                    .ForMember(m => m.CompanyCode, otp =>
                         otp.ResolveUsing(mr => mr.CompanyCode))
                    .ForMember(f => f.CompanyCodeNavigation, otp => otp.ResolveUsing(mr => mr));


            // Copies a client secret into the open API view model purely by matching member names.
            // A member renamed on either side stops being copied and is left at its default,
            // unless AutoMapper configuration validation is run to report it.
            CreateMap<IdentityServer.Client.Models.ClientSecretModel, Core.Domain.ViewModels.OpenApi.CompanyOpenApiClientSecretModel>();

            // These maps have no member rules and copy by matching names only. This line covers
            // the trader registration; the lines below cover a company view model from a Company
            // and a cost model from a MasterType.
            CreateMap<TraderRegistration, TraderRegistrationViewModel>();
            // Unlike most maps in this profile, this one runs from a view model to the stored
            // Product. It is what creates or updates a Product entity from view model values.
            CreateMap<valdaRia.Domain.Core.ViewModels.ProductViewModel, Product>();
            CreateMap<Company, valdaRia.Domain.Core.ViewModels.CompanyViewModel>();
            CreateMap<valdaRia.Domain.Core.Models.MasterType, valdaRia.Core.Domain.Models.CoinServiceCostModel>();
            //AddressModel
            CreateMap<District, Domain.ViewModels.Addresses.AddressDropDownModel>()
                    .ForMember(m => m.Code, otp =>
                      otp.ResolveUsing(mr => mr.DistrictCode))
                    .ForMember(m => m.Name, otp =>
                         otp.ResolveUsing(mr => mr.DistrictName))
                    .ForMember(m => m.NameEn, otp =>
                         otp.ResolveUsing(mr => mr.DistrictNameEn));

            // Sub-districts are flattened into the same dropdown model of Code, Name and NameEn,
            // as districts above and provinces and post codes below are. Every address level comes
            // out in one shape, and only the source member names differ between the maps.
            CreateMap<SubDistrict, Domain.ViewModels.Addresses.AddressDropDownModel>()
                    .ForMember(m => m.Code, otp =>
                      otp.ResolveUsing(mr => mr.SubDistrictCode))
                    .ForMember(m => m.Name, otp =>
                         otp.ResolveUsing(mr => mr.SubDistrictName))
                    .ForMember(m => m.NameEn, otp =>
                         otp.ResolveUsing(mr => mr.SubDistrictNameEn));

            // Provinces map their ProvinceCode, ProvinceName and ProvinceNameEn onto the shared
            // Code, Name and NameEn.
            CreateMap<Province, Domain.ViewModels.Addresses.AddressDropDownModel>()
                    .ForMember(m => m.Code, otp =>
                      otp.ResolveUsing(mr => mr.ProvinceCode))
                    .ForMember(m => m.Name, otp =>
                         otp.ResolveUsing(mr => mr.ProvinceName))
                    .ForMember(m => m.NameEn, otp =>
                         otp.ResolveUsing(mr => mr.ProvinceNameEn));

            // Post codes set only Code by rule. Name and NameEn are filled only if Post has
            // members with those exact names; otherwise they stay at their defaults.
            CreateMap<Post, Domain.ViewModels.Addresses.AddressDropDownModel>()
                    .ForMember(m => m.Code, otp =>
                      otp.ResolveUsing(mr => mr.PostCode));

            // Converts a document line (Detail) into a job task item. Code and Name become
            // ProductCode and ProductName. UnitName is read one level down, from the line item's
            // BilledQuantityUnit, so that nested object has to be set on the source before
            // mapping. Sequence and JobTaskDetailItemId are not listed and come only from name
            // matching.
            CreateMap<Detail, valdaRia.Domain.Core.Models.JobTaskDetailItem>()
                .ForMember(m => m.ProductCode, otp =>
                  otp.ResolveUsing(mr => mr.Code))
                .ForMember(m => m.ProductName, otp =>
                     otp.ResolveUsing(mr => mr.Name))
                .ForMember(m => m.Description, otp =>
                     otp.ResolveUsing(mr => mr.Description))
                .ForMember(m => m.UnitName, otp =>
                     otp.ResolveUsing(mr => mr.IncludedSupplyChainTradeLineItem.BilledQuantityUnit))
                .ForMember(m => m.UnitPrice, otp =>
                     otp.ResolveUsing(mr => mr.UnitPrice))
                .ForMember(m => m.Quantity, otp =>
                     otp.ResolveUsing(mr => mr.Quantity))
                .ForMember(m => m.Discount, otp =>
                     otp.ResolveUsing(mr => mr.Discount))
                .ForMember(m => m.VatRate, otp =>
                     otp.ResolveUsing(mr => mr.Vat))
                .ForMember(m => m.VatAmount, otp =>
                     otp.ResolveUsing(mr => mr.Vat))
                .ForMember(m => m.Total, otp =>
                     otp.ResolveUsing(mr => mr.Total));


            // Every listed member has the same name on both sides, so this explicit list gives the
            // same result as name matching. A member later renamed on either side needs its own
            // rule here to keep being copied.
            CreateMap<valdaRia.Domain.Core.Models.JobTaskDetailItem, valdaRia.Domain.Core.Models.JobTaskDetailItemDto>()
                  .ForMember(m => m.JobTaskDetailItemId, otp =>
                       otp.ResolveUsing(mr => mr.JobTaskDetailItemId))
                  .ForMember(m => m.Sequence, otp =>
                       otp.ResolveUsing(mr => mr.Sequence))
                  .ForMember(m => m.ProductCode, otp =>
                       otp.ResolveUsing(mr => mr.ProductCode))
                  .ForMember(m => m.ProductName, otp =>
                       otp.ResolveUsing(mr => mr.ProductName))
                  .ForMember(m => m.Description, otp =>
                       otp.ResolveUsing(mr => mr.Description))
                  .ForMember(m => m.Quantity, otp =>
                       otp.ResolveUsing(mr => mr.Quantity))
                  .ForMember(m => m.UnitName, otp =>
                       otp.ResolveUsing(mr => mr.UnitName))
                  .ForMember(m => m.UnitPrice, otp =>
                       otp.ResolveUsing(mr => mr.UnitPrice))
                  .ForMember(m => m.Discount, otp =>
                       otp.ResolveUsing(mr => mr.Discount))
                  .ForMember(m => m.VatRate, otp =>
                       otp.ResolveUsing(mr => mr.VatRate))
                  .ForMember(m => m.VatAmount, otp =>
                       otp.ResolveUsing(mr => mr.VatAmount))
                  .ForMember(m => m.Total, otp =>
                       otp.ResolveUsing(mr => mr.Total));

            // Copies document header fields to the DTO with unchanged names. Members not listed
            // are copied only when both types have them under the same name.
            CreateMap<valdaRia.Domain.Core.Models.JobTaskDetail, valdaRia.Domain.Core.Models.JobTaskDetailDto>()
                  .ForMember(m => m.ETaxNo, otp =>
                       otp.ResolveUsing(mr => mr.ETaxNo))
                  .ForMember(m => m.DocumentNo, otp =>
                       otp.ResolveUsing(mr => mr.DocumentNo))
                  .ForMember(m => m.CompanyCode, otp =>
                       otp.ResolveUsing(mr => mr.CompanyCode))
                  .ForMember(m => m.BuyerTaxNo, otp =>
                       otp.ResolveUsing(mr => mr.BuyerTaxNo))
                  .ForMember(m => m.DateCreated, otp =>
                       otp.ResolveUsing(mr => mr.DateCreated))
                  .ForMember(m => m.DocumentType, otp =>
                       otp.ResolveUsing(mr => mr.DocumentType))
                  .ForMember(m => m.Price, otp =>
                       otp.ResolveUsing(mr => mr.Price))
                  .ForMember(m => m.Discount, otp =>
                       otp.ResolveUsing(mr => mr.Discount))
                  .ForMember(m => m.DiscountName, otp =>
                       otp.ResolveUsing(mr => mr.DiscountName))
                  .ForMember(m => m.IsVatIncluded, otp =>
                       otp.ResolveUsing(mr => mr.IsVatIncluded));


            // Takes the buyer part of a history view row and writes it into a customer record,
            // mostly by dropping the Buyer prefix. BuyerAddress becomes Address1, and
            // BuyerBranchCode becomes BuyerNo rather than a branch field. Seller and document
            // fields of the row have no rule here.
            CreateMap<valdaRia.Domain.Core.Models.VwJobTaskDetailHistory, valdaRia.Domain.Core.Models.CustomerDetail>()
                  .ForMember(m => m.BuyerNo, otp =>
                       otp.ResolveUsing(mr => mr.BuyerBranchCode))
                  .ForMember(m => m.BuyerTaxNo, otp =>
                       otp.ResolveUsing(mr => mr.BuyerTaxNo))
                  .ForMember(m => m.BuyerName, otp =>
                       otp.ResolveUsing(mr => mr.BuyerName))
                  .ForMember(m => m.BuildingNumber, otp =>
                       otp.ResolveUsing(mr => mr.BuyerBuildingNumber))
                  .ForMember(m => m.Address1, otp =>
                       otp.ResolveUsing(mr => mr.BuyerAddress))
                  .ForMember(m => m.SubDistrictCode, otp =>
                       otp.ResolveUsing(mr => mr.BuyerSubDistrictCode))
                  .ForMember(m => m.DistrictCode, otp =>
                       otp.ResolveUsing(mr => mr.BuyerDistrictCode))
                  .ForMember(m => m.SubDistrictCode, otp =>
                       otp.ResolveUsing(mr => mr.BuyerSubDistrictCode))
                  .ForMember(m => m.ProvinceCode, otp =>
                       otp.ResolveUsing(mr => mr.BuyerProvinceCode))
                  .ForMember(m => m.CountryCode, otp =>
                       otp.ResolveUsing(mr => mr.BuyerCountryCode))
                  .ForMember(m => m.PostCode, otp =>
                       otp.ResolveUsing(mr => mr.BuyerPostCode))
                  .ForMember(m => m.TaxIdSchemeId, otp =>
                       otp.ResolveUsing(mr => mr.BuyerTaxIdSchemeId));

            // Every member keeps its name, so the view model shows the history view row as it
            // stands. That includes ConversationId, both email addresses, the SMS number, the
            // reference document and the template token.
            CreateMap<valdaRia.Domain.Core.Models.VwJobTaskDetailHistory, Core.Application.ViewModels.JobTasks.JobTaskDetailViewModel>()
                 .ForMember(m => m.ConversationId, otp =>
                      otp.ResolveUsing(mr => mr.ConversationId))
                 .ForMember(m => m.ETaxNo, otp =>
                      otp.ResolveUsing(mr => mr.ETaxNo))
                 .ForMember(m => m.DocumentNo, otp =>
                      otp.ResolveUsing(mr => mr.DocumentNo))
                 .ForMember(m => m.DocumentType, otp =>
                      otp.ResolveUsing(mr => mr.DocumentType))
                 .ForMember(m => m.BuyerTaxNo, otp =>
                      otp.ResolveUsing(mr => mr.BuyerTaxNo))
                 .ForMember(m => m.BuyerName, otp =>
                      otp.ResolveUsing(mr => mr.BuyerName))
                 .ForMember(m => m.SellerTaxNo, otp =>
                      otp.ResolveUsing(mr => mr.SellerTaxNo))
                 .ForMember(m => m.EmailAddress1, otp =>
                      otp.ResolveUsing(mr => mr.EmailAddress1))
                 .ForMember(m => m.EmailAddress2, otp =>
                      otp.ResolveUsing(mr => mr.EmailAddress2))
                 .ForMember(m => m.SmstelNo, otp =>
                      otp.ResolveUsing(mr => mr.SmstelNo))
                 .ForMember(m => m.RefDocumentNo, otp =>
                      otp.ResolveUsing(mr => mr.RefDocumentNo))
                 .ForMember(m => m.TemplateToken, otp =>
                      otp.ResolveUsing(mr => mr.TemplateToken))
                 .ForMember(m => m.DateCreated, otp =>
                      otp.ResolveUsing(mr => mr.DateCreated))
                 .ForMember(m => m.Price, otp =>
                      otp.ResolveUsing(mr => mr.Price))
                 .ForMember(m => m.DiscountName, otp =>
                      otp.ResolveUsing(mr => mr.DiscountName))
                 .ForMember(m => m.Discount, otp =>
                      otp.ResolveUsing(mr => mr.Discount))
                 .ForMember(m => m.Vat, otp =>
                      otp.ResolveUsing(mr => mr.Vat))
                 .ForMember(m => m.IsVatIncluded, otp =>
                      otp.ResolveUsing(mr => mr.IsVatIncluded))
                 .ForMember(m => m.Total, otp =>
                      otp.ResolveUsing(mr => mr.Total))
                 .ForMember(m => m.Remark, otp =>
                      otp.ResolveUsing(mr => mr.Remark));
            // Maps a stored company profile to the screen model, mapping BranchNo to BranchCode
            // and Address1 to Address. The logo, certificate request date and custom template flag
            // are set together with the address and contact fields.
            CreateMap<valdaRia.Domain.Core.Models.CompanyProfile, CompanyProfileViewModel>()
             .ForMember(m => m.CompanyProfileId, otp =>
                  otp.ResolveUsing(mr => mr.CompanyProfileId))
             .ForMember(m => m.CompanyCode, otp =>
                  otp.ResolveUsing(mr => mr.CompanyCode))
             .ForMember(m => m.CompanyName, otp =>
                  otp.ResolveUsing(mr => mr.CompanyName))
             .ForMember(m => m.CompanyNameEn, otp =>
                  otp.ResolveUsing(mr => mr.CompanyNameEn))
             .ForMember(m => m.TaxId, otp =>
                  otp.ResolveUsing(mr => mr.TaxId))
             .ForMember(m => m.BranchCode, otp =>
                  otp.ResolveUsing(mr => mr.BranchNo))
             .ForMember(m => m.BuildingNumber, otp =>
                  otp.ResolveUsing(mr => mr.BuildingNumber))
             .ForMember(m => m.Address, otp =>
                  otp.ResolveUsing(mr => mr.Address1))
             .ForMember(m => m.Address2, otp =>
                  otp.ResolveUsing(mr => mr.Address2))
             .ForMember(m => m.AddressEn, otp =>
                  otp.ResolveUsing(mr => mr.Address1En))
             .ForMember(m => m.Address2En, otp =>
                  otp.ResolveUsing(mr => mr.Address2En))
             .ForMember(m => m.ProvinceCode, otp =>
                  otp.ResolveUsing(mr => mr.ProvinceCode))
             .ForMember(m => m.DistrictCode, otp =>
                  otp.ResolveUsing(mr => mr.DistrictCode))
             .ForMember(m => m.SubDistrictCode, otp =>
                  otp.ResolveUsing(mr => mr.SubDistrictCode))
             .ForMember(m => m.PostCode, otp =>
                  otp.ResolveUsing(mr => mr.PostCode))
             .ForMember(m => m.PhoneNumber, otp =>
                  otp.ResolveUsing(mr => mr.PhoneNumber))
             .ForMember(m => m.FaxNumber, otp =>
                  otp.ResolveUsing(mr => mr.FaxNumber))
             .ForMember(m => m.TenantId, otp =>
                  otp.ResolveUsing(mr => mr.TenantId))
             .ForMember(m => m.ThemeColor, otp =>
                  otp.ResolveUsing(mr => mr.ThemeColor))
             .ForMember(m => m.IsRequestCertificateProcess, otp =>
                  otp.ResolveUsing(mr => mr.IsCerRequest))
             .ForMember(m => m.CountryCode, otp =>
                  otp.ResolveUsing(mr => mr.CountryCode))
             .ForMember(m => m.LogoFileName, otp =>
                  otp.ResolveUsing(mr => mr.LogoFileName))
             .ForMember(m => m.DateCerRequest, otp =>
                  otp.ResolveUsing(mr => mr.DateCerRequest))
             .ForMember(m => m.IsUseCustomTemplate, otp =>
                  otp.ResolveUsing(mr => mr.IsUseCustomTemplate));

            // Written by hand rather than with ReverseMap, so the renamed pairs must be kept in
            // step with the map above. These are BranchCode to BranchNo, Address to Address1,
            // AddressEn to Address1En and IsRequestCertificateProcess to IsCerRequest.
            // BuildingNumber, Address2, Address2En and CountryCode have identical names on both
            // types, so they are copied by name matching without a rule.
            CreateMap<CompanyProfileViewModel, valdaRia.Domain.Core.Models.CompanyProfile>()
             .ForMember(dest => dest.CompanyProfileId, otp =>
                  otp.ResolveUsing(mr => mr.CompanyProfileId))
             .ForMember(dest => dest.CompanyCode, otp =>
                  otp.ResolveUsing(mr => mr.CompanyCode))
             .ForMember(dest => dest.CompanyName, otp =>
                  otp.ResolveUsing(mr => mr.CompanyName))
             .ForMember(dest => dest.CompanyNameEn, otp =>
                  otp.ResolveUsing(mr => mr.CompanyNameEn))
             .ForMember(dest => dest.TaxId, otp =>
                  otp.ResolveUsing(mr => mr.TaxId))
             .ForMember(dest => dest.BranchNo, otp =>
                  otp.ResolveUsing(mr => mr.BranchCode))
             .ForMember(dest => dest.Address1, otp =>
                  otp.ResolveUsing(mr => mr.Address))
             .ForMember(dest => dest.Address1En, otp =>
                  otp.ResolveUsing(mr => mr.AddressEn))
             .ForMember(dest => dest.ProvinceCode, otp =>
                  otp.ResolveUsing(mr => mr.ProvinceCode))
             .ForMember(dest => dest.DistrictCode, otp =>
                  otp.ResolveUsing(mr => mr.DistrictCode))
             .ForMember(dest => dest.SubDistrictCode, otp =>
                  otp.ResolveUsing(mr => mr.SubDistrictCode))
             .ForMember(dest => dest.PostCode, otp =>
                  otp.ResolveUsing(mr => mr.PostCode))
             .ForMember(dest => dest.PhoneNumber, otp =>
                  otp.ResolveUsing(mr => mr.PhoneNumber))
             .ForMember(dest => dest.FaxNumber, otp =>
                  otp.ResolveUsing(mr => mr.FaxNumber))
             .ForMember(dest => dest.ThemeColor, otp =>
                  otp.ResolveUsing(mr => mr.ThemeColor))
             .ForMember(dest => dest.TenantId, otp =>
                  otp.ResolveUsing(mr => mr.TenantId))
             .ForMember(dest => dest.LogoFileName, otp =>
                  otp.ResolveUsing(mr => mr.LogoFileName))
             .ForMember(dest => dest.IsCerRequest, otp =>
                  otp.ResolveUsing(mr => mr.IsRequestCertificateProcess))
             .ForMember(dest => dest.DateCerRequest, otp =>
                  otp.ResolveUsing(mr => mr.DateCerRequest))
             .ForMember(dest => dest.IsUseCustomTemplate, otp =>
                  otp.ResolveUsing(mr => mr.IsUseCustomTemplate));


            // DateCreated comes from CreatedDate, and a new User and Event object is built for
            // each entry. CreatedByUserType and EventId are cast to UserHistoryType and
            // EventHistoryType. A stored number with no matching enum member still converts, and
            // the enum then simply holds that number.
            CreateMap<valdaRia.Domain.Core.Models.JobTaskDetailHistory, Core.Domain.ViewModels.JobTaskDetailHistory.JobTaskDetailHistoryDto>()
                .ForMember(dest => dest.DateCreated, otp =>
                   otp.ResolveUsing(mr => mr.CreatedDate))
                .ForMember(dest => dest.User, otp =>
                   otp.ResolveUsing(mr => new Core.Domain.ViewModels.JobTaskDetailHistory.UserHistoryDto()
                   {
                       UserId = mr.CreatedUserId,
                       FullName = mr.CreatedFullName,
                       Url = mr.CreatedPictureUrl,
                       Type = (Core.Domain.Models.Enums.UserHistoryType)mr.CreatedByUserType
                   }))
                .ForMember(dest => dest.Event, otp =>
                       otp.ResolveUsing(mr => new Core.Domain.ViewModels.JobTaskDetailHistory.EventHistoryDto()
                       {
                           Id = (Core.Domain.Models.Enums.EventHistoryType)mr.EventId,
                           Metadata = new Core.Domain.ViewModels.JobTaskDetailHistory.MetadataHistoryDto()
                           {
                               MainDocumentNo = mr.MainDocumentNo,
                               MainTemplateToken = mr.MainTemplateToken,
                               StatusId = mr.StatusId
                           }
                       }))
                // The stored metadata JSON and the event description fill in the rest of the
                // event metadata (email, phone, document type and reference, error text).
                .AfterMap((mr, dest) =>
                {
                    // AfterMap runs after the member rules, so dest.Event.Metadata already holds
                    // the object built above. PopulateObject writes the JSON's properties into
                    // that object, and a JSON property for MainDocumentNo, MainTemplateToken or
                    // StatusId replaces the value taken from the row. Null or empty MetaData skips
                    // parsing and keeps only those three fields.
                    if (!string.IsNullOrEmpty(mr.MetaData)) JsonConvert.PopulateObject(mr.MetaData, dest.Event.Metadata);
                    // Description is taken from the row only when the JSON left it null. For
                    // example, JSON that contains a Description keeps that text, while an entry
                    // with empty MetaData gets mr.Description.
                    dest.Event.Metadata.Description ??= mr.Description;
                });

            // Only UserId and Type are set by rule here. The stored CreatedFullName and
            // CreatedPictureUrl are not read, unlike the inline user built in the map above, so
            // FullName and Url are filled only if name matching finds them.
            CreateMap<valdaRia.Domain.Core.Models.JobTaskDetailHistory, Core.Domain.ViewModels.JobTaskDetailHistory.UserHistoryDto>()
                .ForMember(dest => dest.UserId, otp =>
                   otp.ResolveUsing(mr => mr.CreatedUserId))
                .ForMember(dest => dest.Type, otp =>
                   otp.ResolveUsing(mr => mr.CreatedByUserType));

            // No AfterMap runs here, unlike the Event built in the full history map. The metadata
            // therefore carries only the main document number, template token and status, with
            // nothing from the stored MetaData JSON or Description.
            CreateMap<valdaRia.Domain.Core.Models.JobTaskDetailHistory, Core.Domain.ViewModels.JobTaskDetailHistory.EventHistoryDto>()
              .ForMember(dest => dest.Id, otp =>
                   otp.ResolveUsing(mr => mr.EventId))
              .ForMember(dest => dest.Metadata, otp =>
                   otp.ResolveUsing(mr => new Core.Domain.ViewModels.JobTaskDetailHistory.MetadataHistoryDto()
                   {
                       MainDocumentNo = mr.MainDocumentNo,
                       MainTemplateToken = mr.MainTemplateToken,
                       StatusId = mr.StatusId
                   }));

            // This is the reverse direction for recording a new history entry. The request's user
            // type is stored in CreatedByUserType, and the EventHistoryType event id is stored as
            // its number.
            CreateMap<Core.Domain.ViewModels.JobTaskDetailHistory.JobTaskDetailHistoryRequestDto, valdaRia.Domain.Core.Models.JobTaskDetailHistory>()
                .ForMember(dest => dest.CreatedByUserType, otp =>
                   otp.ResolveUsing(mr => mr.CreatedUserType))
                .ForMember(dest => dest.EventId, otp =>
                   otp.ResolveUsing(mr => mr.EventId));


            // Turns a user record into a history author. DisplayName becomes FullName and
            // PictureUrl becomes Url. Type is always UserHistoryType.User, whatever the record
            // holds.
            CreateMap<valdaRia.Domain.Core.Models.User, Core.Domain.ViewModels.JobTaskDetailHistory.UserHistoryDto>()
                .ForMember(f => f.UserId, otp => otp.ResolveUsing(mr => mr.UserId))
                .ForMember(f => f.FullName, otp => otp.ResolveUsing(mr => mr.DisplayName))
                .ForMember(f => f.Url, otp => otp.ResolveUsing(mr => mr.PictureUrl))
                .ForMember(f => f.Type, otp => otp.ResolveUsing(mr => Core.Domain.Models.Enums.UserHistoryType.User));

            // Copying one UserHistoryDto onto another keeps every member except Type, which is
            // forced to UserHistoryType.User. Mapping an entry whose Type held another value
            // therefore changes it.
            CreateMap<Core.Domain.ViewModels.JobTaskDetailHistory.UserHistoryDto, Core.Domain.ViewModels.JobTaskDetailHistory.UserHistoryDto>()
                .ForMember(f => f.Type, otp => otp.ResolveUsing(mr => Core.Domain.Models.Enums.UserHistoryType.User));

            // Only the display name is listed here; it is taken from the DTO's FullName. Other user
            // fields are copied by matching names only.
            CreateMap<valdaRia.Delivery.Domain.ViewModels.UserDto, valdaRia.Domain.Core.Models.User>()
                .ForMember(x => x.DisplayName,
                opt => opt.MapFrom(z => z.FullName));

            // Copies an integration scenario into its request model by matching names. Any member
            // missing or named differently on the request model is not copied.
            CreateMap<valdaRia.Domain.Core.Models.D365IntegrationScenario, valdaRia.Domain.Core.Models.D365IntegrationScenarioRequestModel>();

            // JobTaskDetails is ignored, so it is never filled from the manual DTO; the details are
            // converted on their own by the manual-detail map below.
            CreateMap<valdaRia.Domain.Core.Dtos.JobTaskManualDto, valdaRia.Domain.Core.Models.JobTask>()
                .ForMember(x => x.JobTaskDetails,
                    opt => opt.Ignore());

            CreateMap<valdaRia.Domain.Core.Dtos.JobTaskDetailManualDto, valdaRia.Domain.Core.Models.JobTaskDetail>();

            // State DTOs convert to JobTaskDetailState by matching names. AutoMapper also uses
            // this map for any JobTaskDetailStateManualDto value it meets while mapping a larger
            // object.
            CreateMap<valdaRia.Domain.Core.Dtos.JobTaskDetailStateManualDto, valdaRia.Domain.Core.Models.JobTaskDetailState>();


            // This map and the next both take RefDocumentMetadata from the request row by an
            // explicit rule. All their other members are matched by name.
            CreateMap<valdaRia.Domain.Core.Models.JobTaskRequests, valdaRia.Domain.Core.Models.JobTaskRequestResponse>().ForMember(dest => dest.RefDocumentMetadata, otp =>
                   otp.ResolveUsing(mr => mr.RefDocumentMetadata));

            CreateMap<valdaRia.Domain.Core.Models.JobTaskRequests, valdaRia.Domain.Core.Models.JobTaskRequestDto>().ForMember(dest => dest.RefDocumentMetadata, otp =>
                   otp.ResolveUsing(mr => mr.RefDocumentMetadata));

            // Renames report columns for the DTO: DocumentDate becomes DateDocument, Amount
            // becomes Price, EmployeeName becomes DisplayName and CreatedDate becomes DateCreated.
            // The seller, group, purpose and status fields keep their names.
            CreateMap<valdaRia.Core.Domain.Models.ReportJobTaskDaily, valdaRia.Domain.Core.ViewModels.ReportDto>()
                .ForMember(dest => dest.DateDocument, otp =>
                   otp.ResolveUsing(mr => mr.DocumentDate))
                .ForMember(dest => dest.DocumentNo, otp =>
                       otp.ResolveUsing(mr => mr.DocumentNo))
                .ForMember(dest => dest.DocumentType, otp =>
                       otp.ResolveUsing(mr => mr.DocumentType))
                .ForMember(dest => dest.BuyerTaxNo, otp =>
                       otp.ResolveUsing(mr => mr.BuyerTaxNo))
                .ForMember(dest => dest.BuyerName, otp =>
                       otp.ResolveUsing(mr => mr.BuyerName))
                .ForMember(dest => dest.Price, otp =>
                       otp.ResolveUsing(mr => mr.Amount))
                .ForMember(dest => dest.Vat, otp =>
                       otp.ResolveUsing(mr => mr.Vat))
                .ForMember(dest => dest.Total, otp =>
                       otp.ResolveUsing(mr => mr.Total))
                .ForMember(dest => dest.DataType, otp =>
                       otp.ResolveUsing(mr => mr.DataType))
                .ForMember(dest => dest.RefDocumentNo, otp =>
                       otp.ResolveUsing(mr => mr.RefDocumentNo))
                .ForMember(dest => dest.DisplayName, otp =>
                       otp.ResolveUsing(mr => mr.EmployeeName))
                .ForMember(dest => dest.DateCreated, otp =>
                       otp.ResolveUsing(mr => mr.CreatedDate))
              .ForMember(dest => dest.SellerName, otp =>
                     otp.ResolveUsing(mr => mr.SellerName))
              .ForMember(dest => dest.SellerTaxNo, otp =>
                     otp.ResolveUsing(mr => mr.SellerTaxNo))
              .ForMember(dest => dest.GroupName, otp =>
                     otp.ResolveUsing(mr => mr.GroupName))
              .ForMember(dest => dest.Purpose, otp =>
                     otp.ResolveUsing(mr => mr.Purpose))
              .ForMember(dest => dest.StatusId, otp =>
                     otp.ResolveUsing(mr => mr.StatusId))
                ;

            // Detail items are copied member by member through name matching. Inside a larger
            // subscription map, AutoMapper also uses this map for each element of a
            // SubscriptionDetailItems collection it meets.
            CreateMap<valdaRia.Domain.Core.Models.SubscriptionDetailItems, valdaRia.Core.Domain.Core.Dtos.SubscriptionDetailItemsDto>();

            // SubscriptionId has an explicit rule with the same name on both sides, which gives
            // the same value that name matching would.
            CreateMap<valdaRia.Domain.Core.Models.SubscriptionDetail, valdaRia.Core.Domain.Core.Dtos.SubscriptionDetailDto>()
                .ForMember(dest => dest.SubscriptionId, opt => opt.MapFrom(src => src.SubscriptionId));

            // This builds a stored subscription from its DTO, including the detail list. The
            // company code is copied unchanged. When SubscriptionDetails is null, SmsCoin becomes 0
            // and SubscriptionDetails becomes an empty list (AutoMapper maps a null collection to an
            // empty one). CreditBalance is never filled from the DTO.
            CreateMap<valdaRia.Core.Domain.Core.Dtos.SubscriptionDto, valdaRia.Domain.Core.Models.Subscription>()
                .ForMember(dest => dest.SubscriptionId, otp =>
                     otp.ResolveUsing(mr => mr.SubscriptionId))
                .ForMember(dest => dest.CompanyCode, otp =>
                     otp.ResolveUsing(mr => mr.CompanyCode))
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
                SubscriptionDetailId = src.SubscriptionDetails.SubscriptionId,
                CoinVolumeJson = src.SubscriptionDetails.CoinVolume == null
                    ? null
                    : JsonConvert.SerializeObject(src.SubscriptionDetails.CoinVolume),
                CoinPerTrans = src.SubscriptionDetails.CoinPerTrans
            }
        }
    ));

            // This is the reverse of the DTO-to-subscription map. The detail list is reduced to
            // one DTO by MapSubscriptionDetail, so one DTO detail becomes a one-element list and a
            // one-element list becomes one DTO detail again. Coin volumes travel as JSON text in
            // CoinVolumeJson in one direction and as a list in the other.
            CreateMap<valdaRia.Domain.Core.Models.Subscription, valdaRia.Core.Domain.Core.Dtos.SubscriptionDto>()
          .ForMember(dest => dest.SubscriptionDetails, opt => opt.MapFrom(src => MapSubscriptionDetail(src)));

            // These maps copy every member by its matching name.
            CreateMap<valdaRia.Domain.Core.Models.Response, valdaRia.Domain.Core.Models.RequestLog>();
            CreateMap<valdaRia.Domain.Core.Models.Company, valdaRia.Domain.Core.ViewModels.CurrentViewModel>();
            CreateMap<valdaRia.Domain.Core.Models.ReportVat, valdaRia.Domain.Core.ViewModels.ReportVatSummary>();
        }

        /// <summary>
        /// Builds the summary from the first detail entry only; further entries are ignored. With
        /// no details, or a null collection, every detail field falls back to null, except
        /// DateCreated, which becomes default(DateTime), and CoinPerTrans, which becomes 0.
        /// </summary>
        private static SubscriptionDetailDto MapSubscriptionDetail(Subscription src)
        {
            // The null-conditional call and FirstOrDefault together give null both for a null
            // collection and for an empty one. A subscription with two details reads only the
            // first one in enumeration order.
            var detail = src.SubscriptionDetails?.FirstOrDefault();
            // SmsCoin is read from the subscription itself rather than from a detail. It matches
            // the DTO-to-subscription map, where SmsCoin comes from the DTO's detail. With SmsCoin
            // 50 on the subscription, the returned DTO shows 50 even when there are no details.
            // CoinVolumeJson is parsed back into a List of SubscriptionCoinVolumeDto, the reverse
            // of the SerializeObject call in that map.
            return new SubscriptionDetailDto
            {
                SubscriptionId = detail?.SubscriptionId,
                CoinVolume = detail?.CoinVolumeJson == null ? null : JsonConvert.DeserializeObject<List<SubscriptionCoinVolumeDto>>(detail.CoinVolumeJson),
                DateCreated = detail?.DateCreated ?? default,
                DateModified = detail?.DateModified,
                SmsCoin = src.SmsCoin,
                CoinPerTrans = detail?.CoinPerTrans ?? 0,
            };
        }
    }
}
