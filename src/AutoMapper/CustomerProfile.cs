/*
 * Configures the AutoMapper conversion between a customer record with lower-case fields and the
 * upper-case Customer model, renaming each listed field and building a few composite values.
 */
using System;
using AutoMapper;
using SPA_API.Models;
using SPA_API.ModelsForMapper;

namespace SPA_API.AutoMapper
{
    public class CustomerProfile : Profile
    {
        /// <summary>
        /// The chain ends with ReverseMap, so the Customer-to-CustomerL direction is registered as
        /// well.
        /// </summary>
        public CustomerProfile()
        {
            // NAME joins first and last name with one space, so "Ana" and "Ruiz" give "Ana Ruiz";
            // a null part becomes empty text, leaving a stray space. ADDRESS keeps only the street
            // of the nested address. DOB and REGDATE check for null before reading Value, so a
            // missing date maps to null.
            CreateMap<CustomerL, Customer>()
                .ForMember(dest => dest.CUSID, opt => opt.MapFrom(src => src.memid))
                .ForMember(dest => dest.NAME, opt => opt.MapFrom(src => $"{src.fname} {src.lname}"))
                .ForMember(dest => dest.ADDRESS, opt => opt.MapFrom(src => $"{src.add.street}"))
                .ForMember(dest => dest.TELNO, opt => opt.MapFrom(src => src.phone))
                .ForMember(dest => dest.MOBILE, opt => opt.MapFrom(src => src.mob))
                .ForMember(dest => dest.IMOBILE, opt => opt.MapFrom(src => src.oldmob))
                .ForMember(dest => dest.EMAIL, opt => opt.MapFrom(src => src.email))
                .ForMember(dest => dest.BARCODE, opt => opt.MapFrom(src => src.QRCodePath))
                .ForMember(dest => dest.DOB, opt => opt.MapFrom(src => src.dob != null ? src.dob.Value : (DateTime?)null))
                .ForMember(dest => dest.GENDER, opt => opt.MapFrom(src => src.sex))
                .ForMember(dest => dest.REGDATE, opt => opt.MapFrom(src => src.registerDate != null ? src.registerDate.Value : (DateTime?)null))
                .ForMember(dest => dest.Age, opt => opt.MapFrom(src => src.agegroup))
                .ForMember(dest => dest.Membership, opt => opt.MapFrom(src => src.scheme))
                .ForMember(dest => dest.couponNo, opt => opt.MapFrom(src => src.currentActiveCard))
                .ReverseMap();
        }


    }
}
