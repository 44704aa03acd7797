/*
 * Maps a room to an id/name pair keyed by string, using ROOMNO as the id and DESCRIPTION as the
 * displayed name.
 */
using AutoMapper;
using SPA_API.Models;
using SPA_API.Dtos;

namespace SPA_API.AutoMapper
{
    public class RoomProfile : Profile
    {
        public RoomProfile()
        {
            CreateMap<Room, IdNameDtos<string>>()
                .ForMember(dest => dest.id, opt => opt.MapFrom(src => src.ROOMNO))
                .ForMember(dest => dest.name, opt => opt.MapFrom(src => src.DESCRIPTION));
        }
    }
}
