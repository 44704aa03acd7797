using System;

namespace SPA_API.ModelsForMapper
{
    /// <summary>
    /// A customer as the loyalty service sends and takes it; mapped to and from Models.Customer.
    /// </summary>
    public class CustomerL
    {
        public string memid { get; set; }
        public string memName { get; set; }
        public string fname { get; set; }
        public string lname { get; set; }
        public addredd_detail add { get; set; }
        public string phone { get; set; }
        public string mob { get; set; }
        public string oldmob { get; set; }
        public string email { get; set; }
        public string QRCodePath { get; set; }
        public DateTime? dob { get; set; }
        public string sex { get; set; }
        public DateTime? registerDate { get; set; }
        public string agegroup { get; set; }
        public string scheme { get; set; }
        public string currentActiveCard { get; set; }
        /// <summary>
        /// JSON text of the clinic-only customer fields the loyalty service keeps for us.
        /// </summary>
        public string appointXFields { get; set; }
    }
}
