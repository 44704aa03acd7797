/*
 * Maps a cart to its approved form and back, pairing members by matching names.
 */
using AutoMapper;
using SPA_API.Dtos;

namespace SPA_API.AutoMapper
{
    public class ApprovedCartProfile : Profile
    {
        public ApprovedCartProfile()
        {
            CreateMap<CartDto, ApprovedCartDto>()
                .ReverseMap();
        }
    }
}
