using System;
using AutoMapper;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Domain.Core.Models;
using Microsoft.Extensions.Configuration;

namespace valdaRia.Core.Application.AutoMapper
{
    /// <summary>
    /// This profile holds every mapping between stored records, DTOs and screen models in this
    /// layer. AutoMapper reads the maps once, when the profile is registered.
    /// </summary>
    internal class DomainToViewModelMappingProfile : Profile
    {
        /// <summary>
        /// All maps are declared in the constructor, so they exist as soon as AutoMapper registers
        /// the profile.
        /// </summary>
        public DomainToViewModelMappingProfile(IConfiguration configuration)
        {
            // Maps a stored user to the screen model. Every nullable flag becomes false, every
            // nullable day count becomes 0 and every nullable email becomes an empty string, so
            // the screen always gets a concrete value. A missing password expiry date is shown as
            // one year after the moment of mapping. For example, a user mapped at 2:00 UTC on a
            // given day with no stored expiry shows an expiry at 2:00 UTC on the same day a year
            // later. Mapping the same user twice can therefore show two different expiry times.
            CreateMap<valdaRia.Domain.Core.Models.User, UserInfoViewModel>()
                    .ForMember(m => m.CompanyName, otp =>
                      otp.ResolveUsing(mr =>
                      {
                          // CompanyName is filled only when the user has a company code and the
                          // company record is loaded with it. A user whose navigation was not
                          // loaded gets null here even if the code is set, so callers that need
                          // the name must load the company first.
                          if (mr != null && mr.CompanyCode != null && mr.CompanyCodeNavigation != null)
                          {
                              return mr.CompanyCodeNavigation.CompanyName;
                          }

                          // Null, not an empty string, is the "no company" result here. This
                          // differs from the Company map below, which gives an empty string for a
                          // missing name.
                          return null;
                      })).ForMember(m => m.DayOfEmailReDelivery, otp =>
                        otp.ResolveUsing(mr => (mr.DayOfEmailReDelivery == null) ? 0 : (int)mr.DayOfEmailReDelivery)).ForMember(m => m.DayOfKeepFile, otp =>
                        otp.ResolveUsing(mr => mr.DayOfKeepFile ?? 0)).ForMember(m => m.IsAutoSendMail, otp =>
                        otp.ResolveUsing(mr => mr.IsAutoSendMail ?? false)).ForMember(m => m.IsAutoSendSMS, otp =>
                        otp.ResolveUsing(mr => mr.IsAutoSendSMS ?? false)).ForMember(m => m.IsAutoSendRD, otp =>
                        otp.ResolveUsing(mr => mr.IsAutoSendRD ?? false)).ForMember(m => m.IsDocOne, otp =>
                        otp.ResolveUsing(mr => mr.IsDocOne ?? false)).ForMember(m => m.EmailAddress, otp =>
                        otp.ResolveUsing(mr => mr.EmailAddress ?? string.Empty)).ForMember(m => m.EmailAlert, otp =>
                        otp.ResolveUsing(mr => mr.EmailAlert ?? string.Empty)).ForMember(m => m.DayOfRecordDisplay, otp =>
                        otp.ResolveUsing(mr => mr.DayOfRecordDisplay ?? 0)).ForMember(m => m.DatePasswordExpired, otp =>
                        otp.ResolveUsing(mr => mr.DatePasswordExpired ?? DateTime.UtcNow.AddYears(1)));


            // When a company name is present it takes the place of the person's display name. A
            // company account is then shown under the company, and a personal account keeps its
            // own display name. A null activity flag is shown as inactive.
            CreateMap<valdaRia.Core.Domain.Models.CoreUserInfoModel, UserInfoViewModel>()
                    .ForMember(m => m.DisplayName, otp =>
                         otp.ResolveUsing(mr => (mr.CompanyName != null) ? mr.CompanyName : mr.DisplayName)).ForMember(m => m.EmailAddress, otp =>
                        otp.ResolveUsing(mr => mr.EmailAddress ?? string.Empty)).ForMember(m => m.DayOfEmailReDelivery, otp =>
                        otp.ResolveUsing(mr => (mr.DayOfEmailReDelivery == null) ? 0 : (int)mr.DayOfEmailReDelivery)).ForMember(m => m.IsActive, otp =>
                        otp.ResolveUsing(mr => mr.IsActive ?? false));

            // This maps company-level settings onto the same user screen model, with the same
            // defaults as the user map: false for flags, 0 for day counts and an empty string for
            // text. It can fill the company part of a user model separately from the user's own
            // fields.
            CreateMap<valdaRia.Domain.Core.Models.Company, UserInfoViewModel>().ForMember(m => m.CompanyName, otp =>
                      otp.ResolveUsing(mr => mr.CompanyName ?? string.Empty)).ForMember(m => m.CompanyCode, otp =>
                      otp.ResolveUsing(mr => mr.CompanyCode ?? string.Empty)).ForMember(m => m.DayOfKeepFile, otp =>
                      otp.ResolveUsing(mr => mr.DayOfKeepFile ?? 0)).ForMember(m => m.IsAutoSendMail, otp =>
                      otp.ResolveUsing(mr => mr.IsAutoSendMail ?? false)).ForMember(m => m.IsAutoSendSMS, otp =>
                      otp.ResolveUsing(mr => mr.IsAutoSendSMS ?? false)).ForMember(m => m.IsAutoSendRD, otp =>
                      otp.ResolveUsing(mr => mr.IsAutoSendRD ?? false)).ForMember(m => m.IsDocOne, otp =>
                      otp.ResolveUsing(mr => mr.IsDocOne ?? false)).ForMember(m => m.DayOfRecordDisplay, otp =>
                      otp.ResolveUsing(mr => mr.DayOfRecordDisplay ?? 0)).ForMember(m => m.EmailAlert, otp =>
                      otp.ResolveUsing(mr => mr.EmailAlert ?? string.Empty));

            // This builds a new stored user from a core account record. The creation time and
            // last-login time are both set to the moment of mapping, and the creator is the
            // account's own username. The picture URL starts empty. The display name is the first
            // and last name joined by a space with the ends trimmed, so "Ann" with an empty last
            // name gives "Ann" and not "Ann ". If both names are null the result is an empty
            // string, because string concatenation treats null as empty.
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


            // This links a user to a company by copying the code and setting the navigation to the
            // same company instance, not a copy. The user's CompanyName lookup in the first map
            // then works without another load.
            CreateMap<Company, User>()
                    .ForMember(m => m.CompanyCode, otp =>
                         otp.ResolveUsing(mr => mr.CompanyCode))
                    .ForMember(f => f.CompanyCodeNavigation, otp => otp.ResolveUsing(mr => mr));


            CreateMap<IdentityServer.Client.Models.ClientSecretModel, Core.Domain.ViewModels.OpenApi.CompanyOpenApiClientSecretModel>();

            CreateMap<TraderRegistration, TraderRegistrationViewModel>();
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

            CreateMap<SubDistrict, Domain.ViewModels.Addresses.AddressDropDownModel>()
                    .ForMember(m => m.Code, otp =>
                      otp.ResolveUsing(mr => mr.SubDistrictCode))
                    .ForMember(m => m.Name, otp =>
                         otp.ResolveUsing(mr => mr.SubDistrictName))
                    .ForMember(m => m.NameEn, otp =>
                         otp.ResolveUsing(mr => mr.SubDistrictNameEn));

            CreateMap<Province, Domain.ViewModels.Addresses.AddressDropDownModel>()
                    .ForMember(m => m.Code, otp =>
                      otp.ResolveUsing(mr => mr.ProvinceCode))
                    .ForMember(m => m.Name, otp =>
                         otp.ResolveUsing(mr => mr.ProvinceName))
                    .ForMember(m => m.NameEn, otp =>
                         otp.ResolveUsing(mr => mr.ProvinceNameEn));

            CreateMap<Post, Domain.ViewModels.Addresses.AddressDropDownModel>()
                    .ForMember(m => m.Code, otp =>
                      otp.ResolveUsing(mr => mr.PostCode))
                    .ForMember(m => m.Name, otp =>
                         otp.ResolveUsing(mr => mr.PostName))
                    .ForMember(m => m.NameEn, otp =>
                         otp.ResolveUsing(mr => mr.PostNameEn));

            // This turns an incoming document line into a stored line item. Code and Name become
            // ProductCode and ProductName, and the line's Vat value is used for the rate.
            CreateMap<Detail, valdaRia.Domain.Core.Models.JobTaskDetailItem>()
                .ForMember(m => m.ProductCode, otp =>
                  otp.ResolveUsing(mr => mr.Code))
                .ForMember(m => m.ProductName, otp =>
                     otp.ResolveUsing(mr => mr.Name))
                .ForMember(m => m.Description, otp =>
                     otp.ResolveUsing(mr => mr.Description))
                .ForMember(m => m.UnitName, otp =>
                     otp.ResolveUsing(mr => mr.UnitPrice))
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


            // This is a field-by-field copy of a stored line item into its DTO. The sequence is
            // kept, so the order of items can be rebuilt from it.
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

            // This is the header of a stored document task, including whether the price already
            // contains VAT.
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


            // This takes the buyer block out of a history view row. The buyer branch code becomes
            // BuyerNo, and the buyer address becomes Address1.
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

            // This flattens a history view row for the task detail screen, including both email
            // addresses, the SMS number and the template token.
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
            // and Address1 to Address.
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
                  otp.ResolveUsing(mr => mr.CountryCode));

