using MongoDB.Bson.Serialization.Attributes;
using SPA_API.Interface.IDataAccessLayer;

namespace SPA_API.Models
{
    [BsonIgnoreExtraElements]
    public class Room
    {
        /// <summary>
        /// Stored as the MongoDB _id, also where a room is embedded (ROOM._id).
        /// </summary>
        [BsonId]
        public string ROOMNO { get; set; }
        public string DESCRIPTION { get; set; }
        /// <summary>
        /// True unless set otherwise, as a stored room without the field counts as active.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public OutletDto branch { get; set; }
        public string UserId { get; set; }
    }
}
