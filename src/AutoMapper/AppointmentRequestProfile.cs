/*
 * Registers an AutoMapper map that flattens a cart into an appointment request row, taking
 * customer fields, the outlet's branch name and a count of cart items, and turning both dates into
 * display strings.
 */
using AutoMapper;
using SPA_API.Dtos;

namespace SPA_API.AutoMapper
{
    public class AppointmentRequestProfile : Profile
    {
        public AppointmentRequestProfile()
        {
            CreateMap<CartDto, AppointmentRequestDto>()
                .ForMember(dest => dest.customerId, opt => opt.MapFrom(src => src.Customer.CUSID))
                .ForMember(dest => dest.customerName, opt => opt.MapFrom(src => src.Customer.NAME))
                .ForMember(dest => dest.serviceCount, opt => opt.MapFrom(src => src.items.Count))
                .ForMember(dest => dest.outlet, opt => opt.MapFrom(src => src.outlet.branchName))
                .ForMember(dest => dest.appointmentDate, opt => opt.MapFrom(src => src.appointmentDate.ToString("dd MMM yyyy")))
                .ForMember(dest => dest.updatedAt, opt => opt.MapFrom(src => src.updatedAt.ToLocalTime().ToString("dd MMM yyyy hh:mm tt")))
                .ForMember(dest => dest.customerMobile, opt => opt.MapFrom(src => src.Customer.MOBILE));
        }
    }
}