            // This map also sets the logo, certificate request date, custom template flag and send
            // settings, together with the address and contact fields.
            CreateMap<valdaRia.Domain.Core.Models.CompanyProfile, CompanyProfileViewModel>()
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
              .ForMember(dest => dest.BranchCode, otp =>
                   otp.ResolveUsing(mr => mr.BranchNo))
              .ForMember(dest => dest.Address, otp =>
                   otp.ResolveUsing(mr => mr.Address1))
              .ForMember(dest => dest.AddressEn, otp =>
                   otp.ResolveUsing(mr => mr.Address1En))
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
              .ForMember(dest => dest.IsRequestCertificateProcess, otp =>
                   otp.ResolveUsing(mr => mr.IsCerRequest))
              .ForMember(dest => dest.DateCerRequest, otp =>
                   otp.ResolveUsing(mr => mr.DateCerRequest))
              .ForMember(dest => dest.IsUseCustomTemplate, otp =>
                   otp.ResolveUsing(mr => mr.IsUseCustomTemplate))
              .ForMember(dest => dest.SendRdType, otp =>
                   otp.ResolveUsing(mr => mr.SendRdType ?? valdaRia.Core.Domain.Models.Enums.AutoSendRdType.SendForAllReceipt))
              .ForMember(dest => dest.SendRdCustomDay, otp =>
                   otp.ResolveUsing(mr => mr.SendRdCustomDay ?? 0));

