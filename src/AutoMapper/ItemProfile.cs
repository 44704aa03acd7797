/*
 * Maps product item DTOs to the product DTO shape, taking Id from MCODE, sku from MENUCODE and
 * ItemName from DESCA; other members match by name.
 */
using AutoMapper;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.ModelsForMapper;

namespace SPA_API.AutoMapper
{
    public class ItemProfile : Profile
    {
        public ItemProfile()
        {
            CreateMap<ProductItemDto, ProductDto>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.MCODE))
            .ForMember(dest => dest.sku, opt => opt.MapFrom(src => src.MENUCODE))
            .ForMember(dest => dest.ItemName, opt => opt.MapFrom(src => src.DESCA));
        }
    }
}
