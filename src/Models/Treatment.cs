using System;
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    [BsonIgnoreExtraElements]
    public class Treatment
    {
        [BsonId]
        public int DocumentId { get; set; }
        public int ScheduleId { get; set; }
        public DateTime DATE { get; set; }
        public Customer Patient { get; set; }
        public Employee Healer { get; set; }
        public Prescription[] Prescriptions { get; set; }
        public string[] Diseases { get; set; }
        public Medication[] Medications { get; set; }
        public string PatientComplaint { get; set; }
        public string TreatmentNotes { get; set; }
        /// <summary>
        /// Web paths of the uploaded files. Empty rather than null, as the treatment list counts
        /// them with $size.
        /// </summary>
        public string[] TreatmentDocuments { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Days after DATE when the patient should come back; 0 means no follow-up.
        /// </summary>
        public int FollowUpPeriod { get; set; }
        public string UserId { get; set; }
    }
}
