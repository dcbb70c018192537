using AutoMapper;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Domain.ViewModels.JobTaskDetailHistory;
using valdaRia.Delivery.Domain.ViewModels;
using valdaRia.Domain.Core.Dtos;
using valdaRia.Domain.Core.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CompanyProfile = valdaRia.Domain.Core.Models.CompanyProfile;
using JobTask = valdaRia.Domain.Core.Models.JobTask;
using JobTaskDetailHistory = valdaRia.Domain.Core.Models.JobTaskDetailHistory;
using Models = valdaRia.Core.Domain.Models;
using User = valdaRia.Domain.Core.Models.User;

namespace valdaRia.Core.Application.AutoMapper
{

	internal partial class DomainToViewModelMappingProfile : Profile
	{

		public DomainToViewModelMappingProfile()
		{

			CreateMap<CompanyProfile, CompanyProfileViewModel>()
				.ForMember(src => src.AutoSendRdType,
				opt => opt.MapFrom(src => src.AutoSendRdType))
				.ForMember(src => src.AutoSendRdCustomDay,
				opt => opt.MapFrom(src => src.AutoSendRdCustomDay))
				.ForMember(src => src.IsUseCustomTemplate,
				opt => opt.MapFrom(src => src.IsUseCustomTemplate))
			;
			// A null CompanyProfileId becomes 0.
			CreateMap<CompanyProfileViewModel, CompanyProfile>()
			.ForMember(src => src.CompanyProfileId,
				opt => opt.MapFrom(src => src.CompanyProfileId ?? 0))
			.ForMember(src => src.CompanyCode,
				opt => opt.MapFrom(src => src.CompanyCode))
			.ForMember(src => src.CompanyName,
				opt => opt.MapFrom(src => src.CompanyName))
			.ForMember(src => src.CompanyNameEn,
				opt => opt.MapFrom(src => src.CompanyNameEn))
			.ForMember(src => src.TaxId,
				opt => opt.MapFrom(src => src.TaxId))
			.ForMember(src => src.BranchCode,
				opt => opt.MapFrom(src => src.BranchCode))
			.ForMember(src => src.Address,
				opt => opt.MapFrom(src => src.Address))
			.ForMember(src => src.AddressEn,
				opt => opt.MapFrom(src => src.AddressEn))
			.ForMember(src => src.ProvinceCode,
				opt => opt.MapFrom(src => src.ProvinceCode))
			.ForMember(src => src.DistrictCode,
				opt => opt.MapFrom(src => src.DistrictCode))
			.ForMember(src => src.SubDistrictCode,
				opt => opt.MapFrom(src => src.SubDistrictCode))
			.ForMember(src => src.PostCode,
				opt => opt.MapFrom(src => src.PostCode))
			.ForMember(src => src.PhoneNumber,
				opt => opt.MapFrom(src => src.PhoneNumber))
			.ForMember(src => src.FaxNumber,
				opt => opt.MapFrom(src => src.FaxNumber))
			.ForMember(src => src.ThemeColor,
				opt => opt.MapFrom(src => src.ThemeColor))
			.ForMember(src => src.TenantId,
				opt => opt.MapFrom(src => src.TenantId))
			.ForMember(src => src.LogoFileName,
				opt => opt.MapFrom(src => src.LogoFileName))
			.ForMember(src => src.IsRequestCertificateProcess,
				opt => opt.MapFrom(src => src.IsRequestCertificateProcess))
			.ForMember(src => src.DateCerRequest,
				opt => opt.MapFrom(src => src.DateCerRequest))
			.ForMember(src => src.IsUseCustomTemplate,
				opt => opt.MapFrom(src => src.IsUseCustomTemplate))
			;


			#region JobTaskDetailHistory
			// UserHistory and EventHistory both take the whole history row, so they are built by
			// the JobTaskDetailHistory to UserHistoryDto and JobTaskDetailHistory to
			// EventHistoryDto maps below.
			this.CreateMap<JobTaskDetailHistory,
				JobTaskDetailHistoryDto>()
				.ForMember(src => src.HistoryDate,
					opt => opt.MapFrom(src => src.DateCreated))
				.ForMember(src => src.UserHistory,
					opt => opt.MapFrom(src => src))
				.ForMember(src => src.EventHistory,
					opt => opt.MapFrom(src => src))
				;
			// The stored int is cast straight to the enum; a number with no matching member still
			// maps and is not rejected.
			this.CreateMap<JobTaskDetailHistory,
					UserHistoryDto>()
				.ForMember(src => src.UserId,
					opt => opt.MapFrom(src => src.CreatedByUserId))
				.ForMember(src => src.UserType,
					opt => opt.MapFrom(src => (UserHistoryType)src.CreatedByUserType))
				;
			// EventId is cast to EventHistoryType the same way, so unknown event numbers pass
			// through as raw enum values.
			this.CreateMap<JobTaskDetailHistory,
					EventHistoryDto>()
				.ForMember(src => src.EventHistoryId,
					opt => opt.MapFrom(src => (EventHistoryType)src.EventId))
				.ForMember(src => src.MetadataHistory,
					opt => opt.MapFrom((src, _) =>
					{
						// With no stored metadata, a description alone still yields a metadata
						// object; if the description is also blank or whitespace, the result is
						// null.
						if (src.MetaData == null)
						{
							// Create metadata with description only
							if (!string.IsNullOrWhiteSpace(value: src.Description))
							{
								return new MetadataHistoryDto
								{
									Description = src.Description,
								};
							}
							return null;
						}
						// MetaData must be a JSON object; an array, a scalar or malformed text
						// throws here and fails the whole mapping.
						JToken o = JObject.Parse(json: src.MetaData);
						// Explicit null properties in the stored JSON are skipped, so they leave
						// the DTO's defaults in place instead of writing nulls over them.
						MetadataHistoryDto? result = o.ToObject<MetadataHistoryDto>(new JsonSerializer
						{
							NullValueHandling = NullValueHandling.Ignore,
						});
						return result ?? null;
					}))
				;
			// UserType is ignored because a User record carries no history type.
			this.CreateMap<User, UserHistoryDto>()
				.ForMember(src => src.UserId,
					opt => opt.MapFrom(src => src.UserId))
				.ForMember(src => src.UserName,
					opt => opt.MapFrom(src => src.DisplayName))
				.ForMember(src => src.UserProfileImage,
					opt => opt.MapFrom(src => src.PictureUrl))
				.ForMember(src => src.UserType,
					opt => opt.Ignore())
				;
			// This copy map leaves UserType untouched, so it comes from the history row and not
			// from the user.
			this.CreateMap<UserHistoryDto, UserHistoryDto>()
				.ForMember(src => src.UserType,
					opt => opt.Ignore())
				;
			// Enums are stored as ints, the reverse of the casts above; the two must stay in step
			// with the enum numbering.
			this.CreateMap<JobTaskDetailHistoryRequestDto, JobTaskDetailHistory>()
				.ForMember(src => src.CreatedByUserType,
					opt => opt.MapFrom(src => (int)src.UserType))
				.ForMember(src => src.EventId,
					opt => opt.MapFrom(src => (int)src.EventId))
				;
			#endregion JobTaskDetailHistory

			CreateMap<UserDto, User>()
				.ForMember(x => x.DisplayName,
				opt => opt.MapFrom(z => z.FullName));

			// JobTaskDetails is ignored, so it is never filled from the manual DTO.
			CreateMap<JobTaskManualDto, JobTask>()
				.ForMember(x => x.JobTaskDetails,
					opt => opt.Ignore());
			// The report uses the document date as DateCreated, not the row's creation time.
			CreateMap<Models.ReportJobTaskDaily, ReportDto>()
				.ForMember(src => src.DateCreated,
					opt => opt.MapFrom(src => src.DateDocument))
				.ForMember(src => src.JobTaskDetailDocumentNumber,
					opt => opt.MapFrom(src => src.DocumentNo))
				.ForMember(src => src.DocumentTypeCode,
					opt => opt.MapFrom(src => src.DocumentType))
				.ForMember(src => src.BuyerTaxIDNumber,
					opt => opt.MapFrom(src => src.BuyerTaxNo))
				.ForMember(src => src.BuyerName,
					opt => opt.MapFrom(src => src.BuyerName));
		}
	}
}
