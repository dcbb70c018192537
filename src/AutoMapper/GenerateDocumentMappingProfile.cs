/*
 * Registers the AutoMapper maps that turn a generator job into stored records: a
 * GeneratorContextModel becomes an AddTransactionByJobTaskDto, which is then mapped into a
 * JobTaskDetail and a Customer, and a JobTaskDetail is mapped into a RequestLogDetail. Timeline
 * entries are also mapped into history requests. Most values come from AfterMap hooks that read
 * context.Items, so callers must pass the Header, DocumentNo, DocumentType, ConversationId,
 * DateDocument, DateAutoSendRd, RefDocumentDate, Detail, Document, DeliveryInfo and GroupId items
 * in the mapping options. The Customer map reads the "Detail" item, so the JobTaskDetail has to be
 * mapped first and handed in.
 */
using valdaRia.Core.Domain.DTOs;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Domain.Helpers;
using valdaRia.Domain.Core.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Domain.Core.Enums;
using valdaRia.Core.Generator.Models;
using AutoMapper;
using Microsoft.Extensions.Configuration;
using System.Linq;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.ViewModels.JobTaskDetailHistory;

namespace valdaRia.Core.Application.AutoMapper
{
    public class GenerateDocumentMappingProfile : Profile
    {
        public GenerateDocumentMappingProfile(IConfiguration configuration)
        {
            // Job-level codes come from the nested JobTask, so src.JobTask must be set. The
            // per-document fields are filled afterwards from the context items.
            CreateMap<AddTransactionByJobTaskDto, JobTaskDetail>()
                .ForMember(dest => dest.EtaxNo, opt => opt.MapFrom(src => src.JobTask.EtaxNo))
                .ForMember(dest => dest.CompanyCode, opt => opt.MapFrom(src => src.JobTask.CompanyCode))
                .ForMember(dest => dest.ProductCode, opt => opt.MapFrom(src => src.JobTask.ProductCode))
                .ForMember(dest => dest.TemplateNo, opt => opt.MapFrom(src => src.JobTask.TemplateNo))
                .ForMember(dest => dest.EmailAddress1, opt => opt.MapFrom(src => src.Email))
                .ForMember(dest => dest.SmstelNo, opt => opt.MapFrom(src => src.SmsTelNo))
                .ForMember(dest => dest.CreatedBy, opt => opt.MapFrom(src => src.CreatedByUser))
                .AfterMap((src, dest, context) =>
                {
                    // A cast with as gives null when an item holds another type, so a wrong Header
                    // type silently skips the party block below.
                    Header header = context.Items["Header"] as Header;
                    string? documentNo = context.Items["DocumentNo"] as string;
                    string? documentType = context.Items["DocumentType"] as string;

                    // Without a Header, the seller and buyer fields keep whatever the member maps
                    // produced.
                    if (header is not null)
                    {
                        // Seller values are copied without fallbacks and need a non-null
                        // SellerTradeParty. The buyer text fields below turn null into "",
                        // although BuyerTradeParty itself must still be non-null.
                        dest.SellerNo = header.SellerTradeParty.Id;
                        dest.SellerTaxNo = header.SellerTradeParty.TaxId;
                        dest.SellerName = header.SellerTradeParty.Name;
                        dest.BuyerNo = header.BuyerTradeParty.Id ?? "";
                        dest.BuyerTaxNo = header.BuyerTradeParty.TaxId ?? "";
                        dest.BuyerName = header.BuyerTradeParty.Name ?? "";
                        dest.TaxIdSchemeId = header.BuyerTradeParty.TaxIdSchemeId;
                        // Allowance and tax are optional: a missing allowance gives an empty
                        // DiscountName, and a missing tax section gives IsVatIncluded false.
                        dest.DiscountName = header.SpecifiedTradeAllowance?.Reason ?? "";
                        dest.IsVatIncluded = header.ApplicableTradeTax?.IsIncludeVat ?? false;
                    }

                    // Only a present password is encrypted. A missing Delivery, DeliveryInfo or
                    // Password leaves Pdfpassword null.
                    var password = src.Delivery?.DeliveryInfo?.Password;
                    dest.Pdfpassword = password != null
                        ? EncryptionHelper.Encrypt(password)
                        : null;
                    dest.DocumentNo = documentNo;
                    dest.DocumentType = documentType;
                    // For example, BasePath "C:\out", DateFolder "F1", TemplateNo "T1" and
                    // documentType "380" give C:\out\temp\F1\XML\T1\380\ followed by the
                    // safe-file-name form of the document number and ".xml". Separators are
                    // hard-coded backslashes, and a null documentType leaves an empty segment.
                    dest.Xmlpath = $"{src.BasePath}\\temp\\{src.DateFolder}\\XML\\{src.JobTask.TemplateNo}\\{documentType}\\{StringFormatHelper.ToSafeFileName(documentNo)}.xml";

                    // Every new detail enters at JobStatus.Start.
                    dest.StatusId = (int)JobStatus.Start;
                    dest.DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now;
                    // The reference is dropped when it equals the document's own number: "INV1"
                    // and "INV1" give null, while "INV1" and "INV0" keep "INV0".
                    dest.RefDocumentNo = documentNo == src.RefDocumentNo ? null : src.RefDocumentNo;
                    dest.ConversationId = context.Items["ConversationId"] as string;
                    // The cast unboxes, so DateDocument must hold a DateTime; null or another type
                    // throws. The next two lines use as DateTime?, so a missing value becomes
                    // null.
                    dest.DateDocument = (DateTime)context.Items["DateDocument"];
                    dest.DateAutoSendRd = context.Items["DateAutoSendRd"] as DateTime?;
                    dest.RefDocumentDate = context.Items["RefDocumentDate"] as DateTime?;
                });

            // Builds the buyer's customer record from the same DTO, combining the already-mapped
            // detail with the Header's buyer party.
            CreateMap<AddTransactionByJobTaskDto, Customer>()
                .ForMember(dest => dest.CompanyCode, opt => opt.MapFrom(src => src.JobTask.CompanyCode))
                .ForMember(dest => dest.CompanyProfile, opt => opt.MapFrom(src => src.CompanyProfileCode))
                .ForMember(dest => dest.DateCreated, opt => opt.MapFrom(src => src.JobTask.DateCreated))
                .AfterMap((src, dest, context) =>
                {
                    JobTaskDetail detail = context.Items["Detail"] as JobTaskDetail;
                    Header header = context.Items["Header"] as Header;

                    // These values come from the detail rather than the Header, so they carry the
                    // "" defaults applied in the JobTaskDetail map.
                    if (detail is not null)
                    {
                        dest.CustomerName = detail.BuyerName;
                        dest.TaxId = detail.BuyerTaxNo;
                        dest.EmailAddress = detail.EmailAddress1;
                    }

                    if (header is not null)
                    {
                        // Address parts are copied as given. The province, district and
                        // sub-district code fields receive the party's subdivision and city names.
                        HBuyerTradeParty buyerTradeParty = header.BuyerTradeParty;
                        dest.TaxIdSchemeId = buyerTradeParty.TaxIdSchemeId;
                        dest.Address1 = buyerTradeParty.AddressLine1;
                        dest.Address2 = buyerTradeParty.AddressLine2;
                        dest.CountryCode = buyerTradeParty.CountryId;
                        dest.ProvinceCode = buyerTradeParty.CountrySubDivisionName;
                        dest.DistrictCode = buyerTradeParty.CityName;
                        dest.SubDistrictCode = buyerTradeParty.CitySubDivisionName;
                        dest.PostCode = buyerTradeParty.Postcode;
                        dest.PhoneNumber = buyerTradeParty.PhoneNumber;
                        dest.BuildingNumber = buyerTradeParty.BuildingNumber;
                        dest.BuildingName = buyerTradeParty.BuildingName;
                        dest.Alley = buyerTradeParty.Alley;
                        dest.Village = buyerTradeParty.Village;
                        dest.VillageNumber = buyerTradeParty.VillageNo;
                        dest.Street = buyerTradeParty.Street;
                        // An empty or whitespace language code falls back to "th-TH".
                        // ExchangedDocument must be non-null here.
                        dest.LanguageCode = string.IsNullOrWhiteSpace(header.ExchangedDocument.LanguageCode)
                            ? "th-TH"
                            : header.ExchangedDocument.LanguageCode;
                    }
                });

            // Every log row produced by this map is marked IsSuccess = true.
            CreateMap<JobTaskDetail, RequestLogDetail>()
               .ForMember(dest => dest.EtaxNo, opt => opt.MapFrom(src => src.EtaxNo))
               .ForMember(dest => dest.DocumentNo, opt => opt.MapFrom(src => src.DocumentNo))
               .ForMember(dest => dest.DateCreated, opt => opt.MapFrom(src => src.DateCreated))
               .ForMember(dest => dest.IsSuccess, opt => opt.MapFrom(src => true))
               .AfterMap((src, dest, context) =>
               {
                   var document = context.Items["Document"] as Document;
                   var delivery = context.Items["DeliveryInfo"] as DeliveryInfo;
                   var groupId = context.Items["GroupId"] as string;

                   // GroupId is assigned even when the item is absent or not a string, leaving it
                   // null.
                   dest.GroupId = groupId;

                   // RawData is written only when both the document and its delivery info are
                   // supplied. It wraps them as one DeliveryModel holding a single-document list
                   // inside a DataImportModel, serialized with default System.Text.Json options.
                   // Otherwise RawData keeps its mapped value.
                   if (document != null && delivery != null)
                   {
                       var payload = new DataImportModel();
                       payload.DeliveryModels.Add(new DeliveryModel
                       {
                           DeliveryInfo = delivery,
                           Documents = new List<Document> { document }
                       });

                       dest.RawData = System.Text.Json.JsonSerializer.Serialize(payload);
                   }
               });

            // HistoryType becomes the EventId. Data is ignored, so it stays at its default for the
            // caller to fill.
            CreateMap<TimelineEntryCreationDto, JobTaskDetailHistoryRequestDto>()
                .ForMember(dest => dest.EventId, opt => opt.MapFrom(src => src.HistoryType))
                .ForMember(dest => dest.Data, opt => opt.Ignore())
                .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.Description))
                .ForMember(dest => dest.UserType, opt => opt.MapFrom(src => src.UserType));

