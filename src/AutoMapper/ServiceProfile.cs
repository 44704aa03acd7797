/*
 * Maps a service record to its outward form: SERVICEID becomes id, DESCRIPTION the service name,
 * and TIMEDURATION_MIN is copied unchanged into the duration.
 */
using AutoMapper;
using SPA_API.Models;
using SPA_API.Dtos;

namespace SPA_API.AutoMapper
{
    public class ServiceProfile : Profile
    {
        public ServiceProfile()
        {
            CreateMap<Service, ServiceDtos>()
                .ForMember(dest => dest.id, opt => opt.MapFrom(src => src.SERVICEID))
                .ForMember(dest => dest.serviceName, opt => opt.MapFrom(src => src.DESCRIPTION))
                .ForMember(dest => dest.serviceDuration, opt => opt.MapFrom(src => src.TIMEDURATION_MIN));
        }
    }
}
