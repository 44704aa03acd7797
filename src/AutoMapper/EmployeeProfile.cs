/*
 * Maps an employee to a generic id/name pair with an int key, taking EMPLOYEEID as the id and NAME
 * as the name.
 */
using AutoMapper;
using SPA_API.Models;
using SPA_API.Dtos;

namespace SPA_API.AutoMapper
{
    public class EmployeeProfile : Profile
    {
        public EmployeeProfile()
        {
            CreateMap<Employee, IdNameDtos<int>>()
                .ForMember(dest => dest.id, opt => opt.MapFrom(src => src.EMPLOYEEID))
                .ForMember(dest => dest.name, opt => opt.MapFrom(src => src.NAME));
        }
    }
}