            // Map from GeneratorContextModel to AddTransactionByJobTaskDto
            CreateMap<GeneratorContextModel, AddTransactionByJobTaskDto>()
                // Map properties from Company
                .ForMember(dest => dest.Company, opt => opt.MapFrom(src => src.Company))
                
                // Map properties from JobTask
                .ForMember(dest => dest.JobTask, opt => opt.MapFrom(src => src.JobTask))
                
                // Map properties from Product
                .ForMember(dest => dest.Product, opt => opt.MapFrom(src => src.Product))
                
                // Map CompanyProfiles
                .ForMember(dest => dest.CompanyProfiles, opt => opt.MapFrom(src => src.CompanyProfiles))
                
                // Map WorkingFlag
                .ForMember(dest => dest.WorkingFlag, opt => opt.MapFrom(src => src.WorkingFlag))
                
                // Map IsDocOne
                .ForMember(dest => dest.IsDocOne, opt => opt.MapFrom(src => src.IsDocOne))
                
                // Map SkipSignPdfPrinting
                .ForMember(dest => dest.SkipSignPdfPrinting, opt => opt.MapFrom(src => src.SkipSignPdfPrinting))
                
                // Map CompanyProfileCode
                .ForMember(dest => dest.CompanyProfileCode, opt => opt.MapFrom(src => src.Company != null ? src.Company.CompanyCode : null))
                
