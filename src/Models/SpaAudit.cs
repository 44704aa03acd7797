using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    /// <summary>
    /// One changed field of an edit, e.g. FieldName "multipleServiceList[0].STARTTIME".
    /// </summary>
    [BsonIgnoreExtraElements]
    public class SpaAudit
    {
        /// <summary>
        /// Used when the audit is read back from MongoDB.
        /// </summary>
        public SpaAudit()
        {
        }
        public SpaAudit(string FieldName, object OldValue, object NewValue)
        {
            this.FieldName = FieldName;
            this.OldValue = OldValue;
            this.NewValue = NewValue;
        }
        public string FieldName { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
    }
}