            // This maps the profile screen model back to the stored profile. The screen names
            // BranchCode, Address, AddressEn and IsRequestCertificateProcess are mapped to
            // BranchNo, Address1, Address1En and IsCerRequest. The send type and send custom day
            // are not listed here, so they are written back only if their names and types match on
            // both sides.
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


            // This builds the nested history shape from one flat history row. The user block comes
            // from the Created* columns and the event block comes from EventId, with the document
            // number, template token and status placed under the event metadata. CreatedByUserType
            // and EventId are cast straight to their enums. A stored number with no matching enum
            // member passes through as an unnamed enum value and raises no error.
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
                       }));

            // Only the id and type are set explicitly here. The name and picture are filled only
            // where the property names already match.
            CreateMap<valdaRia.Domain.Core.Models.JobTaskDetailHistory, Core.Domain.ViewModels.JobTaskDetailHistory.UserHistoryDto>()
                .ForMember(dest => dest.UserId, otp =>
                   otp.ResolveUsing(mr => mr.CreatedUserId))
                .ForMember(dest => dest.Type, otp =>
                   otp.ResolveUsing(mr => mr.CreatedByUserType));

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
            // type is stored in CreatedByUserType, and the event id is cast to EventHistoryType
            // before it is assigned.
            CreateMap<Core.Domain.ViewModels.JobTaskDetailHistory.JobTaskDetailHistoryRequestDto, valdaRia.Domain.Core.Models.JobTaskDetailHistory>()
                .ForMember(dest => dest.CreatedByUserType, otp =>
                   otp.ResolveUsing(mr => mr.CreatedUserType))
                .ForMember(dest => dest.EventId, otp =>
                   otp.ResolveUsing(mr => (Core.Domain.Models.Enums.EventHistoryType)mr.EventId));


            // A user taken from the user table is always tagged as the User history type, whatever
            // kind of account it is.
            CreateMap<valdaRia.Domain.Core.Models.User, Core.Domain.ViewModels.JobTaskDetailHistory.UserHistoryDto>()
                .ForMember(f => f.UserId, otp => otp.ResolveUsing(mr => mr.UserId))
                .ForMember(f => f.FullName, otp => otp.ResolveUsing(mr => mr.DisplayName))
                .ForMember(f => f.Url, otp => otp.ResolveUsing(mr => mr.PictureUrl))
                .ForMember(f => f.Type, otp => otp.ResolveUsing(mr => Core.Domain.Models.Enums.UserHistoryType.User));

            // Copying a history user onto the same type forces Type back to User. The incoming
            // type is discarded, so this map cannot carry any other user type.
            CreateMap<Core.Domain.ViewModels.JobTaskDetailHistory.UserHistoryDto, Core.Domain.ViewModels.JobTaskDetailHistory.UserHistoryDto>()
                .ForMember(f => f.Type, otp => otp.ResolveUsing(mr => Core.Domain.Models.Enums.UserHistoryType.User));

            // Only the display name is listed here. Other user fields are copied by matching names
            // only.
            CreateMap<valdaRia.Delivery.Domain.ViewModels.UserDto, valdaRia.Domain.Core.Models.User>()
               .ForMember(f => f.DisplayName, otp => otp.ResolveUsing(mr => mr.DisplayName));

            CreateMap<valdaRia.Domain.Core.Models.D365IntegrationScenario, valdaRia.Domain.Core.Models.D365IntegrationScenarioRequestModel>();

            // The detail collection is handed over as given, so each item is converted by the
            // manual-detail map below. A null collection stays null.
            CreateMap<valdaRia.Domain.Core.Dtos.JobTaskManualDto, valdaRia.Domain.Core.Models.JobTask>()
                .ForMember(dest => dest.JobTaskDetails, otp =>
                   otp.ResolveUsing(mr => mr.JobTaskDetails));

            CreateMap<valdaRia.Domain.Core.Dtos.JobTaskDetailManualDto, valdaRia.Domain.Core.Models.JobTaskDetail>();

            CreateMap<valdaRia.Domain.Core.Dtos.JobTaskDetailStateManualDto, valdaRia.Domain.Core.Models.JobTaskDetailState>();


            // The reference document metadata is copied as the same value the request holds.
            CreateMap<valdaRia.Domain.Core.Models.JobTaskRequests, valdaRia.Domain.Core.Models.JobTaskRequestResponse>().ForMember(dest => dest.RefDocumentMetadata, otp =>
                   otp.ResolveUsing(mr => mr.RefDocumentMetadata));

            CreateMap<valdaRia.Domain.Core.Models.JobTaskRequests, valdaRia.Domain.Core.Models.JobTaskRequestDto>().ForMember(dest => dest.RefDocumentMetadata, otp =>
                   otp.ResolveUsing(mr => mr.RefDocumentMetadata));

            // This converts a daily report row into the report DTO. Amount becomes Price,
            // DocumentDate becomes DateDocument, EmployeeName becomes DisplayName and CreatedDate
            // becomes DateCreated. The other fields keep their names.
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

            CreateMap<valdaRia.Domain.Core.Models.SubscriptionDetailItems, valdaRia.Core.Domain.Core.Dtos.SubscriptionDetailItemsDto>();

            // The coin volumes of a subscription detail are exposed under the single property
            // CoinVolume.
            CreateMap<valdaRia.Domain.Core.Models.SubscriptionDetail, valdaRia.Core.Domain.Core.Dtos.SubscriptionDetailDto>()
                .ForMember(dest => dest.SubscriptionId, otp =>
                        otp.ResolveUsing(mr => mr.SubscriptionId))
                .ForMember(dest => dest.CoinVolume, otp =>
                        otp.ResolveUsing(mr => mr.SubscriptionCoinVolumes));

            // This builds a stored subscription from its DTO, including the detail list. The sms
            // coin count and the company code are copied unchanged.
            CreateMap<valdaRia.Core.Domain.Core.Dtos.SubscriptionDto, valdaRia.Domain.Core.Models.Subscription>()
                .ForMember(dest => dest.SubscriptionId, otp =>
                     otp.ResolveUsing(mr => mr.SubscriptionId))
                .ForMember(dest => dest.CompanyCode, otp =>
                     otp.ResolveUsing(mr => mr.CompanyCode))
                .ForMember(dest => dest.SmsCoin, otp =>
                       otp.ResolveUsing(mr => mr.SmsCoin))
                .ForMember(dest => dest.SubscriptionDetails, otp =>
                       otp.ResolveUsing(mr => mr.SubscriptionDetails));

            // The detail list is handed to the detail map, so each detail is converted item by
            // item.
            CreateMap<valdaRia.Domain.Core.Models.Subscription, valdaRia.Core.Domain.Core.Dtos.SubscriptionDto>()
                .ForMember(dest => dest.SubscriptionDetails, otp =>
                     otp.ResolveUsing(mr => mr.SubscriptionDetails));
        }
    }
}
