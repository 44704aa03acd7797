/*
 * Two-way AutoMapper map between a cart item and its approved form, matching members by name.
 */
using AutoMapper;
using SPA_API.Dtos;

namespace SPA_API.AutoMapper
{
    public class ApprovedCartItemProfile : Profile
    {
        public ApprovedCartItemProfile()
        {
            CreateMap<CartItemDto, ApprovedCartItemDto>()
                .ReverseMap();
        }
    }
}