                // Map RefDocumentNo
                .ForMember(dest => dest.RefDocumentNo, opt => opt.MapFrom(src => src.ETaxNo))
                
                // Map DateFolder and OutputPathToday
                .ForMember(dest => dest.DateFolder, opt => opt.MapFrom(src => src.OutputPathToday))
                
                // Map BasePath
                .ForMember(dest => dest.BasePath, opt => opt.MapFrom(src => src.OutputPath))
                
                // Map TemplateToken
                .ForMember(dest => dest.TemplateToken, opt => opt.MapFrom(src => src.Template))
                
                // Map DocOne fields
                .ForMember(dest => dest.DocOneIdStart, opt => opt.MapFrom(src => src.DocOneRequestDocOneIdResult != null ? src.DocOneRequestDocOneIdResult.NumberStart : 0))
                .ForMember(dest => dest.GroupId, opt => opt.MapFrom(src => src.GroupId))
                
                // Ignore fields that are not in the source model
                .ForMember(dest => dest.CreatedByUser, opt => opt.Ignore())
                .ForMember(dest => dest.DocOneIdUsedQty, opt => opt.Ignore())
                .ForMember(dest => dest.SmsTelNo, opt => opt.Ignore())
                .ForMember(dest => dest.Email, opt => opt.Ignore());
        }
    }
}
