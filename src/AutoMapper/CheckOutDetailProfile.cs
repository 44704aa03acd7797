/*
 * Registers an AutoMapper map that copies a check-in detail DTO into a check-out detail DTO,
 * matching properties by name because no member is configured.
 */
using AutoMapper;
using SPA_API.Models;
using SPA_API.ModelsForMapper;
using System.Dynamic;
using Newtonsoft.Json;
using MongoDB.Bson.Serialization;
using IMSExtentionLibrary;
using BelneRa.Models;
using Microsoft.AspNetCore.Mvc;
using SPA_API.Dtos;
using Newtonsoft.Json.Linq;


namespace SPA_API.AutoMapper
{
    public class CheckOutDetailProfile:Profile
    {
        public CheckOutDetailProfile()
        {
            CreateMap<CheckInDetailDto, CheckOutDetailDto>();
        }
    }
}
