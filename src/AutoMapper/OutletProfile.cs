/*
 * Converts a company record into an outlet description: INITIAL becomes the branch id, NAME the
 * branch name, COMADD the address and TELA the phone, while any other outlet members are matched
 * by name.
 */
using AutoMapper;
using SPA_API.ModelsForMapper;
using SPA_API.Interface.IDataAccessLayer;

namespace SPA_API.AutoMapper
{
    public class OutletProfile : Profile
    {
        public OutletProfile()
        {
            CreateMap<CompanyDTO, OutletDto>()
                .ForMember(dest => dest.branchId, opt => opt.MapFrom(src => src.INITIAL))
                .ForMember(dest => dest.branchName, opt => opt.MapFrom(src => src.NAME))
                .ForMember(dest => dest.address, opt => opt.MapFrom(src => src.COMADD))
                .ForMember(dest => dest.phone, opt => opt.MapFrom(src => src.TELA))
                ;
        }
    }
}
