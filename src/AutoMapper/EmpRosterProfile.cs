/*
 * Maps an employee to a roster entry, copying members that share names.
 */
using AutoMapper;
using SPA_API.Models;

namespace SPA_API.AutoMapper
{
    public class EmpRosterProfile : Profile
    {
        public EmpRosterProfile()
        {
            CreateMap<Employee, EmpRoster>();
        }
    }
}
