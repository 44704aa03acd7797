/*
 * Maps cart items to add-item requests and back by member name; outletId and appointmentDate are
 * left unset when mapping toward the request.
 */
using AutoMapper;
using SPA_API.Dtos;

namespace SPA_API.AutoMapper
{
    public class CartItemProfile : Profile
    {
        public CartItemProfile()
        {
            CreateMap<CartItemDto, AddCartItemRequest>()
                .ForMember(dest => dest.outletId, opt => opt.Ignore())
                .ForMember(dest => dest.appointmentDate, opt => opt.Ignore())
                .ReverseMap();
        }
    }
}
