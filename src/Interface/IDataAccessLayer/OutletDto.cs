using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Interface.IDataAccessLayer
{
    [BsonIgnoreExtraElements]
    public class OutletDto
    {
        /// <summary>
        /// The POS division code, stored as the MongoDB _id, also where an outlet is embedded
        /// (branch._id, branches._id).
        /// </summary>
        [BsonId]
        public string branchId { get; set; }
        public string branchName { get; set; }
        public string address { get; set; }
        public string phone { get; set; }
        /// <summary>
        /// Id of the POS client (database) the outlet belongs to.
        /// </summary>
        public string dbId { get; set; }
    }
}
