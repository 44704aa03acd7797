using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    /// <summary>
    /// Switches of the dbpath settings document; the connection and SMS fields live in
    /// DataAccess.Settings. Fields of that document with no property are skipped on read, here
    /// and in Settings.
    /// </summary>
    [BsonIgnoreExtraElements(Inherited = true)]
    public class Setting
    {
        public bool IntegratePos { get; set; }
        public bool IntegrateTreatmentWithAppointment { get; set; }
        /// <summary>
        /// Minutes added to the first start time before check-in opens, e.g. -15 opens it a
        /// quarter of an hour early.
        /// </summary>
        public int AllowCheckInBefore { get; set; }
        public bool EnableSMS { get; set; }
        public string SMSToken { get; set; }
    }
}
