/*
 * Gathers the application's AutoMapper profiles into one list so startup code can register them
 * together, and defines the profile mapping company profiles to their patch DTO.
 */
using AutoMapper;
using valdaRia.Domain.Core.Dtos;
using valdaRia.Domain.Core.Models;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;

namespace valdaRia.Core.Application.AutoMapper
{
    public static class CommonAutoMapperConfiguration
    {
        public static List<Profile> RegisterMappings(IConfiguration configuration)
        {
            return new List<Profile>
            {
                new DomainToViewModelMappingProfile(configuration),
                new CompanyProfileMappingProfile(configuration),
                new GenerateDocumentMappingProfile(configuration)
            };
        }
    }

    public class CompanyProfileMappingProfile : Profile
    {
        public CompanyProfileMappingProfile(IConfiguration configuration)
        {
            // ReverseMap also creates the opposite map, so a patch DTO can be mapped back onto a
            // CompanyProfile.
            CreateMap<CompanyProfile, CompanyProfileForPatchDto>().ReverseMap();
        }
    }
}
